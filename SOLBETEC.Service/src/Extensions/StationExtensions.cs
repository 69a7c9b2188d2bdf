using System.Linq;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Systems;
using ValvaTec.Communication.Data.Models;
using Game = SOLBETEC.Service.Data.Game;

namespace SOLBETEC.Service.Extensions
{
	internal static class StationExtensions
	{
		/// <summary>
		/// The app started when nothing else runs: the launcher that the station's experience
		/// names, one of the included home apps or one of the station's titles. Null without a
		/// station, with the launcher disabled or without an experience launcher. Blocks on the
		/// experience lookup.
		/// </summary>
		public static Game GetHomeApp(this Station station)
		{
			if (station == null || !station.IsLauncherEnabled)
			{
				return null;
			}

			string launcherId = ServiceSystem.Communication.GetAsync<Experience>().GetAwaiter().GetResult()?.Launcher?.Id;
			if (string.IsNullOrEmpty(launcherId))
			{
				return null;
			}

			return Game.PotentialHomeApps.FirstOrDefault(game => game.Id == launcherId)
			       ?? station.Content?.Select(content => content.Content).FirstOrDefault(content => content?.Id == launcherId);
		}
	}
}
