using Newtonsoft.Json;

namespace SOLBETEC.Service.Data
{
	/// <summary>
	/// The booking the station UI reports; an empty Id means no booking.
	/// </summary>
	internal sealed class BookingInfo
	{
		[JsonProperty("id")]
		public string Id;
	}
}
