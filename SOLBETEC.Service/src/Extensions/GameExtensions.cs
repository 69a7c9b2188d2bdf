using System.Linq;
using SOLBETEC.Service.Data;

namespace SOLBETEC.Service.Extensions
{
	internal static class GameExtensions
	{
		/// <summary>
		/// Whether the game is one of the included launchers; false for null.
		/// </summary>
		public static bool IsLauncher(this Game game) =>
			game != null && new[] { Game.LauncherRooftop, Game.LauncherWasteland, Game.LauncherSkyline }.Contains(game);
	}
}
