using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Refit;
using ValvaTec.Communication.DesktopLegacy;
using ValvaTec.HostingExtensions;
using ValvaTec.ProcessInsight;
using ValvaTec.SessionTracking.Api;
using ValvaTec.SteamInsight;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Concurrency;
using IServiceCollection = Microsoft.Extensions.DependencyInjection.IServiceCollection;

namespace ValvaTec.SessionTracking
{
    public static class ServiceCollectionExtensions
    {
        public static IHttpClientBuilder AddSessionTracking(this IServiceCollection services, HostBuilderContext context)
        {
            // TryAdd leaves any scheduler registered earlier, such as one for tests, in place.
            services.TryAddSingleton<IScheduler>(_ => Scheduler.Default);
            services.AddProcessInsight(context)
                .AddDesktopLegacyCommunication(context)
                .AddSteamInsight(context);

            services.AddObservableOptions<SessionTrackingOptions, SessionTrackingOptions.Builder>(context.Configuration, builder => builder.ToImmutable());
            // Sessions keyed by uint feed the merger, which re-keys them by string for the sender.
            services.TryAddSingleton<IObservable<IChangeSet<ContentSession, uint>>, ContentSessionsProvider>();
            services.TryAddSingleton<IObservable<IChangeSet<ContentSession, string>>, ContentSessionsMerger>();
            services.TryAddSingleton<ContentSessionsSender>();
            // The hosted wrapper ties the sender's subscription to the host's lifetime.
            services.AddHostedService<HostedDisposableService<ContentSessionsSender>>();

            // Property and enum names are written in snake_case, and null fields are left out of
            // the body.
            return services.AddRefitClient<IBackendRestApi<ApiContentSession>>(new RefitSettings
            {
                ContentSerializer = new NewtonsoftJsonContentSerializer(
                   new JsonSerializerSettings
                   {
                       ContractResolver = new DefaultContractResolver()
                       {
                           NamingStrategy = new SnakeCaseNamingStrategy(),
                       },
                       Converters =
                       {
                           new StringEnumConverter
                           {
                               NamingStrategy = new SnakeCaseNamingStrategy(),
                           },
                       },
                       NullValueHandling = NullValueHandling.Ignore,
                   })
            }).ConfigureHttpClient((provider, client) =>
            {
                // Reads the builder options once, when the client is set up; later changes to
                // ApiEndpoint do not reach a client already built.
                var options = provider.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<SessionTrackingOptions.Builder>>().CurrentValue;

                client.BaseAddress = options.ApiEndpoint;
                client.DefaultRequestHeaders.UserAgent
                    .Add(new ProductInfoHeaderValue(ThisAssembly.AssemblyName, ThisAssembly.AssemblyInformationalVersion));
            });
        }

    }
}
