/*
 * The particle's own transform maths, called by C_Particle.Transform. Matrices follow the D3DX
 * conventions: 16 floats, row-major, row vectors (v' = v * M), translation in the last row.
 */
using System.Runtime.InteropServices;
using Matrix4x4 = System.Numerics.Matrix4x4;

unsafe partial class Module1 {
	/// <summary>
	/// Builds a particle's world matrix into out_mtx:
	/// parent * scale * rotation * translation * constrain.
	/// parent (the sprite's own offset, which centres the quad) and constrain (the matrix the
	/// particle is attached to) may be null, meaning identity. The scale is scale * scl_ofst;
	/// vertical_flip mirrors across the vertical axis (negative x) and horizontal_flip across the
	/// horizontal axis (negative y), about the sprite's centre. The rotation is rot's yaw (y),
	/// pitch (x) and roll (z) in radians; the translation is pos + translation.
	/// </summary>
	internal static void C_Particle__Transform(NativeMatrix* out_mtx, NativeVector3* translation, NativeVector3* pos,
		NativeVector3* scale, float scl_ofst, NativeVector3* rot, NativeMatrix* constrain_mtx,
		[MarshalAs(UnmanagedType.U1)] bool vertical_flip, [MarshalAs(UnmanagedType.U1)] bool horizontal_flip,
		NativeMatrix* parent_mtx)
	{
		float* t = (float*)translation;
		float* p = (float*)pos;
		float* s = (float*)scale;
		float* r = (float*)rot;

		float sx = s[0] * scl_ofst;
		float sy = s[1] * scl_ofst;
		float sz = s[2] * scl_ofst;
		if (vertical_flip)
		{
			sx = -sx;
		}
		if (horizontal_flip)
		{
			sy = -sy;
		}

		Matrix4x4 m = Matrix4x4.CreateScale(sx, sy, sz)
			* Matrix4x4.CreateFromYawPitchRoll(r[1], r[0], r[2])
			* Matrix4x4.CreateTranslation(p[0] + t[0], p[1] + t[1], p[2] + t[2]);
		if (parent_mtx != null)
		{
			m = *(Matrix4x4*)parent_mtx * m;
		}
		if (constrain_mtx != null)
		{
			m = m * *(Matrix4x4*)constrain_mtx;
		}
		*(Matrix4x4*)out_mtx = m;
	}
}
