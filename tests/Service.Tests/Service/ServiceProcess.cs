using System;
using System.Diagnostics;

namespace Service.Tests.Service
{
	internal static class ServiceProcess
	{
		/// <summary>
		/// Kills the service and then what it started: its companion program outlives a killed
		/// service (the next start ends it) and would hold the test run's output open.
		/// </summary>
		public static void Kill(Process service)
		{
			using var children = Process.Start(new ProcessStartInfo("pgrep", $"-P {service.Id}") { UseShellExecute = false, RedirectStandardOutput = true })!;
			var ids = children.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			service.Kill();
			service.WaitForExit();
			foreach (var id in ids)
			{
				try
				{
					using var child = Process.GetProcessById(int.Parse(id));
					child.Kill();
				}
				catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException)
				{
				}
			}
		}
	}
}
