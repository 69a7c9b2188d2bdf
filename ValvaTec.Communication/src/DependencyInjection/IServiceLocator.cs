/*
 * Declares a typed service lookup that has its own Dispose method rather than the IDisposable
 * interface.
 */
using JetBrains.Annotations;

namespace ValvaTec.Communication.DependencyInjection
{
    internal interface IServiceLocator
    {
        [NotNull]
        T Get<T>();

        void Dispose();
    }
}
