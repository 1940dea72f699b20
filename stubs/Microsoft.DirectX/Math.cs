// Stand-in for Managed DirectX (Microsoft.DirectX): vectors and matrices with real arithmetic,
// row vectors as Direct3D uses them.
using System;

namespace Microsoft.DirectX
{
	public struct Vector3
	{
		public float X, Y, Z;

		public Vector3(float x, float y, float z)
		{
			X = x; Y = y; Z = z;
		}

		public void Add(Vector3 v)
		{
			X += v.X; Y += v.Y; Z += v.Z;
		}

		public void Multiply(float s)
		{
			X *= s; Y *= s; Z *= s;
		}

		public float Length()
		{
			return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
		}

		public void Normalize()
		{
			float l = Length();
			if(l > 0) Multiply(1 / l);
		}

		public static Vector3 Lerp(Vector3 a, Vector3 b, float s)
		{
			return new Vector3(a.X + (b.X - a.X) * s, a.Y + (b.Y - a.Y) * s, a.Z + (b.Z - a.Z) * s);
		}

		static Vector3 Cross(Vector3 a, Vector3 b)
		{
			return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
		}

		static float Dot(Vector3 a, Vector3 b)
		{
			return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
		}

		internal static Matrix LookAt(Vector3 eye, Vector3 at, Vector3 up)
		{
			Vector3 z = new Vector3(at.X - eye.X, at.Y - eye.Y, at.Z - eye.Z);
			z.Normalize();
			Vector3 x = Cross(up, z);
			x.Normalize();
			Vector3 y = Cross(z, x);
			Matrix m = Matrix.Identity;
			m.M11 = x.X; m.M21 = x.Y; m.M31 = x.Z;
			m.M12 = y.X; m.M22 = y.Y; m.M32 = y.Z;
			m.M13 = z.X; m.M23 = z.Y; m.M33 = z.Z;
			m.M41 = -Dot(x, eye); m.M42 = -Dot(y, eye); m.M43 = -Dot(z, eye);
			return m;
		}
	}

	public struct Matrix
	{
		public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

		public static Matrix Identity
		{
			get
			{
				Matrix m = new Matrix();
				m.M11 = m.M22 = m.M33 = m.M44 = 1;
				return m;
			}
		}

		float this[int row, int col]
		{
			get
			{
				switch(row * 4 + col)
				{
					case 0: return M11; case 1: return M12; case 2: return M13; case 3: return M14;
					case 4: return M21; case 5: return M22; case 6: return M23; case 7: return M24;
					case 8: return M31; case 9: return M32; case 10: return M33; case 11: return M34;
					case 12: return M41; case 13: return M42; case 14: return M43; default: return M44;
				}
			}
			set
			{
				switch(row * 4 + col)
				{
					case 0: M11 = value; break; case 1: M12 = value; break; case 2: M13 = value; break; case 3: M14 = value; break;
					case 4: M21 = value; break; case 5: M22 = value; break; case 6: M23 = value; break; case 7: M24 = value; break;
					case 8: M31 = value; break; case 9: M32 = value; break; case 10: M33 = value; break; case 11: M34 = value; break;
					case 12: M41 = value; break; case 13: M42 = value; break; case 14: M43 = value; break; default: M44 = value; break;
				}
			}
		}

		public static Matrix Multiply(Matrix a, Matrix b)
		{
			Matrix m = new Matrix();
			for(int r = 0; r < 4; r++)
				for(int c = 0; c < 4; c++)
				{
					float s = 0;
					for(int k = 0; k < 4; k++)
						s += a[r, k] * b[k, c];
					m[r, c] = s;
				}
			return m;
		}

		public static Matrix operator *(Matrix a, Matrix b)
		{
			return Multiply(a, b);
		}

		public void Multiply(Matrix b)
		{
			this = Multiply(this, b);
		}

		public static Matrix Translation(float x, float y, float z)
		{
			Matrix m = Identity;
			m.M41 = x; m.M42 = y; m.M43 = z;
			return m;
		}

		public static Matrix Translation(Vector3 v)
		{
			return Translation(v.X, v.Y, v.Z);
		}

		public static Matrix Scaling(float x, float y, float z)
		{
			Matrix m = Identity;
			m.M11 = x; m.M22 = y; m.M33 = z;
			return m;
		}

		public static Matrix RotationY(float angle)
		{
			Matrix m = Identity;
			float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
			m.M11 = c; m.M13 = -s;
			m.M31 = s; m.M33 = c;
			return m;
		}

		public static Matrix LookAtLH(Vector3 eye, Vector3 at, Vector3 up)
		{
			return Vector3.LookAt(eye, at, up);
		}

		public static Matrix PerspectiveFovLH(float fovY, float aspect, float near, float far)
		{
			float h = 1 / (float)Math.Tan(fovY / 2);
			Matrix m = new Matrix();
			m.M11 = h / aspect;
			m.M22 = h;
			m.M33 = far / (far - near);
			m.M34 = 1;
			m.M43 = -near * far / (far - near);
			return m;
		}

		public static Matrix OrthoLH(float width, float height, float near, float far)
		{
			Matrix m = Identity;
			m.M11 = 2 / width;
			m.M22 = 2 / height;
			m.M33 = 1 / (far - near);
			m.M43 = -near / (far - near);
			return m;
		}
	}
}
