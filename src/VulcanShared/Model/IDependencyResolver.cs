namespace VulcanShared.Model;

/// <summary>Resolves platform services that are not injected directly.</summary>
public interface IDependencyResolver
{
    T Resolve<T>();
}

/// <summary>Resolves from the app's service provider.</summary>
public class ServiceProviderDependencyResolver : IDependencyResolver
{
    private readonly IServiceProvider _services;

    public ServiceProviderDependencyResolver(IServiceProvider services) => _services = services;

    public T Resolve<T>() => (T)_services.GetService(typeof(T))!;
}
