/*
 * Base for IPC providers that push changes to a single client callback. It supplies a shared
 * notification routine and a reset hook that subclasses use to clear their callbacks.
 */
using System;
using System.Net.Sockets;
using JetBrains.Annotations;
using NLog;
using Zyan.Communication.Protocols.Tcp.DuplexChannel;

namespace SOLBETEC.Service.Systems.IPC
{
    internal abstract class IpcInfoProviderBase
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so notifications from every provider are serialized against each other, not just
        /// within one instance.
        /// </summary>
        private static readonly object _notificationLock = new object();

        public abstract void ResetAllSubscriptions();

        protected static void Notify<T>([CanBeNull] Func<T, bool> subscription, T argument)
        {
            lock (_notificationLock)
            {
                try
                {
                    // Socket and message exceptions are swallowed without logging, and any other
                    // failure is logged with the argument type's name. The callback's bool result
                    // is ignored.
                    subscription?.Invoke(argument);
                }
                catch (SocketException)
                {
                    // ignored
                }
                catch (MessageException)
                {
                    // ignored
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Tried notifying for changes of {0}.", typeof(T).Name);
                }
            }
        }
    }
}
