// Working replacement of Splat.Ninject (stubs/Splat.Ninject): makes Splat's Locator read and write
// the bindings of a Ninject kernel, so registrations made through Splat (Akavache's encryption
// provider, the log manager) are injected by the kernel and the other way round.
using System;
using System.Collections.Generic;
using System.Linq;
using global::Ninject;

namespace Splat.Ninject
{
    public static class SplatNinjectExtensions
    {
        public static void UseNinjectDependencyResolver(this IKernel kernel) => Locator.SetLocator(new NinjectDependencyResolver(kernel));
    }

    public sealed class NinjectDependencyResolver : IDependencyResolver
    {
        private readonly IKernel _kernel;

        public NinjectDependencyResolver(IKernel kernel)
        {
            _kernel = kernel;
        }

        public object GetService(Type serviceType, string contract = null) => _kernel.TryGet(serviceType ?? typeof(NullServiceType), contract);

        public IEnumerable<object> GetServices(Type serviceType, string contract = null) => _kernel.GetAll(serviceType ?? typeof(NullServiceType), contract);

        public bool HasRegistration(Type serviceType, string contract = null) => _kernel.HasBinding(serviceType ?? typeof(NullServiceType), contract);

        public void Register(Func<object> factory, Type serviceType, string contract = null)
        {
            var binding = _kernel.Bind(serviceType ?? typeof(NullServiceType)).ToMethod(_ => factory());
            if (contract != null)
            {
                binding.Named(contract);
            }
        }

        public void UnregisterCurrent(Type serviceType, string contract = null) => _kernel.Unbind(serviceType ?? typeof(NullServiceType));

        public void UnregisterAll(Type serviceType, string contract = null) => _kernel.Unbind(serviceType ?? typeof(NullServiceType));

        public IDisposable ServiceRegistrationCallback(Type serviceType, string contract, Action<IDisposable> callback) =>
            throw new NotSupportedException("Registration callbacks are not available with the Ninject resolver.");

        public void Dispose()
        {
        }
    }
}
