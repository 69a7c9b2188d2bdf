using System;

namespace SOLBETEC.IPC
{
	[Serializable]
	public struct TextureInfo : IEquatable<TextureInfo>
	{
		public IntPtr SharedResourceViewHandle;
		public bool IsLinear;
		public int Width;
		public int Height;

		public bool Equals(TextureInfo other)
		{
			return SharedResourceViewHandle == other.SharedResourceViewHandle && IsLinear == other.IsLinear
				&& Width == other.Width && Height == other.Height;
		}

		public override bool Equals(object obj)
		{
			return obj is TextureInfo other && Equals(other);
		}

		public override int GetHashCode()
		{
			return (SharedResourceViewHandle.GetHashCode() * 397) ^ (Width * 31 + Height) ^ IsLinear.GetHashCode();
		}

		public static bool operator ==(TextureInfo left, TextureInfo right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(TextureInfo left, TextureInfo right)
		{
			return !left.Equals(right);
		}
	}

	[Serializable]
	public struct Transform
	{
		public Vector3 Position;
		public Vector3 Rotation;
		public Vector3 Scale;
	}

	[Serializable]
	public struct Vector2
	{
		public float X;
		public float Y;
	}

	[Serializable]
	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;
	}

	[Serializable]
	public struct Rectangle
	{
		public float X;
		public float Y;
		public float Width;
		public float Height;
	}
}
