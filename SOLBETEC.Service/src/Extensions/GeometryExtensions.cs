using System.Drawing;
using System.Numerics;
using SOLBETEC.FixedOpenVRInterop.Native;

namespace SOLBETEC.Service.Extensions
{
	/// <summary>
	/// Conversions between System.Drawing, System.Numerics, the IPC contracts and OpenVR. OpenVR's
	/// 3x4 matrices are row-major for column vectors; Matrix4x4 is for row vectors, so the
	/// conversions transpose.
	/// </summary>
	internal static class GeometryExtensions
	{
		public static IPC.Rectangle ToIpc(this RectangleF rectangle) => new IPC.Rectangle
		{
			X = rectangle.X,
			Y = rectangle.Y,
			Width = rectangle.Width,
			Height = rectangle.Height
		};

		public static Vector3 ToNumerics(this IPC.Vector3 vector) => new Vector3(vector.X, vector.Y, vector.Z);

		public static Matrix4x4 ToMatrix4x4(this HmdMatrix34_t matrix) => new Matrix4x4(
			matrix.m0, matrix.m4, matrix.m8, 0,
			matrix.m1, matrix.m5, matrix.m9, 0,
			matrix.m2, matrix.m6, matrix.m10, 0,
			matrix.m3, matrix.m7, matrix.m11, 1);

		public static HmdMatrix34_t ToHmdMatrix34(this Matrix4x4 matrix) => new HmdMatrix34_t
		{
			m0 = matrix.M11, m1 = matrix.M21, m2 = matrix.M31, m3 = matrix.M41,
			m4 = matrix.M12, m5 = matrix.M22, m6 = matrix.M32, m7 = matrix.M42,
			m8 = matrix.M13, m9 = matrix.M23, m10 = matrix.M33, m11 = matrix.M43
		};

		public static HmdVector3_t ToHmdVector3(this Vector3 vector) => new HmdVector3_t { v0 = vector.X, v1 = vector.Y, v2 = vector.Z };

		public static Vector3 ToVector3(this HmdVector3_t vector) => new Vector3(vector.v0, vector.v1, vector.v2);
	}
}
