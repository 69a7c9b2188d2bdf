using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Sentry;
using Sentry.Extensibility;
using ValvaTec.HostingExtensions;

namespace ValvaTec.ErrorReporting
{
	public static class ServiceCollectionExtensions
	{
		/// <summary>
		/// The hub starts the Sentry SDK from the configuration's Sentry section when it is first
		/// resolved; Error entries of the host's logger and unhandled exceptions then become reports
		/// carrying the hub's scope.
		/// </summary>
		public static IServiceCollection AddErrorReporting(this IServiceCollection services, HostBuilderContext context)
		{
			services.AddObservableOptions<ErrorReportingOptions, ErrorReportingOptions.Builder>(
				context.Configuration, builder => builder.ToImmutable());
			services.TryAddSingleton<IHub>(_ =>
			{
				SentrySdk.Init(options => context.Configuration.GetSection("Sentry").Bind(options));
				return HubAdapter.Instance;
			});
			services.AddLogging(logging => logging.AddSentry());
			return services;
		}
	}
}
