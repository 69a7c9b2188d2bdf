/*
 * Serializable data about advertisements: per-station settings that are pushed to subscribers, and
 * impression records sent back through TrackImpression. A TrackedImpression carries where and how
 * a placement was shown, the time window it was viewed in, the viewer's headset pose and field of
 * view, and the ad's format.
 */
using System;

namespace SOLBETEC.IPC.Advertisements
{
	public enum PlacementType
	{
		SOLBETEC,
		Admix,
	}

	public enum AdType
	{
		Placeholder,
		Image
	}

	[Serializable]
	public sealed class AdvertisementsInfo
	{
		public string OrganizationId;
		public string StationId;
		public bool IsAdmixEnabled;
	}

	[Serializable]
	public sealed class TrackedImpression
	{
		/// <summary>
		/// Identity and kind are readonly and fixed by the constructor, while pose, times, headset
		/// and format stay writable afterwards.
		/// </summary>
		public readonly string PlacementId;
		public readonly PlacementType PlacementType;
		public Vector3 PlacementPosition;
		public Vector3 PlacementRotation;
		public DateTime StartTime;
		public DateTime EndTime;
        public Headset Headset;
        public AdFormat AdFormat;
        
		/// <summary>
		/// The parameter order differs from the field order because placementType comes after the
		/// two vectors, so callers must pass arguments in this order.
		/// </summary>
		public TrackedImpression(string placementId, Vector3 placementPosition, Vector3 placementRotation, PlacementType placementType, DateTime startTime, DateTime endTime, Headset headset, AdFormat adFormat)
		{
			PlacementId = placementId;
			PlacementPosition = placementPosition;
			PlacementRotation = placementRotation;
			PlacementType = placementType;
			StartTime = startTime;
			EndTime = endTime;
            Headset = headset;
            AdFormat = adFormat;
		}
	}

	[Serializable]
	public sealed class Headset
	{
		/// <summary>
		/// Every member is readonly, so a headset snapshot cannot change after it is built.
		/// </summary>
		public readonly float FieldOfView;
		public readonly Vector3 Position;
		public readonly Vector3 Rotation;
		public Headset(float fieldOfView, Vector3 position, Vector3 rotation)
		{
			FieldOfView = fieldOfView;
			Position = position;
			Rotation = rotation;
		}
	}

	/// <summary>
	/// Unlike the other types here, this class is unsealed and exposes its value as a property
	/// rather than a field.
	/// </summary>
	[Serializable]
	public class AdFormat
	{
		public AdType Type { get; set; } 
	}

	public interface IAdvertisementsInfoProvider
	{
		void SubscribeToAdvertisementChanges(Func<AdvertisementsInfo, bool> subscription);
		void TrackImpression(TrackedImpression trackedImpression);
	}
}
