using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Core.Lifetime;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;

namespace Oblatix.ManicTime.Shared.Ioc.Autofac;

/// <summary>
/// Registrations added to the application's container after it was built, which Autofac containers don't take:
/// each update is a container of its own whose components get what else they need from the application's
/// container. From then on the application's container (holding this source) resolves the services an update
/// registers there, in place of its own registrations (instances made before keep what they were given).
/// </summary>
public class ContainerUpdates : IRegistrationSource, IServiceMiddlewareSource
{
    private readonly object _lock = new();
    private readonly IContainer _updated;
    private (IContainer Container, HashSet<Service> Services)[] _updates = Array.Empty<(IContainer, HashSet<Service>)>();

    public ContainerUpdates()
    {
    }

    /// <summary>The source of an update, which resolves there what the update lacks.</summary>
    private ContainerUpdates(IContainer updated)
    {
        _updated = updated;
    }

    public bool IsAdapterForIndividualComponents => false;

    public void Add(ContainerBuilder builder, IContainer container)
    {
        builder.RegisterSource(new ContainerUpdates(container));
        var update = builder.Build();
        container.Disposer.AddInstanceForDisposal(update);
        var services = update.ComponentRegistry.Registrations.Where(r => r.Activator.LimitType != typeof(LifetimeScope)).SelectMany(r => r.Services).ToHashSet();
        lock (_lock)
            _updates = _updates.Append((update, services)).ToArray();
    }

    public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<ServiceRegistration>> registrationAccessor)
    {
        var resolver = _updated != null ? (_updated.ComponentRegistry.IsRegistered(service) ? _updated : null) : UpdateOf(service);
        if (resolver == null || service is not IServiceWithType typed || registrationAccessor(service).Any())
            return Array.Empty<IComponentRegistration>();
        return new[] { RegistrationBuilder.ForDelegate(typed.ServiceType, (_, _) => resolver.ResolveService(service)).As(service).ExternallyOwned().CreateRegistration() };
    }

    public void ProvideMiddleware(Service service, IComponentRegistryServices availableServices, IResolvePipelineBuilder pipelineBuilder)
    {
        pipelineBuilder.Use(PipelinePhase.ResolveRequestStart, (context, next) =>
        {
            var update = UpdateOf(context.Service);
            if (update == null)
                next(context);
            else
                context.Instance = update.ResolveService(context.Service);
        });
    }

    private IContainer UpdateOf(Service service) => _updates.LastOrDefault(u => u.Services.Contains(service)).Container;
}
