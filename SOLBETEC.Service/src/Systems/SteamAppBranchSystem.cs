/*
 * Every five minutes, fetches the restricted app list from a URL given at launch and stores it in
 * the shared DataStore. Start enters Polling, whose entry action starts a background loop. Leaving
 * Polling cancels the current source and replaces it with a fresh one. Start while already Polling
 * re-enters the state, which runs the exit and then the entry action, so the old loop ends and a
 * new one begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Repositories;
using SOLBETEC.Service.Repositories.Interfaces;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Systems
{
	internal sealed class SteamAppBranchSystem :
		System<SteamAppBranchSystem.State, SteamAppBranchSystem.Trigger, SteamAppBranchSystem>
	{
		public enum State
		{
			Unstarted,
			Polling
		}

		public enum Trigger
		{
			Start,
			Stop
		}


		/// <summary>
		/// The wait between fetches; the first fetch happens immediately.
		/// </summary>
		private static readonly TimeSpan _interval = TimeSpan.FromMinutes(5.0);

		private readonly IKeyedDataRepository<Uri, IEnumerable<SOLBETEC.Service.Data.RestrictedApp>> _repository;
		private readonly Uri _address;

		/// <summary>
		/// A new source replaces this one on every exit from Polling.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();


		private SteamAppBranchSystem(
			IKeyedDataRepository<Uri, IEnumerable<SOLBETEC.Service.Data.RestrictedApp>> repositoryIn,
			Uri uriIn) : base(
			new Stateless.StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
		{
			_repository = repositoryIn;
			_address = uriIn;
		}


		/// <summary>
		/// The URL comes from the launch arguments; the state machine is configured only in this
		/// constructor, while the other one only stores its arguments.
		/// </summary>
		private SteamAppBranchSystem() : this(new RestrictedAppRepository(),
			new Uri(LaunchArguments.Strings[LaunchArguments.StringArgument.SteamAppBranchRestrictionsUrl]))
		{
			StateMachine.Configure(State.Unstarted)
				.Permit(Trigger.Start, State.Polling)
				.Ignore(Trigger.Stop);

			StateMachine.Configure(State.Polling)
				.Permit(Trigger.Stop, State.Unstarted)
				.PermitReentry(Trigger.Start)
				.OnEntry(
					StartPolling,
					"Starts polling for updates to the steam app branch restrictions.")
				.OnExit(() =>
				{
					_cancellationTokenSource.Cancel();
					_cancellationTokenSource.Dispose();
					_cancellationTokenSource = new CancellationTokenSource();
				});
		}


		private void StartPolling()
		{
			// Taken once, so this loop ends with its own source even after a new one replaces it.
			var cancellationToken = _cancellationTokenSource.Token;
			Task.Run(async () =>
			{
				while (true)
				{
					// A null result keeps the previous list; a non-null one is copied into an
					// array before it is stored.
					IEnumerable<RestrictedApp>? restrictedApps = _repository.GetData(_address);
					if (restrictedApps is {})
					{
						Singleton<DataStore>.Instance.RestrictedApps = restrictedApps.ToArray();
					}

					// Cancelling the token makes the delay throw, which ends the loop.
					await Task.Delay(_interval, cancellationToken).ConfigureAwait(false);
				}
				// ReSharper disable once FunctionNeverReturns
			}, cancellationToken);
		}


		protected override Task DoStartAsync() => StateMachine.FireAsync(Trigger.Start);
	}
}
