using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace ValvaTec.HostingExtensions
{
	/// <summary>
	/// Ties a disposable service to the host's lifetime: the host creates it when it starts its
	/// hosted services and it is disposed when the host stops.
	/// </summary>
	public sealed class HostedDisposableService<T> : IHostedService
		where T : IDisposable
	{
		private readonly T service;

		public HostedDisposableService(T service)
		{
			this.service = service;
		}

		public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

		public Task StopAsync(CancellationToken cancellationToken)
		{
			service.Dispose();
			return Task.CompletedTask;
		}
	}
}
