/*
 * Sets process-wide Newtonsoft.Json defaults, so JsonConvert calls without explicit settings write
 * compact camelCase JSON (including explicitly named properties and dictionary keys), ISO UTC
 * dates, and enums through StringEnumFlagConverter.
 */
using Newtonsoft.Json;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Commands
{
	internal static class SetDefaultJsonSettings
	{
		#region Public methods

		/// <summary>
		/// The lambda builds a new settings object on each use, so one caller's changes never leak
		/// to another; Run must happen before any serialization meant to use these defaults.
		/// </summary>
		public static void Run()
		{
			// making all deserialization enums case-insensitive
			JsonConvert.DefaultSettings = () => new JsonSerializerSettings
			{
				Formatting = Formatting.None,
				DateTimeZoneHandling = DateTimeZoneHandling.Utc,
				DateFormatHandling = DateFormatHandling.IsoDateFormat,
				ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
				{
					NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy
					{
						ProcessDictionaryKeys = true,
						OverrideSpecifiedNames = true
					}
				},
				Converters = { new StringEnumFlagConverter(new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy(processDictionaryKeys: true, overrideSpecifiedNames: false)) }
			};
		}

		#endregion
	}
}
