/*
 * Builds a HardwareInfo snapshot from several sources: WMI for memory, CPU, GPU, OS and antivirus,
 * a Direct3D 11 device for dedicated VRAM, OpenVR for the SteamVR runtime, play area and device
 * names, the registry for Oculus and Revive, and a local HTTP request for Omni. Each source has
 * its own try/catch that logs and keeps the defaults (-1 for sizes, empty strings, zero, false),
 * so one failing source does not stop the rest. Query is the shared WMI helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NLog;
using ValvaTec.Communication.Data.Models;
using SOLBETEC.FixedOpenVRInterop.Native;
using Microsoft.Win32;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace SOLBETEC.Service.Commands
{
	internal static class GetHardwareInfo
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The searcher is disposed here but the returned collection is not, so callers wrap it in
		/// using.
		/// </summary>
		internal static ManagementObjectCollection Query(string key, string scope = "root\\CIMV2")
		{
			using (var searcher = new ManagementObjectSearcher(scope, $"SELECT * FROM {key}"))
			{
				return searcher.Get();
			}
		}

		/// <summary>
		/// Only a failure outside the per-source handlers reaches the outer catch, which logs and
		/// rethrows.
		/// </summary>
		public static async Task<HardwareInfo> RunAsync()
		{
			try
			{
				// Get total system memory capacity by summing up capacity of all memory cards
				float systemMemory = -1f;

				// Get CPU name, number of cores and max clock speed
				string cpuName = string.Empty;
				uint cpuCores = 0;
				uint cpuSpeed = 0;

				// Get GPU name and driver version
				string gpuName = string.Empty;
				string gpuDriver = string.Empty;

				// Get OS name and version
				string osName = string.Empty;
				string osVersion = string.Empty;

				// Get virus scanner name
				string virusScannerName = string.Empty;

				// One try covers all five WMI queries, so a failure in, say, the processor query
				// leaves GPU, OS and antivirus values empty.
				try
				{
					using (ManagementObjectCollection queryObjects = Query("Win32_PhysicalMemory"))
					{
						// Capacity is in bytes; two 8 GiB modules give 17179869184 / 1024 / 1024 =
						// 16384 MiB. With no rows the result is 0, not -1.
						systemMemory = queryObjects
							.Cast<ManagementBaseObject>()
							.Select(queryObject => (ulong) queryObject["Capacity"])
							.Aggregate((ulong) 0, (sum, capacity) => sum + capacity) / 1024.0f / 1024.0f;
					}

					using (ManagementObjectCollection queryObjects = Query("Win32_Processor"))
					{
						ManagementBaseObject query = queryObjects.Cast<ManagementBaseObject>().FirstOrDefault();
						if (query != null)
						{
							cpuName = (string) query["Name"];
							cpuCores = (uint) query["NumberOfCores"];
							cpuSpeed = (uint) query["MaxClockSpeed"];
						}
					}

					using (ManagementObjectCollection queryObjects = Query("Win32_VideoController"))
					{
						var queries = queryObjects.Cast<ManagementBaseObject>().ToArray();

						// The first adapter whose name lacks "intel" in any case wins; otherwise
						// the first adapter of any kind.
						ManagementBaseObject query = queries.FirstOrDefault(q => !((string) q["Name"]).ToLowerInvariant().Contains("intel")) // Check first for discrete GPU
						                             ?? queries.FirstOrDefault(); // Either there were no discrete GPUs or none of the queued objects are "Intel GPUs"

						if (query != null)
						{
							gpuName = (string) query["Name"];
							gpuDriver = (string) query["DriverVersion"];
						}
					}

					using (ManagementObjectCollection queryObjects = Query("Win32_OperatingSystem"))
					{
						ManagementBaseObject query = queryObjects.Cast<ManagementBaseObject>().FirstOrDefault();
						if (query != null)
						{
							// e.g. the caption and architecture joined as "Caption; 64-bit".
							osName = $"{query["Caption"]}; {query["OSArchitecture"]}";
							osVersion = (string) query["Version"];
						}
					}

					// This class lives in the root\SecurityCenter2 namespace; only the first
					// product found is reported.
					using (ManagementObjectCollection queryObjects = Query("AntiVirusProduct", "root\\SecurityCenter2"))
					{
						ManagementBaseObject query = queryObjects.Cast<ManagementBaseObject>().FirstOrDefault();
						if (query != null)
						{
							virusScannerName = (string) query["displayName"];
						}
					}
				}
				catch (Exception e)
				{
					_logger.Error(e, "Tried to query WMI data.");
				}

				// Get VRAM capacity
				float gpuVramCapacity = -1f;
				try
				{
					// MUST use SharpDX.Direct3D11.Device to get adapter memory size. IDXGIAdapter is not reliable on hybrid GPU systems
					using (var d3dDevice = new SharpDX.Direct3D11.Device(SharpDX.Direct3D.DriverType.Hardware))
					using (var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device>())
					using (SharpDX.DXGI.Adapter dxgiAdapter = dxgiDevice.Adapter)
					{
						SharpDX.DXGI.AdapterDescription adapterDescription = dxgiAdapter.Description;
						// Bytes to MiB as with system memory; stays -1 if creating the device
						// fails.
						gpuVramCapacity = (long) adapterDescription.DedicatedVideoMemory / 1024.0f / 1024.0f;
					}
				}
				catch (Exception e)
				{
					_logger.Error(e, "Tried to get VRAM capacity.");
				}

				// Get SteamVR info
				string steamVrPath = string.Empty;
				string steamVrVersion = string.Empty;
				try
				{
					steamVrPath = OpenVR.RuntimePath();
					// The version is read from bin/version.txt under the runtime path, trimmed of
					// surrounding whitespace.
					steamVrVersion = File.ReadAllText(Path.Combine(steamVrPath, "bin", "version.txt")).Trim();
				}
				catch (Exception e)
				{
					_logger.Error(e, "Tried to get SteamVR info.");
				}

				// Get Oculus info
				string oculusPath = string.Empty;
				string oculusDriverVersion = string.Empty;
				try
				{
					// Registry.GetValue gives the empty-string default when the value is missing
					// and null when the key itself is missing.
					oculusPath = (string) Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Oculus VR, LLC\Oculus", "Base", string.Empty);
					oculusDriverVersion = (string) Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Oculus VR, LLC\Oculus", "DriverVersion", string.Empty);
				}
				catch (Exception e)
				{
					_logger.Error(e, "Tried to get Oculus info.");
				}

				// Get Revive info
				string revivePath = string.Empty;
				string reviveOverlayVersion = string.Empty;
				try
				{
					revivePath = (string) Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\LibOVRKit", "InstallPath", string.Empty);
					if (!string.IsNullOrWhiteSpace(revivePath))
					{
						string overlayPath = $"{revivePath}\\ReviveOverlay.exe";
						if (File.Exists(overlayPath))
						{
							reviveOverlayVersion = FileVersionInfo.GetVersionInfo(overlayPath).FileVersion;
						}
					}
				}
				catch (Exception e)
				{
					_logger.Error(e, "Tried to get Revive info.");
				}

				// Get Omni info
				bool isOmniInstalled = false;
				try
				{
					using (var client = new WebClient())
					{
						// Any reply that does not contain "no omni connected", in any case, counts
						// as installed. A WebException, such as nothing listening on the port, is
						// ignored without logging and leaves false.
						string omniVersion = await client.DownloadStringTaskAsync("http://localhost:8085/systemready").ConfigureAwait(false);
						if (!omniVersion.ToLowerInvariant().Contains("no omni connected"))
						{
							isOmniInstalled = true;
						}
					}
				}
				catch (WebException) { }
				catch (Exception e)
				{
					_logger.Error(e, "Tried to get Omni info.");
				}

				// Get play area size
				float playAreaSizeX = -1;
				float playAreaSizeZ = -1;
				try
				{
					// A null Chaperone makes the expression null, which is also not true, so both
					// sizes are reset to -1 just as when the call returns false.
					if (OpenVR.Chaperone?.GetPlayAreaSize(ref playAreaSizeX, ref playAreaSizeZ) != true)
					{
						playAreaSizeX = -1;
						playAreaSizeZ = -1;
					}
				}
				catch (Exception e)
				{
					_logger.Error(e, "Tried to get play area size.");
				}

				// Get connected device info
				string headsetName = string.Empty;
				string controllerName = string.Empty;
				try
				{
					var resultStringBuilder = new StringBuilder((int) OpenVR.k_unMaxPropertyStringSize);
					var error = ETrackedPropertyError.TrackedProp_Success;

					// Get headset name
					OpenVR.System?.GetStringTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd, ETrackedDeviceProperty.Prop_TrackingSystemName_String, resultStringBuilder, (uint) resultStringBuilder.Capacity, ref error);
					// If System is null, error stays Success and the builder is empty, so
					// headsetName becomes an empty string.
					if (error == ETrackedPropertyError.TrackedProp_Success)
					{
						headsetName = resultStringBuilder.ToString();
						resultStringBuilder.Clear();
					}

					// Get controller name by querying for one of the "hand" controllers
					uint deviceIndex = OpenVR.System?.GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole.LeftHand) ??
					                   uint.MaxValue;
					// uint.MaxValue marks "no controller", and is also the value used here when
					// System is null; the right hand is tried only after the left.
					if (deviceIndex == uint.MaxValue)
					{
						deviceIndex = OpenVR.System?.GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole.RightHand) ??
						              uint.MaxValue;
					}

					if (deviceIndex != uint.MaxValue)
					{
						// Reset so that a failed headset query does not decide the controller
						// result.
						error = ETrackedPropertyError.TrackedProp_Success;
						OpenVR.System?.GetStringTrackedDeviceProperty(deviceIndex, ETrackedDeviceProperty.Prop_TrackingSystemName_String, resultStringBuilder, (uint) resultStringBuilder.Capacity, ref error);
						if (error == ETrackedPropertyError.TrackedProp_Success)
						{
							controllerName = resultStringBuilder.ToString();
						}
					}
				}
				catch (Exception e)
				{
					_logger.Error(e, "Tried to get headset and controller info.");
				}

				return new HardwareInfo(systemMemory, cpuName, cpuCores, cpuSpeed, gpuName, gpuVramCapacity, gpuDriver, osName, osVersion, virusScannerName, steamVrPath, steamVrVersion,
					oculusPath, oculusDriverVersion, revivePath, reviveOverlayVersion, isOmniInstalled, playAreaSizeX, playAreaSizeZ, headsetName, controllerName);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Serialization exception");
				throw;
			}
		}
	}
}
