using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Service.Tests.WindowsMixedRealitySupport
{
	/// <summary>
	/// Runs the tool's own Main as a process against Mono's registry emulation, kept in a
	/// temporary folder: HKEY_LOCAL_MACHINE lives under MONO_REGISTRY_PATH, HKEY_CURRENT_USER
	/// under HOME/.mono/registry.
	/// </summary>
	public sealed class WorkaroundToolTests : IDisposable
	{
		private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wmr-" + Guid.NewGuid().ToString("N"))).FullName;

		public void Dispose()
		{
			Directory.Delete(_root, true);
		}

		private int Run(params string[] args)
		{
			string exe = Path.Combine(Path.GetDirectoryName(typeof(WorkaroundToolTests).Assembly.Location)!, "WindowsMixedRealitySupport.exe");
			var startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false };
			// Each run's registry lives under the test's own folder, so runs never share values.
			startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "machine");
			startInfo.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
			using var process = Process.Start(startInfo)!;
			process.WaitForExit();
			return process.ExitCode;
		}

		private int? ReadDword(string keyFolder, string name)
		{
			string file = Path.Combine(_root, keyFolder, "values.xml");
			// No values file means the key was never written.
			if (!File.Exists(file)) {
				return null;
			}
			XElement? value = XDocument.Load(file).Root!.Elements("value").SingleOrDefault(element => (string)element.Attribute("name") == name);
			// Mono stores a DWORD with type "int". A missing value fails here, before the parse.
			Assert.Equal("int", (string?)value?.Attribute("type"));
			return int.Parse(value!.Value);
		}

		private int? DisableButton => ReadDword("machine/LocalMachine/software/microsoft/windows/dwm", "DisableBloomFor6dof");
		private int? ScreenSaver => ReadDword("home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/holographic", "ScreensaverModeEnabled");

		[Fact]
		public void EnablingThenDisablingWritesBothValuesAndReportsThePreviousState()
		{
			Assert.Equal(1, Run("1"));
			Assert.Equal(1, DisableButton);
			Assert.Equal(1, ScreenSaver);

			Assert.Equal(0, Run("0"));
			Assert.Equal(0, DisableButton);
			Assert.Equal(0, ScreenSaver);
		}

		[Fact]
		public void AlreadyInTheAskedStateWritesNothing()
		{
			// With no argument the tool writes nothing and exits with 1.
			Assert.Equal(1, Run());
			Assert.Null(DisableButton);
			Assert.Null(ScreenSaver);

			// A repeat of "1" exits with 0 and leaves the value at 1.
			Assert.Equal(1, Run("1"));
			Assert.Equal(0, Run("1"));
			Assert.Equal(1, DisableButton);
		}
	}
}
