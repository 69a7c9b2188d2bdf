/*
 * Billboard record whose Id and ImageUrl default to empty, with Type and Orientation null.
 */
using System;

namespace SOLBETEC.IPC
{
	[Serializable]
	public sealed class BillboardInfo
	{
		public string Id = String.Empty;
		public string ImageUrl = String.Empty;
		
		public BannerType? Type = null;
		public BillboardOrientation? Orientation = null;
	}
}
