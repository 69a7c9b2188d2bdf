using System;
using System.IO;
using System.Reactive.Linq;
using Microsoft.Win32;

namespace ValvaTec.SteamInsight
{
	/// <summary>
	/// Publishes the folder Steam is installed in: the SteamPath the Steam client writes to the
	/// registry on Windows, and ~/.steam/steam, where the Steam client links its folder, elsewhere.
	/// </summary>
	public sealed class SteamInstallationPathProvider : IObservable<string>
	{
		private readonly IObservable<string> observable = Observable.Defer(() => Observable.Return(GetInstallationPath()));

		public IDisposable Subscribe(IObserver<string> observer) => observable.Subscribe(observer);

		private static string GetInstallationPath() =>
			OperatingSystem.IsWindows()
				? Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam", "steam");
	}
}
