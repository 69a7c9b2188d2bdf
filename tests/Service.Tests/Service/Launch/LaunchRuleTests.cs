using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using SOLBETEC.FixedOpenVRInterop;
using SOLBETEC.FixedOpenVRInterop.Native;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Repositories.Interfaces;
using SOLBETEC.Service.Services;
using SOLBETEC.Service.Services.Interfaces;
using Xunit;

namespace Service.Tests.Service.Launch
{
	/// <summary>
	/// Branch refusal (S14) through the service's own restriction, Steam and registry services on
	/// a Steam folder made for the test, and the hardware info gathered on the OpenVR stand-in (S27).
	/// </summary>
	public sealed class LaunchRuleTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
		/// removes it.
		/// </summary>
		private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launch-rules-" + Guid.NewGuid().ToString("N"))).FullName;

		public void Dispose() => Directory.Delete(_folder, true);

		private sealed class Registry : IRegistryService
		{
			public string? SteamPath;

			/// <summary>
			/// Only Steam's SteamPath value is answered; while SteamPath is null, Steam counts as
			/// not installed.
			/// </summary>
			public string? GetValue(string keyName, string valueName, object defaultValue)
				=> keyName == @"HKEY_CURRENT_USER\Software\Valve\Steam" && valueName == "SteamPath" ? SteamPath : defaultValue?.ToString();
		}

		private sealed class Restrictions : IKeyedDataRepository<Uri, IEnumerable<RestrictedApp>>
		{
			/// <summary>
			/// Only app 100001 is restricted, to the public and staging branches.
			/// </summary>
			public IEnumerable<RestrictedApp> GetData() => JArray.Parse("[{\"appId\":\"100001\",\"allowedBranches\":[\"public\",\"staging\"]}]").ToObject<RestrictedApp[]>()!;

			public IEnumerable<RestrictedApp> GetData(Uri key) => throw new NotSupportedException();
		}

		[Fact]
		public void ARestrictedAppIsAllowedOnlyOnAnAllowedBranchFoundInAnySteamLibrary()
		{
			var steam = Directory.CreateDirectory(Path.Combine(_folder, "steam", "steamapps")).Parent!.FullName;
			var library = Directory.CreateDirectory(Path.Combine(_folder, "library", "steamapps")).FullName;
			// Library "1" is given by its root, the parent of its steamapps folder. The
			// "contentstatsid" entry is not a library.
			File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $"\"LibraryFolders\"\n{{\n\t\"contentstatsid\"\t\"1\"\n\t\"1\"\t\"{Path.GetDirectoryName(library)}\"\n}}\n");
			// The manifest lies only in the second library, so the search must go past Steam's own
			// folder.
			var manifest = Path.Combine(library, "appmanifest_100001.acf");
			var registry = new Registry();
			var service = new SteamAppBranchRestrictionService(new Restrictions(), new SteamInstalledBranchService(registry));

			// Without Steam or without the manifest the branch is unknown: refused. Unrestricted apps pass.
			Assert.False(service.IsAppInAllowedBranch("100001"));
			registry.SteamPath = steam;
			Assert.False(service.IsAppInAllowedBranch("100001"));
			Assert.True(service.IsAppInAllowedBranch("100002"));

			// With no BetaKey at all, the app counts as on the public branch, which is allowed.
			File.WriteAllText(manifest, "\"AppState\"\n{\n\t\"appid\"\t\t\"100001\"\n\t// no beta\n}\n");
			Assert.True(service.IsAppInAllowedBranch("100001"));
			// UserConfig's BetaKey wins over MountedConfig's: "beta" is refused even though
			// "staging" is mounted.
			File.WriteAllText(manifest, "\"AppState\"\n{\n\t\"UserConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"beta\"\n\t}\n\t\"MountedConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"staging\"\n\t}\n}\n");
			Assert.False(service.IsAppInAllowedBranch("100001"));
			File.WriteAllText(manifest, "\"AppState\"\n{\n\t\"MountedConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"staging\"\n\t}\n}\n");
			Assert.True(service.IsAppInAllowedBranch("100001"));
		}

		[Fact]
		public void HardwareInfoTakesTheRuntimeAndPlayAreaAndLeavesWhatWmiCannotGiveEmpty()
		{
			var runtime = Directory.CreateDirectory(Path.Combine(_folder, "runtime", "bin")).Parent!.FullName;
			// The trailing newline must be dropped: the expected version is "1.27.5".
			File.WriteAllText(Path.Combine(runtime, "bin", "version.txt"), "1.27.5\n");
			var state = Path.Combine(_folder, "openvr.json");
			File.WriteAllText(state, new JObject
			{
				["installed"] = true,
				["running"] = true,
				["runtimePath"] = runtime,
				["playArea"] = new JArray(3, 2),
				["devices"] = JArray.Parse("[{\"class\":\"HMD\",\"position\":[0,1.7,0],\"properties\":{\"Prop_TrackingSystemName_String\":\"lighthouse\"}}]")
			}.ToString());
			// The previous value is put back in the finally block, so later tests see the variable
			// as it was.
			var previous = Environment.GetEnvironmentVariable(StandInRuntime.StateFileVariable);
			Environment.SetEnvironmentVariable(StandInRuntime.StateFileVariable, state);
			try
			{
				var error = EVRInitError.VRInitError_None;
				OpenVR.Init(ref error, EVRApplicationType.VRApplication_Overlay);
				var info = GetHardwareInfo.RunAsync().GetAwaiter().GetResult();
				OpenVR.Shutdown();

				Assert.Equal(runtime, info.SteamVRRuntimePath);
				Assert.Equal("1.27.5", info.SteamVRVersion);
				Assert.Equal((3f, 2f), (info.PlayAreaWidth, info.PlayAreaDepth));
				Assert.Equal("lighthouse", info.HeadsetModelName);
				Assert.Equal(string.Empty, info.CpuName);
				// The empty name and -1 are the values used when WMI gives nothing.
				Assert.Equal(-1f, info.RamCapacity);
			}
			finally
			{
				Environment.SetEnvironmentVariable(StandInRuntime.StateFileVariable, previous);
			}
		}
	}
}
