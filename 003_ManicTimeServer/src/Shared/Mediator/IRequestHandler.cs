/*
 * Declares the contract for handling one request type asynchronously and returning its typed
 * response.
 */
namespace Oblatix.ManicTime.Shared.Mediator;

public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}
