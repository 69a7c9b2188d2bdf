using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Sentry;
using Sentry.Extensibility;
using ValvaTec.HostingExtensions;

namespace ValvaTec.ErrorReporting
{
	public static class ServiceCollectionExtensions
	{
		/// <summary>
		/// The hub forwards to the Sentry SDK, which is never initialized with a DSN here, so scope
		/// data is kept by whoever registered a hub first and nothing is sent anywhere.
		/// </summary>
		public static IServiceCollection AddErrorReporting(this IServiceCollection services, HostBuilderContext context)
		{
			services.AddObservableOptions<ErrorReportingOptions, ErrorReportingOptions.Builder>(
				context.Configuration, builder => builder.ToImmutable());
			services.TryAddSingleton<IHub>(HubAdapter.Instance);
			return services;
		}
	}
}
