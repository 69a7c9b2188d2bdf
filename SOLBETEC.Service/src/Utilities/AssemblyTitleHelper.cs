using System.Reflection;

namespace SOLBETEC.Service.Utilities
{
	internal static class AssemblyTitleHelper
	{
		/// <summary>
		/// The title attribute of the service's assembly.
		/// </summary>
		public static string AssemblyTitle => typeof(AssemblyTitleHelper).Assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
	}
}
