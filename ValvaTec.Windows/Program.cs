using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using ValvaTec.SessionTracking;

namespace ValvaTec.Windows
{
	public static class Program
	{
		/// <summary>
		/// The configuration comes from appsettings.json beside the program, the environment and
		/// the command line, where the service passes --rpc:readerPipeHandle and
		/// --rpc:writerPipeHandle. The program runs until the service asks it to shut down.
		/// </summary>
		public static Task Main(string[] args) => CreateHostBuilder(ParentPipeHandles.Reach(args)).Build().RunAsync();

		public static IHostBuilder CreateHostBuilder(string[] args) =>
			Host.CreateDefaultBuilder(args)
				.UseContentRoot(AppContext.BaseDirectory)
				.ConfigureServices((context, services) => services.AddSessionTracking(context));
	}
}
