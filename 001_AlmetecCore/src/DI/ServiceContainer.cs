/*
 * Wraps one process-wide service provider so code without constructor injection can resolve
 * services. Initialize must run once before Instance is read, and Reset clears the wrapper so
 * Initialize can run again.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Almetec.Core.DI;

/// <summary>
/// Static access to the DI container for code that can't use constructor injection.
/// </summary>
public sealed class ServiceContainer
{
    private static ServiceContainer? _instance;
    private readonly IServiceProvider _provider;

    /// <summary>
    /// Lets callers check first, since Instance throws while nothing is set.
    /// </summary>
    public static bool IsInitialized => _instance != null;

    public static ServiceContainer Instance =>
        _instance ?? throw new InvalidOperationException("ServiceContainer has not been initialized. Call Initialize() first.");

    private ServiceContainer(IServiceProvider provider)
    {
        _provider = provider;
    }

    public static void Initialize(IServiceProvider provider)
    {
        // A second Initialize without a Reset in between throws instead of replacing the provider.
        if (_instance != null)
            throw new InvalidOperationException("ServiceContainer has already been initialized.");
        _instance = new ServiceContainer(provider);
    }

    /// <summary>
    /// Clear the singleton.
    /// </summary>
    public static void Reset()
    {
        _instance = null;
    }

    public T Resolve<T>() where T : class
    {
        // Throws when T isn't registered, while TryResolve returns null in that case.
        return _provider.GetRequiredService<T>();
    }

    public T? TryResolve<T>() where T : class
    {
        return _provider.GetService<T>();
    }
}
