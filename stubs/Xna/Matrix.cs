// Stand-in of XNA 4: Matrix (row vectors, translation in M41..M43, right-handed like XNA).
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Matrix : IEquatable<Matrix>
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public Matrix(float _m11, float _m12, float _m13, float _m14, float _m21, float _m22, float _m23, float _m24,
            float _m31, float _m32, float _m33, float _m34, float _m41, float _m42, float _m43, float _m44)
        {
            M11 = _m11; M12 = _m12; M13 = _m13; M14 = _m14;
            M21 = _m21; M22 = _m22; M23 = _m23; M24 = _m24;
            M31 = _m31; M32 = _m32; M33 = _m33; M34 = _m34;
            M41 = _m41; M42 = _m42; M43 = _m43; M44 = _m44;
        }

        public static Matrix Identity { get { return new Matrix(1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f); } }

        public Vector3 Translation { get { return new Vector3(M41, M42, M43); } }
        public Vector3 Right { get { return new Vector3(M11, M12, M13); } set { M11 = value.X; M12 = value.Y; M13 = value.Z; } }
        public Vector3 Up { get { return new Vector3(M21, M22, M23); } set { M21 = value.X; M22 = value.Y; M23 = value.Z; } }
        public Vector3 Backward { get { return new Vector3(M31, M32, M33); } set { M31 = value.X; M32 = value.Y; M33 = value.Z; } }

        public static Matrix CreateTranslation(float _x, float _y, float _z)
        {
            Matrix m = Identity;
            m.M41 = _x; m.M42 = _y; m.M43 = _z;
            return m;
        }
        public static Matrix CreateTranslation(Vector3 _v) { return CreateTranslation(_v.X, _v.Y, _v.Z); }

        public static Matrix CreateScale(float _x, float _y, float _z)
        {
            Matrix m = Identity;
            m.M11 = _x; m.M22 = _y; m.M33 = _z;
            return m;
        }
        public static Matrix CreateScale(float _scale) { return CreateScale(_scale, _scale, _scale); }
        public static Matrix CreateScale(Vector3 _v) { return CreateScale(_v.X, _v.Y, _v.Z); }

        public static Matrix CreateRotationX(float _radians)
        {
            Matrix m = Identity;
            float c = (float)Math.Cos(_radians), s = (float)Math.Sin(_radians);
            m.M22 = c; m.M23 = s; m.M32 = -s; m.M33 = c;
            return m;
        }

        public static Matrix CreateRotationY(float _radians)
        {
            Matrix m = Identity;
            float c = (float)Math.Cos(_radians), s = (float)Math.Sin(_radians);
            m.M11 = c; m.M13 = -s; m.M31 = s; m.M33 = c;
            return m;
        }

        public static Matrix CreateRotationZ(float _radians)
        {
            Matrix m = Identity;
            float c = (float)Math.Cos(_radians), s = (float)Math.Sin(_radians);
            m.M11 = c; m.M12 = s; m.M21 = -s; m.M22 = c;
            return m;
        }

        public static Matrix CreateFromQuaternion(Quaternion _q)
        {
            float xx = _q.X * _q.X, yy = _q.Y * _q.Y, zz = _q.Z * _q.Z;
            float xy = _q.X * _q.Y, zw = _q.Z * _q.W, zx = _q.Z * _q.X, yw = _q.Y * _q.W, yz = _q.Y * _q.Z, xw = _q.X * _q.W;
            Matrix m = Identity;
            m.M11 = 1f - 2f * (yy + zz); m.M12 = 2f * (xy + zw); m.M13 = 2f * (zx - yw);
            m.M21 = 2f * (xy - zw); m.M22 = 1f - 2f * (zz + xx); m.M23 = 2f * (yz + xw);
            m.M31 = 2f * (zx + yw); m.M32 = 2f * (yz - xw); m.M33 = 1f - 2f * (yy + xx);
            return m;
        }

        /// <summary>
        /// This stub checks no arguments, so a field of view outside 0 to π, or near and far planes
        /// that are not positive with near below far, yield infinite or meaningless values, whereas
        /// XNA throws ArgumentOutOfRangeException.
        /// </summary>
        public static Matrix CreatePerspectiveFieldOfView(float _fieldOfView, float _aspectRatio, float _nearPlane, float _farPlane)
        {
            float fYScale = 1f / (float)Math.Tan(_fieldOfView * 0.5f);
            Matrix m = new Matrix();
            m.M11 = fYScale / _aspectRatio;
            m.M22 = fYScale;
            m.M33 = _farPlane / (_nearPlane - _farPlane);
            m.M34 = -1f;
            m.M43 = _nearPlane * _farPlane / (_nearPlane - _farPlane);
            return m;
        }

        public static Matrix CreateOrthographic(float _width, float _height, float _zNearPlane, float _zFarPlane)
        {
            Matrix m = Identity;
            m.M11 = 2f / _width;
            m.M22 = 2f / _height;
            m.M33 = 1f / (_zNearPlane - _zFarPlane);
            m.M43 = _zNearPlane / (_zNearPlane - _zFarPlane);
            return m;
        }

        public static Matrix CreateOrthographicOffCenter(float _left, float _right, float _bottom, float _top, float _zNearPlane, float _zFarPlane)
        {
            Matrix m = Identity;
            m.M11 = 2f / (_right - _left);
            m.M22 = 2f / (_top - _bottom);
            m.M33 = 1f / (_zNearPlane - _zFarPlane);
            m.M41 = (_left + _right) / (_left - _right);
            m.M42 = (_top + _bottom) / (_bottom - _top);
            m.M43 = _zNearPlane / (_zNearPlane - _zFarPlane);
            return m;
        }

        public float Determinant()
        {
            float a = M33 * M44 - M34 * M43, b = M32 * M44 - M34 * M42, c = M32 * M43 - M33 * M42;
            float d = M31 * M44 - M34 * M41, e = M31 * M43 - M33 * M41, f = M31 * M42 - M32 * M41;
            return M11 * (M22 * a - M23 * b + M24 * c) - M12 * (M21 * a - M23 * d + M24 * e)
                + M13 * (M21 * b - M22 * d + M24 * f) - M14 * (M21 * c - M22 * e + M23 * f);
        }

        public static Matrix Invert(Matrix _m)
        {
            float[] a = { _m.M11, _m.M12, _m.M13, _m.M14, _m.M21, _m.M22, _m.M23, _m.M24, _m.M31, _m.M32, _m.M33, _m.M34, _m.M41, _m.M42, _m.M43, _m.M44 };
            float[] inv = new float[16];
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            float fDet = 1f / (a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12]);
            return new Matrix(inv[0] * fDet, inv[1] * fDet, inv[2] * fDet, inv[3] * fDet, inv[4] * fDet, inv[5] * fDet, inv[6] * fDet, inv[7] * fDet,
                inv[8] * fDet, inv[9] * fDet, inv[10] * fDet, inv[11] * fDet, inv[12] * fDet, inv[13] * fDet, inv[14] * fDet, inv[15] * fDet);
        }

        public bool Decompose(out Vector3 _scale, out Quaternion _rotation, out Vector3 _translation)
        {
            _translation = new Vector3(M41, M42, M43);
            float fSign = Determinant() < 0f ? -1f : 1f;
            _scale = new Vector3(fSign * Right.Length(), Up.Length(), Backward.Length());
            if (_scale.X == 0f || _scale.Y == 0f || _scale.Z == 0f)
            {
                _rotation = Quaternion.Identity;
                return false;
            }
            Matrix m = Identity;
            m.Right = Right / _scale.X; m.Up = Up / _scale.Y; m.Backward = Backward / _scale.Z;
            _rotation = Quaternion.CreateFromRotationMatrix(m);
            return true;
        }

        public static Matrix Multiply(Matrix _a, Matrix _b)
        {
            Matrix m;
            m.M11 = _a.M11 * _b.M11 + _a.M12 * _b.M21 + _a.M13 * _b.M31 + _a.M14 * _b.M41;
            m.M12 = _a.M11 * _b.M12 + _a.M12 * _b.M22 + _a.M13 * _b.M32 + _a.M14 * _b.M42;
            m.M13 = _a.M11 * _b.M13 + _a.M12 * _b.M23 + _a.M13 * _b.M33 + _a.M14 * _b.M43;
            m.M14 = _a.M11 * _b.M14 + _a.M12 * _b.M24 + _a.M13 * _b.M34 + _a.M14 * _b.M44;
            m.M21 = _a.M21 * _b.M11 + _a.M22 * _b.M21 + _a.M23 * _b.M31 + _a.M24 * _b.M41;
            m.M22 = _a.M21 * _b.M12 + _a.M22 * _b.M22 + _a.M23 * _b.M32 + _a.M24 * _b.M42;
            m.M23 = _a.M21 * _b.M13 + _a.M22 * _b.M23 + _a.M23 * _b.M33 + _a.M24 * _b.M43;
            m.M24 = _a.M21 * _b.M14 + _a.M22 * _b.M24 + _a.M23 * _b.M34 + _a.M24 * _b.M44;
            m.M31 = _a.M31 * _b.M11 + _a.M32 * _b.M21 + _a.M33 * _b.M31 + _a.M34 * _b.M41;
            m.M32 = _a.M31 * _b.M12 + _a.M32 * _b.M22 + _a.M33 * _b.M32 + _a.M34 * _b.M42;
            m.M33 = _a.M31 * _b.M13 + _a.M32 * _b.M23 + _a.M33 * _b.M33 + _a.M34 * _b.M43;
            m.M34 = _a.M31 * _b.M14 + _a.M32 * _b.M24 + _a.M33 * _b.M34 + _a.M34 * _b.M44;
            m.M41 = _a.M41 * _b.M11 + _a.M42 * _b.M21 + _a.M43 * _b.M31 + _a.M44 * _b.M41;
            m.M42 = _a.M41 * _b.M12 + _a.M42 * _b.M22 + _a.M43 * _b.M32 + _a.M44 * _b.M42;
            m.M43 = _a.M41 * _b.M13 + _a.M42 * _b.M23 + _a.M43 * _b.M33 + _a.M44 * _b.M43;
            m.M44 = _a.M41 * _b.M14 + _a.M42 * _b.M24 + _a.M43 * _b.M34 + _a.M44 * _b.M44;
            return m;
        }

        public static Matrix operator *(Matrix _a, Matrix _b) { return Multiply(_a, _b); }

        public static bool operator ==(Matrix _a, Matrix _b)
        {
            return _a.M11 == _b.M11 && _a.M12 == _b.M12 && _a.M13 == _b.M13 && _a.M14 == _b.M14
                && _a.M21 == _b.M21 && _a.M22 == _b.M22 && _a.M23 == _b.M23 && _a.M24 == _b.M24
                && _a.M31 == _b.M31 && _a.M32 == _b.M32 && _a.M33 == _b.M33 && _a.M34 == _b.M34
                && _a.M41 == _b.M41 && _a.M42 == _b.M42 && _a.M43 == _b.M43 && _a.M44 == _b.M44;
        }
        public static bool operator !=(Matrix _a, Matrix _b) { return !(_a == _b); }
        public bool Equals(Matrix _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Matrix && this == (Matrix)_obj; }
        public override int GetHashCode() { return M11.GetHashCode() ^ M22.GetHashCode() ^ M33.GetHashCode() ^ M41.GetHashCode() ^ M42.GetHashCode() ^ M43.GetHashCode(); }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "{{ {{M11:{0} M12:{1} M13:{2} M14:{3}}} {{M21:{4} M22:{5} M23:{6} M24:{7}}} {{M31:{8} M32:{9} M33:{10} M34:{11}}} {{M41:{12} M42:{13} M43:{14} M44:{15}}} }}",
                M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
        }
    }
}
