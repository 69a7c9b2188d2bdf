using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace ValvaTec.HostingExtensions
{
	public static class ServiceCollectionExtensions
	{
		private const string OptionsSuffix = "Options";

		/// <summary>
		/// Binds the builder to the configuration section named after the options type without its
		/// "Options" suffix (SessionTrackingOptions reads "SessionTracking:…") and exposes the built
		/// options as an observable that emits the current value on subscription and again on
		/// every configuration change.
		/// </summary>
		public static IServiceCollection AddObservableOptions<TOptions, TBuilder>(
			this IServiceCollection services,
			IConfiguration configuration,
			Func<TBuilder, TOptions> build)
			where TBuilder : class, new()
		{
			string sectionName = typeof(TOptions).Name;
			if (sectionName.EndsWith(OptionsSuffix, StringComparison.Ordinal))
				sectionName = sectionName.Substring(0, sectionName.Length - OptionsSuffix.Length);

			services.Configure<TBuilder>(configuration.GetSection(sectionName));
			services.TryAddSingleton<IObservable<TOptions>>(provider =>
			{
				var monitor = provider.GetRequiredService<IOptionsMonitor<TBuilder>>();
				return Observable.Create<TOptions>(observer =>
				{
					observer.OnNext(build(monitor.CurrentValue));
					return monitor.OnChange(builder => observer.OnNext(build(builder))) ?? Disposable.Empty;
				});
			});

			return services;
		}
	}
}
