// Engine stand-in (UnityEngine): Matrix4x4 (column vectors, column-major storage), computed for real. A plain stand-in, not the engine.
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix4x4
    {
        // Declared column by column so that index i (row i % 4, column i / 4) is the i-th field.
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        /// <summary>Element i in column-major order (row i % 4, column i / 4).</summary>
        public float this[int i]
        {
            get => Cell(i);
            set => Cell(i) = value;
        }

        public float this[int row, int column]
        {
            get => Cell(row + column * 4);
            set => Cell(row + column * 4) = value;
        }

        [UnscopedRef]
        private ref float Cell(int i)
        {
            if ((uint)i > 15) throw new IndexOutOfRangeException("Invalid matrix index!");
            return ref Unsafe.Add(ref m00, i);
        }

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public Vector4 GetColumn(int c) => new Vector4(this[0, c], this[1, c], this[2, c], this[3, c]);
        public void SetColumn(int c, Vector4 v) { this[0, c] = v.x; this[1, c] = v.y; this[2, c] = v.z; this[3, c] = v.w; }

        /// <summary>Translation, then rotation, then scale applied to a point: pos + rot * (scale * p).</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = new Matrix4x4();
            m.SetColumn(0, q * Vector3.right * s.x);
            m.SetColumn(1, q * Vector3.up * s.y);
            m.SetColumn(2, q * Vector3.forward * s.z);
            m.SetColumn(3, new Vector4(pos.x, pos.y, pos.z, 1f));
            return m;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);

        public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(m03, m13, m23);
    }
}
