// Stand-in of XNA 4: Vector2, Vector3, Vector4, Quaternion, Point and MathHelper (real maths, XNA's conventions).
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    public static class MathHelper
    {
        public const float Pi = (float)Math.PI;
        public const float PiOver2 = (float)(Math.PI / 2.0);
        public const float PiOver4 = (float)(Math.PI / 4.0);
        public const float TwoPi = (float)(Math.PI * 2.0);

        /// <summary>
        /// When _min exceeds _max, any value above _max gives _max here (min 5, max 1, value 3
        /// gives 1). XNA's Clamp tests against max and then against min, so it gives 5.
        /// </summary>
        public static float Clamp(float _value, float _min, float _max) { return _value > _max ? _max : (_value < _min ? _min : _value); }
        public static float Lerp(float _a, float _b, float _amount) { return _a + (_b - _a) * _amount; }
        /// <summary>
        /// NaN is handled unlike XNA, whose Max calls Math.Max and gives NaN if either argument is
        /// NaN. Here Max(NaN, 1) gives 1, while Max(1, NaN) gives NaN.
        /// </summary>
        public static float Max(float _a, float _b) { return _a > _b ? _a : _b; }
        public static float ToRadians(float _degrees) { return (float)(_degrees * (Math.PI / 180.0)); }
        public static float ToDegrees(float _radians) { return (float)(_radians * (180.0 / Math.PI)); }

        public static float WrapAngle(float _angle)
        {
            _angle = (float)Math.IEEERemainder(_angle, Math.PI * 2.0);
            if (_angle <= -Pi) _angle += TwoPi;
            else if (_angle > Pi) _angle -= TwoPi;
            return _angle;
        }
    }

    [Serializable]
    public struct Point : IEquatable<Point>
    {
        public int X;
        public int Y;

        public Point(int _x, int _y) { X = _x; Y = _y; }

        public static Point Zero { get { return new Point(); } }

        public static bool operator ==(Point _a, Point _b) { return _a.X == _b.X && _a.Y == _b.Y; }
        public static bool operator !=(Point _a, Point _b) { return !(_a == _b); }
        public bool Equals(Point _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Point && this == (Point)_obj; }
        public override int GetHashCode() { return X ^ (Y << 16) ^ (Y >> 16); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1}}}", X, Y); }
    }

    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public Vector2(float _x, float _y) { X = _x; Y = _y; }

        public static Vector2 Zero { get { return new Vector2(); } }
        public static Vector2 One { get { return new Vector2(1f, 1f); } }
        public static Vector2 UnitY { get { return new Vector2(0f, 1f); } }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y); }

        public static float Distance(Vector2 _a, Vector2 _b) { return (_a - _b).Length(); }
        public static Vector2 Lerp(Vector2 _a, Vector2 _b, float _amount) { return new Vector2(MathHelper.Lerp(_a.X, _b.X, _amount), MathHelper.Lerp(_a.Y, _b.Y, _amount)); }
        public static Vector2 Clamp(Vector2 _v, Vector2 _min, Vector2 _max) { return new Vector2(MathHelper.Clamp(_v.X, _min.X, _max.X), MathHelper.Clamp(_v.Y, _min.Y, _max.Y)); }
        public static Vector2 Transform(Vector2 _v, Matrix _m) { return new Vector2(_v.X * _m.M11 + _v.Y * _m.M21 + _m.M41, _v.X * _m.M12 + _v.Y * _m.M22 + _m.M42); }

        public static Vector2 operator -(Vector2 _v) { return new Vector2(-_v.X, -_v.Y); }
        public static Vector2 operator +(Vector2 _a, Vector2 _b) { return new Vector2(_a.X + _b.X, _a.Y + _b.Y); }
        public static Vector2 operator -(Vector2 _a, Vector2 _b) { return new Vector2(_a.X - _b.X, _a.Y - _b.Y); }
        public static Vector2 operator *(Vector2 _a, Vector2 _b) { return new Vector2(_a.X * _b.X, _a.Y * _b.Y); }
        public static Vector2 operator *(Vector2 _a, float _f) { return new Vector2(_a.X * _f, _a.Y * _f); }
        public static Vector2 operator /(Vector2 _a, Vector2 _b) { return new Vector2(_a.X / _b.X, _a.Y / _b.Y); }
        public static Vector2 operator /(Vector2 _a, float _f) { return new Vector2(_a.X / _f, _a.Y / _f); }
        public static bool operator ==(Vector2 _a, Vector2 _b) { return _a.X == _b.X && _a.Y == _b.Y; }
        public static bool operator !=(Vector2 _a, Vector2 _b) { return !(_a == _b); }
        public bool Equals(Vector2 _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Vector2 && this == (Vector2)_obj; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 397); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1}}}", X, Y); }
    }

    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float _x, float _y, float _z) { X = _x; Y = _y; Z = _z; }
        public Vector3(float _value) { X = _value; Y = _value; Z = _value; }

        public static Vector3 Zero { get { return new Vector3(); } }
        public static Vector3 One { get { return new Vector3(1f); } }
        public static Vector3 UnitX { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 UnitY { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 UnitZ { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 Up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 Left { get { return new Vector3(-1f, 0f, 0f); } }
        public static Vector3 Forward { get { return new Vector3(0f, 0f, -1f); } }
        public static Vector3 Backward { get { return new Vector3(0f, 0f, 1f); } }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float LengthSquared() { return X * X + Y * Y + Z * Z; }
        public void Normalize() { float fInv = 1f / Length(); X *= fInv; Y *= fInv; Z *= fInv; }

        public static Vector3 Normalize(Vector3 _v) { _v.Normalize(); return _v; }
        public static float Distance(Vector3 _a, Vector3 _b) { return (_a - _b).Length(); }
        public static float Dot(Vector3 _a, Vector3 _b) { return _a.X * _b.X + _a.Y * _b.Y + _a.Z * _b.Z; }
        public static Vector3 Cross(Vector3 _a, Vector3 _b) { return new Vector3(_a.Y * _b.Z - _a.Z * _b.Y, _a.Z * _b.X - _a.X * _b.Z, _a.X * _b.Y - _a.Y * _b.X); }
        public static Vector3 Lerp(Vector3 _a, Vector3 _b, float _amount) { return _a + (_b - _a) * _amount; }
        public static Vector3 Min(Vector3 _a, Vector3 _b) { return new Vector3(Math.Min(_a.X, _b.X), Math.Min(_a.Y, _b.Y), Math.Min(_a.Z, _b.Z)); }
        public static Vector3 Max(Vector3 _a, Vector3 _b) { return new Vector3(Math.Max(_a.X, _b.X), Math.Max(_a.Y, _b.Y), Math.Max(_a.Z, _b.Z)); }

        public static Vector3 Transform(Vector3 _v, Matrix _m)
        {
            return new Vector3(
                _v.X * _m.M11 + _v.Y * _m.M21 + _v.Z * _m.M31 + _m.M41,
                _v.X * _m.M12 + _v.Y * _m.M22 + _v.Z * _m.M32 + _m.M42,
                _v.X * _m.M13 + _v.Y * _m.M23 + _v.Z * _m.M33 + _m.M43);
        }

        public static Vector3 TransformNormal(Vector3 _v, Matrix _m)
        {
            return new Vector3(
                _v.X * _m.M11 + _v.Y * _m.M21 + _v.Z * _m.M31,
                _v.X * _m.M12 + _v.Y * _m.M22 + _v.Z * _m.M32,
                _v.X * _m.M13 + _v.Y * _m.M23 + _v.Z * _m.M33);
        }

        public static Vector3 Transform(Vector3 _v, Quaternion _q)
        {
            // v' = v + 2w (q x v) + 2 q x (q x v)
            Vector3 qv = new Vector3(_q.X, _q.Y, _q.Z);
            Vector3 t = 2f * Cross(qv, _v);
            return _v + _q.W * t + Cross(qv, t);
        }

        public static Vector3 operator -(Vector3 _v) { return new Vector3(-_v.X, -_v.Y, -_v.Z); }
        public static Vector3 operator +(Vector3 _a, Vector3 _b) { return new Vector3(_a.X + _b.X, _a.Y + _b.Y, _a.Z + _b.Z); }
        public static Vector3 operator -(Vector3 _a, Vector3 _b) { return new Vector3(_a.X - _b.X, _a.Y - _b.Y, _a.Z - _b.Z); }
        public static Vector3 operator *(Vector3 _a, Vector3 _b) { return new Vector3(_a.X * _b.X, _a.Y * _b.Y, _a.Z * _b.Z); }
        public static Vector3 operator *(Vector3 _a, float _f) { return new Vector3(_a.X * _f, _a.Y * _f, _a.Z * _f); }
        public static Vector3 operator *(float _f, Vector3 _a) { return new Vector3(_a.X * _f, _a.Y * _f, _a.Z * _f); }
        public static Vector3 operator /(Vector3 _a, float _f) { return new Vector3(_a.X / _f, _a.Y / _f, _a.Z / _f); }
        public static bool operator ==(Vector3 _a, Vector3 _b) { return _a.X == _b.X && _a.Y == _b.Y && _a.Z == _b.Z; }
        public static bool operator !=(Vector3 _a, Vector3 _b) { return !(_a == _b); }
        public bool Equals(Vector3 _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Vector3 && this == (Vector3)_obj; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Z:{2}}}", X, Y, Z); }
    }

    [Serializable]
    public struct Vector4 : IEquatable<Vector4>
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float _x, float _y, float _z, float _w) { X = _x; Y = _y; Z = _z; W = _w; }
        public Vector4(Vector3 _v, float _w) { X = _v.X; Y = _v.Y; Z = _v.Z; W = _w; }

        public static Vector4 Transform(Vector4 _v, Matrix _m)
        {
            return new Vector4(
                _v.X * _m.M11 + _v.Y * _m.M21 + _v.Z * _m.M31 + _v.W * _m.M41,
                _v.X * _m.M12 + _v.Y * _m.M22 + _v.Z * _m.M32 + _v.W * _m.M42,
                _v.X * _m.M13 + _v.Y * _m.M23 + _v.Z * _m.M33 + _v.W * _m.M43,
                _v.X * _m.M14 + _v.Y * _m.M24 + _v.Z * _m.M34 + _v.W * _m.M44);
        }

        public static bool operator ==(Vector4 _a, Vector4 _b) { return _a.X == _b.X && _a.Y == _b.Y && _a.Z == _b.Z && _a.W == _b.W; }
        public static bool operator !=(Vector4 _a, Vector4 _b) { return !(_a == _b); }
        public bool Equals(Vector4 _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Vector4 && this == (Vector4)_obj; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919) ^ (W.GetHashCode() * 104729); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Z:{2} W:{3}}}", X, Y, Z, W); }
    }

    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Quaternion(float _x, float _y, float _z, float _w) { X = _x; Y = _y; Z = _z; W = _w; }

        public static Quaternion Identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public float Length() { return (float)Math.Sqrt(LengthSquared()); }
        public float LengthSquared() { return X * X + Y * Y + Z * Z + W * W; }
        public void Normalize() { float fInv = 1f / Length(); X *= fInv; Y *= fInv; Z *= fInv; W *= fInv; }

        public static Quaternion Normalize(Quaternion _q) { _q.Normalize(); return _q; }
        public static float Dot(Quaternion _a, Quaternion _b) { return _a.X * _b.X + _a.Y * _b.Y + _a.Z * _b.Z + _a.W * _b.W; }

        public static Quaternion Inverse(Quaternion _q)
        {
            float fInv = 1f / _q.LengthSquared();
            return new Quaternion(-_q.X * fInv, -_q.Y * fInv, -_q.Z * fInv, _q.W * fInv);
        }

        public static Quaternion CreateFromAxisAngle(Vector3 _axis, float _angle)
        {
            float fSin = (float)Math.Sin(_angle * 0.5f);
            return new Quaternion(_axis.X * fSin, _axis.Y * fSin, _axis.Z * fSin, (float)Math.Cos(_angle * 0.5f));
        }

        public static Quaternion CreateFromYawPitchRoll(float _yaw, float _pitch, float _roll)
        {
            float sr = (float)Math.Sin(_roll * 0.5f), cr = (float)Math.Cos(_roll * 0.5f);
            float sp = (float)Math.Sin(_pitch * 0.5f), cp = (float)Math.Cos(_pitch * 0.5f);
            float sy = (float)Math.Sin(_yaw * 0.5f), cy = (float)Math.Cos(_yaw * 0.5f);
            return new Quaternion(
                cy * sp * cr + sy * cp * sr,
                sy * cp * cr - cy * sp * sr,
                cy * cp * sr - sy * sp * cr,
                cy * cp * cr + sy * sp * sr);
        }

        public static Quaternion CreateFromRotationMatrix(Matrix _m)
        {
            Quaternion q;
            float fTrace = _m.M11 + _m.M22 + _m.M33;
            if (fTrace > 0f)
            {
                float s = (float)Math.Sqrt(fTrace + 1f);
                q.W = s * 0.5f;
                s = 0.5f / s;
                q.X = (_m.M23 - _m.M32) * s;
                q.Y = (_m.M31 - _m.M13) * s;
                q.Z = (_m.M12 - _m.M21) * s;
            }
            else if (_m.M11 >= _m.M22 && _m.M11 >= _m.M33)
            {
                float s = (float)Math.Sqrt(1f + _m.M11 - _m.M22 - _m.M33);
                float fInv = 0.5f / s;
                q.X = 0.5f * s;
                q.Y = (_m.M12 + _m.M21) * fInv;
                q.Z = (_m.M13 + _m.M31) * fInv;
                q.W = (_m.M23 - _m.M32) * fInv;
            }
            else if (_m.M22 > _m.M33)
            {
                float s = (float)Math.Sqrt(1f + _m.M22 - _m.M11 - _m.M33);
                float fInv = 0.5f / s;
                q.X = (_m.M21 + _m.M12) * fInv;
                q.Y = 0.5f * s;
                q.Z = (_m.M32 + _m.M23) * fInv;
                q.W = (_m.M31 - _m.M13) * fInv;
            }
            else
            {
                float s = (float)Math.Sqrt(1f + _m.M33 - _m.M11 - _m.M22);
                float fInv = 0.5f / s;
                q.X = (_m.M31 + _m.M13) * fInv;
                q.Y = (_m.M32 + _m.M23) * fInv;
                q.Z = 0.5f * s;
                q.W = (_m.M12 - _m.M21) * fInv;
            }
            return q;
        }

        public static Quaternion Slerp(Quaternion _a, Quaternion _b, float _amount)
        {
            float fCos = Dot(_a, _b);
            bool bFlip = false;
            if (fCos < 0f) { bFlip = true; fCos = -fCos; }
            float fA, fB;
            if (fCos > 0.999999f)
            {
                fA = 1f - _amount;
                fB = bFlip ? -_amount : _amount;
            }
            else
            {
                float fAngle = (float)Math.Acos(fCos);
                float fInvSin = (float)(1.0 / Math.Sin(fAngle));
                fA = (float)Math.Sin((1f - _amount) * fAngle) * fInvSin;
                fB = bFlip ? (float)-Math.Sin(_amount * fAngle) * fInvSin : (float)Math.Sin(_amount * fAngle) * fInvSin;
            }
            return new Quaternion(fA * _a.X + fB * _b.X, fA * _a.Y + fB * _b.Y, fA * _a.Z + fB * _b.Z, fA * _a.W + fB * _b.W);
        }

        public static Quaternion Multiply(Quaternion _a, Quaternion _b)
        {
            return new Quaternion(
                _a.X * _b.W + _b.X * _a.W + (_a.Y * _b.Z - _a.Z * _b.Y),
                _a.Y * _b.W + _b.Y * _a.W + (_a.Z * _b.X - _a.X * _b.Z),
                _a.Z * _b.W + _b.Z * _a.W + (_a.X * _b.Y - _a.Y * _b.X),
                _a.W * _b.W - (_a.X * _b.X + _a.Y * _b.Y + _a.Z * _b.Z));
        }
        // Rotation _a followed by rotation _b
        public static Quaternion Concatenate(Quaternion _a, Quaternion _b) { return Multiply(_b, _a); }

        public static Quaternion operator *(Quaternion _a, Quaternion _b) { return Multiply(_a, _b); }
        public static bool operator ==(Quaternion _a, Quaternion _b) { return _a.X == _b.X && _a.Y == _b.Y && _a.Z == _b.Z && _a.W == _b.W; }
        public static bool operator !=(Quaternion _a, Quaternion _b) { return !(_a == _b); }
        public bool Equals(Quaternion _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Quaternion && this == (Quaternion)_obj; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919) ^ (W.GetHashCode() * 104729); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Z:{2} W:{3}}}", X, Y, Z, W); }
    }
}
