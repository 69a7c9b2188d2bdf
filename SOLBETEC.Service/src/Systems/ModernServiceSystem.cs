/*
 * Runs a companion executable as a child process and links it to this service through two
 * anonymous pipes that carry length-prefixed JSON-RPC messages. A three-state machine drives it.
 * Entering Running creates a cancellation source and starts the process and RPC session. Leaving
 * Running cancels that source, which runs the shutdown sequence registered on its token. An RPC
 * disconnect fires ConnectionLost, whose entry action fires Start again, so the companion is
 * restarted. While connected, the companion can request station, experience, organization,
 * location, content and session data, and it receives change notifications whenever the subscribed
 * communication data changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using static SOLBETEC.Service.Data.Paths;
using SOLBETEC.Service.Repositories;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.Systems.ContentDistribution;
using SOLBETEC.Service.Utilities;
using ValvaTec.Communication.Data.Models;
using StreamJsonRpc;
using Game = SOLBETEC.Service.Data.Game;

namespace SOLBETEC.Service.Systems
{
	internal sealed class ModernServiceSystem :
		System<ModernServiceSystem.State, ModernServiceSystem.Trigger, ModernServiceSystem>
	{
		public enum State
		{
			Unstarted,
			Running,
			ConnectionLost
		}

		public enum Trigger
		{
			Start,
			Stop,
			ConnectionLost
		}


		/// <summary>
		/// Before the machine is configured, the process found under the companion's executable
		/// name is killed with a zero timeout, so only the instance started here uses the new
		/// pipes; the constructor blocks until this finishes.
		/// </summary>
		private ModernServiceSystem() : base(
			new Stateless.StateMachine<State, Trigger>(State.Unstarted), Trigger.Stop)
		{
			ProcessExtensions.GetFirstProcessByNameAndDisposeOthers(
					Path.GetFileNameWithoutExtension(Files.ModernServiceExecutable))
				.SafeKillAndDisposeAsync(TimeSpan.Zero).GetAwaiter().GetResult();

			StateMachine.Configure(State.Unstarted)
				.Ignore(Trigger.ConnectionLost)
				.Ignore(Trigger.Stop)
				.Permit(Trigger.Start, State.Running);

			// Shared by the Running entry and exit actions; it holds the source of the current
			// session only and is null outside Running.
			CancellationTokenSource? cancellationTokenSource = null;

			StateMachine.Configure(State.Running)
				.Ignore(Trigger.Start)
				.Permit(Trigger.Stop, State.Unstarted)
				.Permit(Trigger.ConnectionLost, State.ConnectionLost)
				.OnEntryAsync(
					() =>
					{
						// A fresh source on every entry gives a restart after ConnectionLost an
						// uncancelled token.
						cancellationTokenSource = new CancellationTokenSource();
						return StartModernServiceAsync(cancellationTokenSource.Token);
					},
					"Starts the modern service executable.")
				.OnExit(
					() =>
					{
						// Cancelling runs the shutdown callback registered in
						// StartModernServiceAsync. Exit happens on both Stop and ConnectionLost,
						// so a lost connection also tears down the old process before the restart.
						cancellationTokenSource?.Cancel();
						cancellationTokenSource?.Dispose();
						cancellationTokenSource = null;
					},
					"Stops the modern service executable.");

			// Entry immediately fires Start, so this state passes straight back into Running;
			// further ConnectionLost triggers are ignored meanwhile.
			StateMachine.Configure(State.ConnectionLost)
				.Ignore(Trigger.ConnectionLost)
				.Permit(Trigger.Start, State.Running)
				.Permit(Trigger.Stop, State.Unstarted)
				.OnEntryAsync(() => StateMachine.FireAsync(Trigger.Start), "Restarts the modern service executable.");
		}


		protected override Task DoStartAsync() => StateMachine.FireAsync(Trigger.Start);


		private async Task StartModernServiceAsync(CancellationToken cancellationToken)
		{
			// Each side is named from this process's view. The client handle of this In pipe is
			// handed to the child as its writer handle, and the client handle of the Out pipe
			// becomes its reader handle.
			AnonymousPipeServerStream readerStream =
				new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
			AnonymousPipeServerStream writerStream =
				new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);

			JsonMessageFormatter formatter = new JsonMessageFormatter(System.Text.Encoding.UTF8);
			// The writer stream is passed first and the reader stream second; every JSON message
			// is framed with a length header.
			LengthHeaderMessageHandler handler = new LengthHeaderMessageHandler(writerStream, readerStream, formatter);

			JsonRpc rpc = new JsonRpc(handler);

			// These are registered before listening starts so incoming requests can resolve. For
			// example, Station becomes "GetStationAsync", which returns an object with only Id and
			// Title.
			AddFallibleRpcOutMethod<Station>(static station => new {station.Id, station.Title});
			AddFallibleRpcOutMethod<Experience>(static experience => new {experience.Id});
			AddFallibleRpcOutMethod<Organization>(static organization => new {organization.Id, organization.Name});
			AddFallibleRpcOutMethod<Location>(static location => new {location.Id, location.Title});

			// Serves the same list that the content subscription below pushes as
			// OnLegacyContentInfosChangedAsync.
			rpc.AddLocalRpcMethod(
				"GetLegacyContentInfosAsync",
				new Func<Task<IReadOnlyCollection<StationContentWithCdsInfo>>>(
					() => GetStationContentWithCdsInfosAsync(cancellationToken)));

			// The session identifier is read when each call arrives, not when the method is
			// registered.
			rpc.AddLocalRpcMethod(
				"GetSessionIdentifierAsync",
				new Func<String?>(() => Systems.StationUI.StationUiRequestHandler.CurrentSessionIdentifier));

			// The handler is removed in the cancellation callback, so an intentional shutdown does
			// not fire ConnectionLost.
			rpc.Disconnected += OnRpcDisconnected;

			// Listening begins before the child is launched, so the child's first messages have a
			// reader.
			rpc.StartListening();

			Process process = await new ProcessStartInfo
			{
				FileName = Files.ModernServiceExecutable,
				WorkingDirectory = Path.GetDirectoryName(Files.ModernServiceExecutable),
				Arguments =
					$"--rpc:writerPipeHandle {readerStream.GetClientHandleAsString()} --rpc:readerPipeHandle {writerStream.GetClientHandleAsString()}",
				UseShellExecute = false,
				CreateNoWindow = true
			}.SafeStartAsync().ConfigureAwait(false);

			// The parent's copies of the client handles are released once the companion exits, so
			// the pipes report a broken connection; until then a companion started under Mono,
			// which inherits no handles, reaches them through this process.
			process.EnableRaisingEvents = true;
			process.Exited += (_, _) =>
			{
				readerStream.DisposeLocalCopyOfClientHandle();
				writerStream.DisposeLocalCopyOfClientHandle();
			};

			// One instance serves all four model subscriptions; projections with identical
			// serialized JSON count as equal.
			JsonEqualityComparer jsonEqualityComparer = new JsonEqualityComparer();

			// Pushes each model's projection to the child as On{Type}ChangedAsync, using the same
			// selectors as the Get methods above.
			await AddRpcOutMethodAsync<Station>(static station => new {station.Id, station.Title}).ConfigureAwait(false);
			await AddRpcOutMethodAsync<Experience>(static experience => new {experience.Id}).ConfigureAwait(false);
			await AddRpcOutMethodAsync<Organization>(static organization => new {organization.Id, organization.Name})
				.ConfigureAwait(
					false);
			await AddRpcOutMethodAsync<Location>(static location => new {location.Id, location.Title}).ConfigureAwait(
				false);

			// Watches the station's Content, comparing old and new lists element by element with
			// RpcStationContentComparer; on a change the full list, built-in games included, is
			// rebuilt and sent.
			await ServiceSystem.Communication
				.SubscribeAsync<Station, IReadOnlyCollection<StationContent>>(
					notifyAboutCurrentState: true, station => station?.Content,
					async stationContents =>
					{
						IReadOnlyCollection<StationContentWithCdsInfo> contentInfos =
							await GetStationContentWithCdsInfosAsync(cancellationToken).ConfigureAwait(false);
						try
						{
							await rpc.NotifyAsync("OnLegacyContentInfosChangedAsync", contentInfos).ConfigureAwait(false);
						}
						catch (
							OperationCanceledException) //For cases where we're "finished" but still have to unsubscribe from the communication service
						{
						}
						catch (ObjectDisposedException)
						{
							//For cases where we're "finished" but still have to unsubscribe from the communication service
						}
					},
					new SequenceEqualityComparer<StationContent>(new RpcStationContentComparer()), cancellationToken)
				.ConfigureAwait(false);

			// A private JoinableTaskContext lets the synchronous cancellation callback block on
			// the asynchronous shutdown through factory.Run.
			JoinableTaskContext context = new JoinableTaskContext();
			JoinableTaskFactory factory = new JoinableTaskFactory(context);

			// Runs when the Running exit cancels the source. The disconnect handler is detached
			// first, then the child is asked to shut down. After a reply or 100 ms, whichever
			// comes first, the process is killed with up to 10 s allowed, and the RPC is disposed
			// and awaited.
			cancellationToken.Register(
				() =>
				{
					rpc.Disconnected -= OnRpcDisconnected;
					// The 100 ms timer starts before the shutdown request, so the wait is bounded
					// even if the request never completes.
					Task timeoutTask = Task.Run(() => Task.Delay(TimeSpan.FromMilliseconds(100)));

					Task? rpcShutdownTask = rpc.InvokeAsync("ShutDownAsync");

					factory.Run(
						async () =>
						{
							// Task.WhenAny does not rethrow, so a failed shutdown request still
							// proceeds to the kill.
							await Task.WhenAny(rpcShutdownTask, timeoutTask).ConfigureAwait(false);

							//Just to make sure it's really shut down.
							await process.SafeKillAndDisposeAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
							rpc.Dispose();
							await rpc.Completion.ConfigureAwait(false);
						});

					context.Dispose();
				});

			// Ends the method before the local functions, which capture rpc, process and
			// cancellationToken.
			return;


			// Logs the disconnect and fires ConnectionLost on the thread pool without awaiting it,
			// so the RPC event handler returns at once.
			void OnRpcDisconnected(object? _,
				JsonRpcDisconnectedEventArgs args)
			{
				Logger.Error(
					args.Exception,
					"The RPC connection was disconnected with reason '{reason}', description '{description}' and last message '{lastMessage}'.",
					args.Reason,
					args.Description,
					args.LastMessage);
				Task.Run(() => StateMachine.FireAsync(Trigger.ConnectionLost));
			}


			// Registers Get{TModel name}Async; each call fetches the current model and returns its
			// projection.
			void AddFallibleRpcOutMethod<TModel>(Func<TModel, Object> selector)
				where TModel : IPersistable
			{
				String modelTypeName = typeof(TModel).Name;

				try
				{
					rpc.AddLocalRpcMethod($"Get{modelTypeName}Async",
						new Func<Task<Object?>>(async () =>
						{
							TModel model = await ServiceSystem.Communication.GetAsync<TModel>(cancellationToken)
								.ConfigureAwait(false);
							// For a reference-type model, default is null, so a missing model
							// yields null and the selector is not called.
							if (EqualityComparer<TModel>.Default.Equals(model, default))
							{
								return null;
							}

							return selector(model);
						}));
				}
				catch (OperationCanceledException) //For cases where we're "finished" but still have to unsubscribe from the communication service
				{
				}
				catch (ObjectDisposedException) //For cases where we're "finished" but still have to unsubscribe from the communication service
				{
				}
			}


			// Pushes rather than serves. A null model projects to null, and a null projection is
			// not sent; Organization, for example, notifies OnOrganizationChangedAsync with Id and
			// Name.
			async Task AddRpcOutMethodAsync<TModel>(
				Func<TModel, Object> selector)
				where TModel : IPersistable
			{
				String modelTypeName = typeof(TModel).Name;

				await ServiceSystem.Communication
					.SubscribeAsync<TModel, Object?>(
						notifyAboutCurrentState: true,
						model => model is null ? null : selector(model),
						async projection =>
						{
							if (projection is null)
							{
								return;
							}

							try
							{
								await rpc.NotifyAsync($"On{modelTypeName}ChangedAsync", projection)
									.ConfigureAwait(false);
							}
							catch (OperationCanceledException) //For cases where we're "finished" but still have to unsubscribe from the communication service
							{
							}
							catch (ObjectDisposedException) //For cases where we're "finished" but still have to unsubscribe from the communication service
							{
							}
						}, jsonEqualityComparer, cancellationToken).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Built-in games always come first with no CDS info. Station content is appended only when
		/// the station is known; when installation infos cannot be retrieved it has no CDS info.
		/// </summary>
		private static async Task<IReadOnlyCollection<StationContentWithCdsInfo>>
			GetStationContentWithCdsInfosAsync(CancellationToken cancellationToken)
		{
			Station? station = await ServiceSystem.Communication.GetAsync<Station>(cancellationToken).ConfigureAwait(false);

			IReadOnlyList<StationContent>? stationContents = station?.Content;

			IEnumerable<StationContentWithCdsInfo> contentInfos =
				Game.AllIncludedGames.Select(game => new StationContentWithCdsInfo(
					new StationContent(
						game.Id,
						true,
						new Content(
							game.Id,
							game.Title,
							null,
							null,
							null,
							game.LaunchMethod,
							game.FilePath,
							game.Arguments,
							game.Uri,
							game.AppKey), null, null, null, null, null, null, null, null), null));

			// With no station or no station content, only the built-in games are returned.
			if (stationContents is null)
			{
				return contentInfos.ToArray();
			}

			// Keyed by ownership UUID; if the same UUID appears twice, the later entry overwrites
			// the earlier one.
			Dictionary<String, (String ContentOwnershipUuid, String InstallationDirectoryPath)> infos =
				new Dictionary<String, (String ContentOwnershipUuid, String InstallationDirectoryPath)>();

			IEnumerable<(String contentOwnershipUuid, String installationDirectoryPath)>? installationInfos =
				await Singleton<ContentDistributionSystem>.Instance.RetrieveInstallationInfosAsync()
					.ConfigureAwait(false);
			if (installationInfos is null)
			{
				// Without the CLI's installation infos the content still goes, with no CDS info.
				installationInfos = Array.Empty<(String contentOwnershipUuid, String installationDirectoryPath)>();
			}

			foreach ((String contentOwnershipUuid, String installationDirectoryPath) in installationInfos)
			{
				infos[contentOwnershipUuid] = (contentOwnershipUuid, installationDirectoryPath);
			}

			// A station item whose Content.Ownership.Id matches an installation info gets that
			// UUID and directory as its CDS info; an item with no ownership id or no match gets
			// null.
			return contentInfos.Concat(stationContents.Select(
					stationContent =>
					{
						String? contentOwnershipId = stationContent.Content?.Ownership?.Id;
						if (contentOwnershipId != null &&
						    infos.TryGetValue(contentOwnershipId, out (String ContentOwnershipUuid, String
							    InstallationDirectoryPath) info))
						{
							return new StationContentWithCdsInfo(stationContent,
								new StationContentWithCdsInfo.CdsInfoType(
									info.ContentOwnershipUuid,
									info.InstallationDirectoryPath));
						}

						return new StationContentWithCdsInfo(stationContent, null);
					}))
				.ToArray();
		}


		/// <summary>
		/// The element type sent over RPC; it pairs a station content with its optional
		/// installation data.
		/// </summary>
		private sealed class StationContentWithCdsInfo
		{
			public readonly CdsInfoType? CdsInfo;
			public readonly StationContent StationContent;


			public StationContentWithCdsInfo(StationContent stationContent, CdsInfoType? cdsInfo)
			{
				StationContent = stationContent;
				CdsInfo = cdsInfo;
			}


			public sealed class CdsInfoType
			{
				public readonly String ContentOwnershipUuid;
				public readonly String InstallationDirectoryPath;


				public CdsInfoType(String contentOwnershipUuid,
					String installationDirectoryPath)
				{
					ContentOwnershipUuid = contentOwnershipUuid;
					InstallationDirectoryPath = installationDirectoryPath;
				}
			}
		}

		/// <summary>
		/// Two items are equal when both are non-null and have equal Id and Content; a null on
		/// either side is unequal, even when both are null.
		/// </summary>
		private sealed class RpcStationContentComparer : IEqualityComparer<StationContent>
		{
			public Boolean Equals(StationContent? x, StationContent? y)
			{
				if (y is null || x is null)
				{
					return false;
				}

				if (ReferenceEquals(x, y))
				{
					return true;
				}

				return String.Equals(x.Id, y.Id) && Object.Equals(x.Content, y.Content);
			}


			/// <summary>
			/// Multiplies the Id hash by 397 and XORs in the Content hash, with a null Content
			/// contributing 0; unchecked lets the product wrap instead of throwing.
			/// </summary>
			public Int32 GetHashCode(StationContent obj) =>
				unchecked(obj.Id.GetHashCode() * 397 ^ (obj.Content != default
					? obj.Content.GetHashCode()
					: 0));
		}

		/// <summary>
		/// Compares any two objects by their Newtonsoft JSON text with ordinal comparison and
		/// hashes that same text, so two equal objects always hash alike.
		/// </summary>
		private sealed class JsonEqualityComparer : IEqualityComparer<Object?>
		{
			bool IEqualityComparer<Object?>.Equals(Object? x, Object? y) =>
				String.Equals(JsonConvert.SerializeObject(x), JsonConvert.SerializeObject(y), StringComparison.Ordinal);


			Int32 IEqualityComparer<Object?>.GetHashCode(Object? obj) => JsonConvert.SerializeObject(obj).GetHashCode();
		}
	}
}
