using System;

namespace ValvaTec.SteamInsight
{
	public sealed class SteamInsightOptions
	{
		public SteamInsightOptions(TimeSpan appInfoThrottleInterval)
		{
			AppInfoThrottleInterval = appInfoThrottleInterval;
		}

		/// <summary>
		/// How long the Steam files must stay unchanged before they are read again.
		/// </summary>
		public TimeSpan AppInfoThrottleInterval { get; }

		public sealed class Builder
		{
			public TimeSpan AppInfoThrottleInterval { get; set; }

			public SteamInsightOptions ToImmutable() => new SteamInsightOptions(AppInfoThrottleInterval);
		}
	}
}
