using Microsoft.Extensions.DependencyInjection;

namespace VelraTro
{
    /// <summary>
    /// Access to the host's root service provider, which the host assigns once at startup.
    /// </summary>
    public static class App
    {
        public static IServiceProvider RootServices { get; set; }

        /// <summary>
        /// Resolves a service from the root provider; null while no provider is assigned or the
        /// service is not registered.
        /// </summary>
        public static T GetService<T>() where T : class
        {
            return RootServices?.GetService<T>();
        }
    }
}
