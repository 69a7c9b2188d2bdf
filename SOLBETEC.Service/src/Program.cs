using System;
using System.Windows.Forms;
using SOLBETEC.Service.Commands;

namespace SOLBETEC.Service
{
	internal static class Program
	{
		/// <summary>
		/// Runs the start-up commands in order, holds the single-instance mutex for the whole run
		/// and shuts the browser down after the message loop ends.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			SetWorkingDirectory.Run();
			SetCulture.Run();
			SetUpLogging.Run();
			SetDefaultJsonSettings.Run();
			HandleSquirrel.SetUp();

			using (EnsureSingleServiceInstance.RunAsync().GetAwaiter().GetResult())
			{
				if (!HandleCef.SetUp())
				{
					return;
				}

				// Mono's Application.Run does not dispose the context, and so not the tray icon either.
				using (var context = new UI.ApplicationContext())
				{
					Application.Run(context);
				}

				HandleCef.TearDown();
			}
		}
	}
}
