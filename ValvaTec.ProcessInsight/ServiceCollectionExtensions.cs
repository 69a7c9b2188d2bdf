using System;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace ValvaTec.ProcessInsight
{
	public static class ServiceCollectionExtensions
	{
		/// <summary>
		/// Registers the running processes of this machine; the scheduler that paces the reads
		/// comes from the container.
		/// </summary>
		public static IServiceCollection AddProcessInsight(this IServiceCollection services, HostBuilderContext context)
		{
			services.TryAddSingleton<IObservable<IChangeSet<ProcessInfo, uint>>, ProcessInfosProvider>();
			return services;
		}
	}
}
