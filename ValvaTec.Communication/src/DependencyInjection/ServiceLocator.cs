/*
 * Builds a Ninject kernel holding the library's bindings and resolves services from it through
 * Get. The public constructor also makes the kernel Splat's dependency resolver and initialises
 * the blob cache before binding; the internal one takes a ready kernel and only adds the bindings.
 * Unscoped bindings are transient, so each Get creates a new instance, while the data store,
 * GraphQL HTTP client and Pusher client are kernel singletons. A retry policy is also registered
 * that ignores cancellations and retries other failures three times after 2, 4 and 8 seconds,
 * logging through a logger attached to the Polly context.
 */
using System;
using Akavache;
using JetBrains.Annotations;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Ninject;
using Polly;
using Polly.Registry;
using Splat;
using Splat.Microsoft.Extensions.Logging;
using Splat.Ninject;
using ValvaTec.Communication.Authentication;
using ValvaTec.Communication.Data;
using ValvaTec.Communication.Extensions;
using ValvaTec.Communication.GraphQl;
using ValvaTec.Communication.GraphQl.Mutations;
using ValvaTec.Communication.Utilities;
using ValvaTec.Communication.WebSocket;
using ValvaTec.Communication.WebSocket.Pusher;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace ValvaTec.Communication.DependencyInjection
{
    internal sealed class ServiceLocator : IServiceLocator, IDisposable
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly IFileInfo _dataStorageFileInfo;
        private IKernel _kernel;

        public ServiceLocator([NotNull] ILoggerFactory loggerFactory, [NotNull] IFileInfo dataStorageFileInfo)
        {
            // InjectNonPublic lets Ninject use non-public constructors such as DataRepository's
            // internal one.
            _kernel = new StandardKernel(new NinjectSettings {InjectNonPublic = true, LoadExtensions = false});
            _loggerFactory = loggerFactory;
            _dataStorageFileInfo = dataStorageFileInfo;
            _kernel.UseNinjectDependencyResolver();
            BlobCache.EnsureInitialized();
            LoadBindings();
        }

        internal ServiceLocator([NotNull] IKernel kernel, [NotNull] ILoggerFactory loggerFactory, [NotNull] IFileInfo dataStorageFileInfo)
        {
            _kernel = kernel;
            _loggerFactory = loggerFactory;
            _dataStorageFileInfo = dataStorageFileInfo;
            LoadBindings();
        }

        public T Get<T>()
        {
            return _kernel.Get<T>();
        }

        public void Dispose()
        {
            _kernel?.Dispose();
            // After Dispose, Get throws because the kernel is null; a second Dispose does nothing.
            _kernel = null;
        }

        private void LoadBindings()
        {
            // The arguments camel-case dictionary keys too and leave names set by JsonProperty
            // untouched.
            var namingStrategy = new CamelCaseNamingStrategy(true, false);
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                ContractResolver = new DefaultContractResolver {NamingStrategy = namingStrategy}
            };
            jsonSerializerSettings.Converters.Add(new StringEnumFlagConverter(namingStrategy, true));
            _kernel.Bind<JsonSerializer>().ToConstant(JsonSerializer.Create(jsonSerializerSettings));
            
            // Allow the services to get the logger factory
            _kernel.Bind<ILoggerFactory>().ToConstant(_loggerFactory);
            // The logger category is the short name of the class whose member requests it, e.g. a
            // constructor parameter of DataRepository gets "DataRepository"; a request with no
            // target, such as a direct Get, gets "Communication".
            _kernel.Bind<ILogger>().ToMethod(context => context.Kernel.Get<ILoggerFactory>().CreateLogger(context.Request.Target?.Member.DeclaringType?.Name ?? "Communication"));
            _kernel.Unbind<ILogManager>();
            Locator.CurrentMutable.UseMicrosoftExtensionsLoggingWithWrappingFullLogger(_loggerFactory);
            var scheduler = System.Reactive.Concurrency.TaskPoolScheduler.Default;
            _kernel.Bind<System.Reactive.Concurrency.IScheduler>().ToConstant(scheduler);
            // Injected services and the blob cache share the same task-pool scheduler.
            BlobCache.TaskpoolScheduler = scheduler;
            // Authentication
            _kernel.Bind<IAuthenticationService>().To<AuthenticationService>();
            _kernel.Bind<IStationContentMutator>().To<StationContentMutator>();
            // GraphQL
            _kernel.Bind<IGraphQlService>().To<GraphQlService>();
            // Singleton, so all repositories share one store over the given file.
            _kernel.Bind<IDataStore>().To<SecureBlobCacheWrapper>().InSingletonScope().WithConstructorArgument(_dataStorageFileInfo);
            _kernel.Bind<IDataRepository>().To<DataRepository>();
            _kernel.Bind<IModelSubscriptionService>().To<ModelSubscriptionService>();
            // The endpoint is fixed to the production GraphQL URI.
            _kernel.Bind<IGraphQlHttpClient>().To<GraphQlHttpClientWrapper>().InSingletonScope().WithPropertyValue(nameof(IGraphQlHttpClient.EndPoint), new ApiConfiguration(ApiConfiguration.Environment.Production).GraphQlUri);
            _kernel.Bind<IGraphQlQueryBuilder>().To<GraphQlQueryBuilder>();
            _kernel.Bind<IGraphQlMutationBuilder>().To<GraphQlMutationBuilder>();
            // WebSocket
            _kernel.Bind<IWebSocketNotifier>().To<WebSocketNotifier>();
            _kernel.Bind<IAuthorizer>().To<HttpAuthorizer>();
            _kernel.Bind<IPusherClient>().To<PusherClientWrapper>().InSingletonScope();
            // Polly
            _kernel.Bind<IReadOnlyPolicyRegistry<string>>().ToConstant(new PolicyRegistry
            {
                {
                    PolicyNames.GraphQlRetryPolicy, Policy.Handle<Exception>(exception => !(exception is OperationCanceledException))
                        .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)), (exception, _, retryCount, context) => context.GetLogger()?.LogWarning(exception, $"Retrying request for attempt {retryCount} at '{context.OperationKey}'."))
                }
            });
        }
    }
}
