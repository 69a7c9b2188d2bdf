/*
 * Registers the legacy desktop communication services: error reporting with a hosted service typed
 * on SentryDataSetter, RPC options bound from configuration, the RPC server provider, the RPC
 * clients and the three legacy content providers. Each RPC client is registered once as a concrete
 * singleton and forwarded to its interface, to the IRpcClient collection and, for value clients,
 * to IObservable of its value, so all of these resolve to the same instance. Nearly all
 * registrations use TryAdd, so an earlier registration of the same service wins.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using ValvaTec.Communication.DesktopLegacy.Rpc;
using ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Implementations;
using ValvaTec.Communication.DesktopLegacy.Rpc.Clients.Interfaces;
using ValvaTec.Communication.DesktopLegacy.Rpc.Models;
using ValvaTec.ErrorReporting;
using ValvaTec.HostingExtensions;
using DynamicData;

namespace ValvaTec.Communication.DesktopLegacy
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddDesktopLegacyCommunication(this IServiceCollection services, HostBuilderContext context)
        {
            services.AddErrorReporting(context)
                .AddHostedService<HostedDisposableService<SentryDataSetter>>()
                .TryAddSingleton<SentryDataSetter>();

            // The configuration is bound into the builder, which is then turned into an immutable
            // RpcOptions.
            services.AddObservableOptions<RpcOptions, RpcOptions.Builder>(context.Configuration, builder => builder.ToImmutable());

            services.TryAddSingleton<IObservable<IRpcServer>, RpcServerProvider>();
            services.AddRpcClient<IRpcLifetimeClient, RpcLifetimeClient>()
                .AddRpcClient<IRpcContentInfosClient, RpcContentInfosProviderClient, IChangeSet<RpcContentInfo, string>>()
                .AddRpcClient<IRpcOrganizationClient, RpcOrganizationProviderClient, RpcOrganization>()
                .AddRpcClient<IRpcLocationClient, RpcLocationProviderClient, RpcLocation>()
                .AddRpcClient<IRpcExperienceClient, RpcExperienceProviderClient, RpcExperience>()
                .AddRpcClient<IRpcStationClient, RpcStationProviderClient, RpcStation>();
            services.TryAddSingleton<IObservable<IChangeSet<LegacyContentDistributionSystemContent, string>>, LegacyContentDistributionSystemContentsProvider>();
            services.TryAddSingleton<IObservable<IChangeSet<LegacyPathContent, string>>, LegacyPathContentsProvider>();
            services.TryAddSingleton<IObservable<IChangeSet<LegacySteamContent, string>>, LegacySteamContentsProvider>();
            return services;
        }

        private static IServiceCollection AddRpcClient<TService, TImplementation>(this IServiceCollection services)
            where TService : class, IRpcClient
            where TImplementation : class, TService
        {
            services.TryAddSingleton<TImplementation>();
            // The factory forwards to the concrete singleton rather than creating a second
            // instance. TryAddEnumerable skips the entry if this implementation type is already
            // listed for IRpcClient.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IRpcClient, TImplementation>(provider =>
                provider.GetRequiredService<TImplementation>()));
            services.TryAddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
            return services;
        }

        private static IServiceCollection AddRpcClient<TService, TImplementation, TValue>(this IServiceCollection services)
            where TService : class, IRpcClient
            where TImplementation : class, TService, IObservable<TValue>
        {
            // Value clients also serve as the only IObservable of their value type. This is how,
            // for example, the content infos change set reaches LegacySteamContentsProvider.
            services.AddRpcClient<TService, TImplementation>()
                .TryAddSingleton<IObservable<TValue>>(provider => provider.GetRequiredService<TImplementation>());
            return services;
        }
    }
}
