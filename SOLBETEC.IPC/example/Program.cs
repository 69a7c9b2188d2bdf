// Example client of the in-headset launcher, which is not in this repository: it connects to the
// service's IPC host as the launcher does, subscribes to every change and prints what arrives, and
// does the launcher's calls from commands read line by line from its input:
//   move <panelId> <x> <y> <z>   set the panel's position (PanelTransformsChanged)
//   reset <panelId>              ResetPanel
//   pointer <x> <y> <down|up>    HandlePointerState
//   editor                       GetPanelEditorEnabled
//   start [restart] <uuid>       StartContent
//   impression <placementId>     TrackImpression of a one-second image impression
//   wait <seconds>               keep listening
// The connection ends (logoff) at the end of the input or on "quit".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLBETEC.IPC;
using SOLBETEC.IPC.Advertisements;
using Zyan.Communication;
using Zyan.Communication.Protocols.Tcp;

namespace SOLBETEC.IPC.Example
{
	internal static class Program
	{
		private static readonly object ConsoleLock = new object();
		private static IDictionary<string, Transform> _transforms = new Dictionary<string, Transform>();

		private static void Print(string line)
		{
			lock (ConsoleLock)
			{
				Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
			}
		}

		private static string Format(Vector3 vector) => $"({vector.X}, {vector.Y}, {vector.Z})";

		private static int Main(string[] args)
		{
			var host = args.Length > 0 ? args[0] : "localhost";
			using var connection = new ZyanConnection($"tcpex://{host}:{Configuration.TcpPortNumber}/{Configuration.HostName}", new TcpDuplexClientProtocolSetup());
			Print($"connected to {Configuration.HostName} on {host}:{Configuration.TcpPortNumber}");

			var panels = connection.CreateProxy<IPanelInfoProvider>();
			var billboards = connection.CreateProxy<IBillboardInfoProvider>();
			var launchControl = connection.CreateProxy<ILaunchControlProvider>();
			var advertisements = connection.CreateProxy<IAdvertisementsInfoProvider>();

			panels.SubscribeToTextureChanges(texture =>
			{
				Print(texture == null ? "texture: none" : $"texture: handle {texture.Value.SharedResourceViewHandle}, {texture.Value.Width}x{texture.Value.Height}, linear {texture.Value.IsLinear}");
				return true;
			});
			panels.SubscribeToPanelChanges(infos =>
			{
				Print($"panels: {string.Join(", ", infos.Select(info => $"{info.Id} at {info.RenderRectangle.X},{info.RenderRectangle.Y} {info.RenderRectangle.Width}x{info.RenderRectangle.Height}"))}");
				return true;
			});
			panels.SubscribeToPanelTransformChanges(transforms =>
			{
				_transforms = transforms;
				Print($"transforms: {string.Join(", ", transforms.Select(pair => $"{pair.Key} at {Format(pair.Value.Position)}"))}");
				return true;
			});
			panels.SubscribeToPanelSharpnessMultiplierChanges(multiplier =>
			{
				Print($"sharpness multiplier: {multiplier}");
				return true;
			});
			billboards.SubscribeToBillboardChanges(infos =>
			{
				Print($"billboards: {string.Join(", ", infos.Select(info => $"{info.Id} {info.Type} {info.Orientation} {info.ImageUrl}"))}");
				return true;
			});
			advertisements.SubscribeToAdvertisementChanges(info =>
			{
				Print($"advertisements: organization {info.OrganizationId}, station {info.StationId}, admix {info.IsAdmixEnabled}");
				return true;
			});

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
				{
					continue;
				}

				try
				{
					switch (words[0])
					{
						case "move":
							var moved = new Dictionary<string, Transform>(_transforms);
							var transform = moved.TryGetValue(words[1], out var existing) ? existing : new Transform { Scale = new Vector3 { X = 1, Y = 1, Z = 1 } };
							transform.Position = new Vector3 { X = float.Parse(words[2]), Y = float.Parse(words[3]), Z = float.Parse(words[4]) };
							moved[words[1]] = transform;
							panels.PanelTransformsChanged(moved);
							Print($"moved {words[1]} to {Format(transform.Position)}");
							break;
						case "reset":
							panels.ResetPanel(words[1]);
							Print($"reset {words[1]}");
							break;
						case "pointer":
							panels.HandlePointerState(new Vector2 { X = float.Parse(words[1]), Y = float.Parse(words[2]) }, words[3] == "down");
							Print($"pointer {words[3]} at {words[1]},{words[2]}");
							break;
						case "editor":
							Print($"panel editor enabled: {panels.GetPanelEditorEnabled()}");
							break;
						case "start":
							var restart = words.Length > 2 && words[1] == "restart";
							var uuid = string.Join(" ", words.Skip(restart ? 2 : 1));
							Print($"start {uuid}: {launchControl.StartContent(uuid, restart)}");
							break;
						case "impression":
							var now = DateTime.UtcNow;
							var headset = new Headset(110f, new Vector3 { Y = 1.7f }, new Vector3());
							advertisements.TrackImpression(new TrackedImpression(words[1], new Vector3 { Z = 2 }, new Vector3(), PlacementType.SOLBETEC, now.AddSeconds(-1), now, headset, new AdFormat { Type = AdType.Image }));
							Print($"impression of {words[1]} tracked");
							break;
						case "wait":
							Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
							break;
						case "quit":
							return 0;
						default:
							Print($"unknown command {words[0]}");
							break;
					}
				}
				catch (Exception exception)
				{
					Print($"{words[0]} failed: {exception.Message}");
				}
			}

			return 0;
		}
	}
}
