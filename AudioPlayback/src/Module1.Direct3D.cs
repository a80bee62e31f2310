/*
 * The drawing code's matrix and vector maths (Matrix44, Vector2/3/4) with the D3DX conventions:
 * 16 floats, row-major, row vectors (v' = v * M), translation in the last row, left-handed
 * coordinates. System.Numerics keeps its matrices the same way, so a NativeMatrix is read and
 * written as a Matrix4x4 in place. Also the release of the capability block DrawingCaps keeps.
 */
using System;
using System.Numerics;

unsafe partial class Module1 {
	/// <summary>
	/// out = scaling about scaling_center (the scaling axes turned by scaling_rotation), then
	/// rotation by rotation radians about rotation_center, then translation. A null centre is the
	/// origin, a null scaling is 1 and a null translation is 0.
	/// </summary>
	internal static NativeMatrix* MatrixTransformation2D(NativeMatrix* out_mtx, NativeVector2* scaling_center,
		float scaling_rotation, NativeVector2* scaling, NativeVector2* rotation_center, float rotation,
		NativeVector2* translation)
	{
		Vector2 sc = scaling_center != null ? *(Vector2*)scaling_center : Vector2.Zero;
		Vector2 s = scaling != null ? *(Vector2*)scaling : Vector2.One;
		Vector2 rc = rotation_center != null ? *(Vector2*)rotation_center : Vector2.Zero;
		Vector2 t = translation != null ? *(Vector2*)translation : Vector2.Zero;

		Matrix4x4 scaling_axes = Matrix4x4.CreateRotationZ(scaling_rotation);
		Matrix4x4 inverse_axes;
		Matrix4x4.Invert(scaling_axes, out inverse_axes);
		Matrix4x4 m = Matrix4x4.CreateTranslation(-sc.X, -sc.Y, 0f)
			* inverse_axes
			* Matrix4x4.CreateScale(s.X, s.Y, 1f)
			* scaling_axes
			* Matrix4x4.CreateTranslation(sc.X, sc.Y, 0f)
			* Matrix4x4.CreateTranslation(-rc.X, -rc.Y, 0f)
			* Matrix4x4.CreateRotationZ(rotation)
			* Matrix4x4.CreateTranslation(rc.X, rc.Y, 0f)
			* Matrix4x4.CreateTranslation(t.X, t.Y, 0f);
		*(Matrix4x4*)out_mtx = m;
		return out_mtx;
	}

	/// <summary>Left-handed perspective: fovy in radians, depth mapped to 0 at zn and 1 at zf.</summary>
	internal static NativeMatrix* MatrixPerspectiveFov(NativeMatrix* out_mtx, float fovy, float aspect, float zn, float zf)
	{
		float y_scale = (float)(1.0 / Math.Tan(fovy / 2.0));
		float x_scale = y_scale / aspect;
		Matrix4x4 m = default(Matrix4x4);
		m.M11 = x_scale;
		m.M22 = y_scale;
		m.M33 = zf / (zf - zn);
		m.M34 = 1f;
		m.M43 = -zn * zf / (zf - zn);
		*(Matrix4x4*)out_mtx = m;
		return out_mtx;
	}

	/// <summary>
	/// Left-handed orthographic projection of the box l..r, b..t, zn..zf onto x, y in -1..1 (l to
	/// -1, t to 1) and depth 0..1.
	/// </summary>
	internal static NativeMatrix* MatrixOrthoOffCenter(NativeMatrix* out_mtx, float l, float r, float b, float t, float zn, float zf)
	{
		Matrix4x4 m = Matrix4x4.Identity;
		m.M11 = 2f / (r - l);
		m.M22 = 2f / (t - b);
		m.M33 = 1f / (zf - zn);
		m.M41 = (l + r) / (l - r);
		m.M42 = (t + b) / (b - t);
		m.M43 = zn / (zn - zf);
		*(Matrix4x4*)out_mtx = m;
		return out_mtx;
	}

	/// <summary>Left-handed view from eye towards at, with up giving the vertical.</summary>
	internal static NativeMatrix* MatrixLookAt(NativeMatrix* out_mtx, NativeVector3* eye, NativeVector3* at, NativeVector3* up)
	{
		Vector3 e = *(Vector3*)eye;
		Vector3 z_axis = Vector3.Normalize(*(Vector3*)at - e);
		Vector3 x_axis = Vector3.Normalize(Vector3.Cross(*(Vector3*)up, z_axis));
		Vector3 y_axis = Vector3.Cross(z_axis, x_axis);
		Matrix4x4 m = new Matrix4x4(
			x_axis.X, y_axis.X, z_axis.X, 0f,
			x_axis.Y, y_axis.Y, z_axis.Y, 0f,
			x_axis.Z, y_axis.Z, z_axis.Z, 0f,
			-Vector3.Dot(x_axis, e), -Vector3.Dot(y_axis, e), -Vector3.Dot(z_axis, e), 1f);
		*(Matrix4x4*)out_mtx = m;
		return out_mtx;
	}

	/// <summary>
	/// Inverts m into out_mtx and stores the determinant in determinant when it is not null. A
	/// matrix that has no inverse gives null and leaves out_mtx as it was.
	/// </summary>
	internal static NativeMatrix* MatrixInverse(NativeMatrix* out_mtx, float* determinant, NativeMatrix* m)
	{
		Matrix4x4 source = *(Matrix4x4*)m;
		if (determinant != null)
		{
			*determinant = source.GetDeterminant();
		}
		Matrix4x4 inverse;
		if (!Matrix4x4.Invert(source, out inverse))
		{
			return null;
		}
		*(Matrix4x4*)out_mtx = inverse;
		return out_mtx;
	}

	/// <summary>out_mtx and m may be the same matrix.</summary>
	internal static NativeMatrix* MatrixTranspose(NativeMatrix* out_mtx, NativeMatrix* m)
	{
		*(Matrix4x4*)out_mtx = Matrix4x4.Transpose(*(Matrix4x4*)m);
		return out_mtx;
	}

	/// <summary>out_mtx = a * b (a applied first); out_mtx may be a or b.</summary>
	internal static NativeMatrix* MatrixMultiply(NativeMatrix* out_mtx, NativeMatrix* a, NativeMatrix* b)
	{
		*(Matrix4x4*)out_mtx = *(Matrix4x4*)a * *(Matrix4x4*)b;
		return out_mtx;
	}

	// Each normalizes v into out_vec (which may be v); the zero vector stays zero.
	internal static NativeVector2* Vec2Normalize(NativeVector2* out_vec, NativeVector2* v)
	{
		Vector2 value = *(Vector2*)v;
		float length = value.Length();
		*(Vector2*)out_vec = length == 0f ? Vector2.Zero : value / length;
		return out_vec;
	}

	internal static NativeVector3* Vec3Normalize(NativeVector3* out_vec, NativeVector3* v)
	{
		Vector3 value = *(Vector3*)v;
		float length = value.Length();
		*(Vector3*)out_vec = length == 0f ? Vector3.Zero : value / length;
		return out_vec;
	}

	internal static NativeVector4* Vec4Normalize(NativeVector4* out_vec, NativeVector4* v)
	{
		Vector4 value = *(Vector4*)v;
		float length = value.Length();
		*(Vector4*)out_vec = length == 0f ? Vector4.Zero : value / length;
		return out_vec;
	}

	/// <summary>Frees the capability block DrawingCaps.initialize allocated.</summary>
	internal static void wrapDelete9(DeviceCaps* caps)
	{
		MemFree(caps);
	}
}
