namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>A request that its <see cref="IRequestHandler{TRequest,TResponse}"/> answers with a <typeparamref name="TResponse"/>.</summary>
public interface IRequest<TResponse>
{
}
