using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLBETEC.FixedOpenVRInterop.Native;

namespace SOLBETEC.Service.Commands
{
	internal static partial class HandleSteamVR
	{
		/// <summary>
		/// The folders of the SteamVR drivers: those inside the runtime's "drivers" folder and the
		/// external drivers registered in OpenVR's paths file. Empty when SteamVR isn't installed;
		/// a paths file that can't be read is logged and skipped.
		/// </summary>
		public static string[] GetInstalledDriverPaths()
		{
			if (!OpenVR.IsRuntimeInstalled())
			{
				return Array.Empty<string>();
			}

			var runtimeDriversPath = Path.Combine(OpenVR.RuntimePath(), "drivers");
			var driverPaths = Directory.Exists(runtimeDriversPath)
				? Directory.GetDirectories(runtimeDriversPath)
				: Array.Empty<string>();

			var openVRPathsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr", "openvrpaths.vrpath");
			try
			{
				if (File.Exists(openVRPathsFilePath))
				{
					var externalDrivers = JObject.Parse(File.ReadAllText(openVRPathsFilePath))["external_drivers"] as JArray;
					driverPaths = driverPaths.Concat(externalDrivers?.Values<string>().Where(path => !string.IsNullOrWhiteSpace(path)) ?? Enumerable.Empty<string>()).ToArray();
				}
			}
			catch (Exception exception)
			{
				_logger.Error(exception, "Tried reading the external SteamVR drivers from '{0}'.", openVRPathsFilePath);
			}

			return driverPaths;
		}
	}
}
