using System;

namespace ValvaTec.Communication.DesktopLegacy.Rpc.Models
{
	// The members the record generator made for RpcContent, written by hand.
	public sealed partial class RpcContent : IEquatable<RpcContent>
	{
		public RpcContent(string id, string title, LaunchMethod? launchMethod, string filePath, string arguments, Uri uri)
		{
			Id = id;
			Title = title;
			LaunchMethod = launchMethod;
			FilePath = filePath;
			Arguments = arguments;
			Uri = uri;
		}

		/// <summary>
		/// Value equality over all six members. Strings compare ordinally and Uri by its ==
		/// operator. Keep this list in step with GetHashCode.
		/// </summary>
		public bool Equals(RpcContent other) =>
			other is not null
			&& Id == other.Id
			&& Title == other.Title
			&& LaunchMethod == other.LaunchMethod
			&& FilePath == other.FilePath
			&& Arguments == other.Arguments
			&& Uri == other.Uri;

		public override bool Equals(object obj) => Equals(obj as RpcContent);

		public override int GetHashCode() => HashCode.Combine(Id, Title, LaunchMethod, FilePath, Arguments, Uri);
	}
}
