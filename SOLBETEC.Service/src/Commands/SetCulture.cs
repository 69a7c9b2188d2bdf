using System.Globalization;
using System.Threading;

namespace SOLBETEC.Service.Commands
{
	internal static class SetCulture
	{
		#region Public methods

		public static void Run()
		{
			// force CultureInfo onto invariant since we don't do any amazing multicultural things. This prevents weird number format interpretation on different machines. C# might default to CA-CH (French - Swiss) for instance which causes . to change to , when converting float to string.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
		}

		#endregion
	}
}
