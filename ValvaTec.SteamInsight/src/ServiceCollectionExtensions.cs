/*
 * Registers the services that provide the installation path, library paths, app info reader and
 * executable infos. Options are bound from the host configuration, with the builder converted to
 * its immutable form.
 */
using System;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using ValvaTec.HostingExtensions;

namespace ValvaTec.SteamInsight
{
	public static class ServiceCollectionExtensions
	{
		public static IServiceCollection AddSteamInsight(
			this IServiceCollection services,
			HostBuilderContext context)
		{
			services
				.AddObservableOptions<SteamInsightOptions, SteamInsightOptions.Builder>(
					context.Configuration, builder => builder.ToImmutable());
			// TryAdd leaves any registration made earlier in place, so callers can substitute
			// their own implementation.
			services.TryAddSingleton<IObservable<string>, SteamInstallationPathProvider>();
			services.TryAddSingleton<IObservable<IChangeSet<string, string>>, SteamLibraryPathsProvider>();
			services.TryAddSingleton<ISteamAppInfoReader, SteamAppInfoReader>();
			services.TryAddSingleton<LocalizedSteamExecutableInfosProvider>();
			services.TryAddSingleton<
				IObservable<IChangeSet<SteamContentLibraryPathInfo, int>>, SteamContentLibraryPathInfosProvider>();
			// Registered with a factory so that the localized provider is resolved by its concrete
			// type while consumers depend only on the observable interface.
			services.TryAddSingleton<IObservable<IChangeSet<SteamExecutableInfo, int>>>(
				provider => new SteamExecutableInfosProvider(
					provider.GetRequiredService<LocalizedSteamExecutableInfosProvider>(),
					provider.GetRequiredService<IObservable<IChangeSet<SteamContentLibraryPathInfo, int>>>()));

			return services;
		}
	}
}
