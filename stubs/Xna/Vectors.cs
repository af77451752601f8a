// Stand-in of XNA 4: Vector2, Vector3, Vector4, Quaternion, Point and MathHelper (real maths, XNA's conventions).
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    public static class MathHelper
    {
        public const float E = (float)Math.E;
        public const float Log10E = 0.4342945f;
        public const float Log2E = 1.442695f;
        public const float Pi = (float)Math.PI;
        public const float PiOver2 = (float)(Math.PI / 2.0);
        public const float PiOver4 = (float)(Math.PI / 4.0);
        public const float TwoPi = (float)(Math.PI * 2.0);

        public static float Clamp(float _value, float _min, float _max) { return _value > _max ? _max : (_value < _min ? _min : _value); }
        public static float Lerp(float _a, float _b, float _amount) { return _a + (_b - _a) * _amount; }
        public static float Min(float _a, float _b) { return _a < _b ? _a : _b; }
        public static float Max(float _a, float _b) { return _a > _b ? _a : _b; }
        public static float Distance(float _a, float _b) { return Math.Abs(_a - _b); }
        public static float ToRadians(float _degrees) { return (float)(_degrees * (Math.PI / 180.0)); }
        public static float ToDegrees(float _radians) { return (float)(_radians * (180.0 / Math.PI)); }
        public static float SmoothStep(float _a, float _b, float _amount)
        {
            float t = Clamp(_amount, 0f, 1f);
            return Lerp(_a, _b, t * t * (3f - 2f * t));
        }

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
        public Vector2(float _value) { X = _value; Y = _value; }

        public static Vector2 Zero { get { return new Vector2(); } }
        public static Vector2 One { get { return new Vector2(1f, 1f); } }
        public static Vector2 UnitX { get { return new Vector2(1f, 0f); } }
        public static Vector2 UnitY { get { return new Vector2(0f, 1f); } }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y); }
        public float LengthSquared() { return X * X + Y * Y; }
        public void Normalize() { float fInv = 1f / Length(); X *= fInv; Y *= fInv; }

        public static Vector2 Normalize(Vector2 _v) { _v.Normalize(); return _v; }
        public static float Distance(Vector2 _a, Vector2 _b) { return (_a - _b).Length(); }
        public static float DistanceSquared(Vector2 _a, Vector2 _b) { return (_a - _b).LengthSquared(); }
        public static float Dot(Vector2 _a, Vector2 _b) { return _a.X * _b.X + _a.Y * _b.Y; }
        public static Vector2 Lerp(Vector2 _a, Vector2 _b, float _amount) { return new Vector2(MathHelper.Lerp(_a.X, _b.X, _amount), MathHelper.Lerp(_a.Y, _b.Y, _amount)); }
        public static Vector2 Min(Vector2 _a, Vector2 _b) { return new Vector2(Math.Min(_a.X, _b.X), Math.Min(_a.Y, _b.Y)); }
        public static Vector2 Max(Vector2 _a, Vector2 _b) { return new Vector2(Math.Max(_a.X, _b.X), Math.Max(_a.Y, _b.Y)); }
        public static Vector2 Clamp(Vector2 _v, Vector2 _min, Vector2 _max) { return new Vector2(MathHelper.Clamp(_v.X, _min.X, _max.X), MathHelper.Clamp(_v.Y, _min.Y, _max.Y)); }
        public static Vector2 Negate(Vector2 _v) { return -_v; }
        public static Vector2 Add(Vector2 _a, Vector2 _b) { return _a + _b; }
        public static Vector2 Subtract(Vector2 _a, Vector2 _b) { return _a - _b; }
        public static Vector2 Multiply(Vector2 _a, float _f) { return _a * _f; }
        public static Vector2 Transform(Vector2 _v, Matrix _m) { return new Vector2(_v.X * _m.M11 + _v.Y * _m.M21 + _m.M41, _v.X * _m.M12 + _v.Y * _m.M22 + _m.M42); }
        public static Vector2 TransformNormal(Vector2 _v, Matrix _m) { return new Vector2(_v.X * _m.M11 + _v.Y * _m.M21, _v.X * _m.M12 + _v.Y * _m.M22); }
        public static Vector2 Transform(Vector2 _v, Quaternion _q) { Vector3 v = Vector3.Transform(new Vector3(_v.X, _v.Y, 0f), _q); return new Vector2(v.X, v.Y); }

        public static Vector2 operator -(Vector2 _v) { return new Vector2(-_v.X, -_v.Y); }
        public static Vector2 operator +(Vector2 _a, Vector2 _b) { return new Vector2(_a.X + _b.X, _a.Y + _b.Y); }
        public static Vector2 operator -(Vector2 _a, Vector2 _b) { return new Vector2(_a.X - _b.X, _a.Y - _b.Y); }
        public static Vector2 operator *(Vector2 _a, Vector2 _b) { return new Vector2(_a.X * _b.X, _a.Y * _b.Y); }
        public static Vector2 operator *(Vector2 _a, float _f) { return new Vector2(_a.X * _f, _a.Y * _f); }
        public static Vector2 operator *(float _f, Vector2 _a) { return new Vector2(_a.X * _f, _a.Y * _f); }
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
        public Vector3(Vector2 _v, float _z) { X = _v.X; Y = _v.Y; Z = _z; }

        public static Vector3 Zero { get { return new Vector3(); } }
        public static Vector3 One { get { return new Vector3(1f); } }
        public static Vector3 UnitX { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 UnitY { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 UnitZ { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 Up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 Down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 Right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 Left { get { return new Vector3(-1f, 0f, 0f); } }
        public static Vector3 Forward { get { return new Vector3(0f, 0f, -1f); } }
        public static Vector3 Backward { get { return new Vector3(0f, 0f, 1f); } }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float LengthSquared() { return X * X + Y * Y + Z * Z; }
        public void Normalize() { float fInv = 1f / Length(); X *= fInv; Y *= fInv; Z *= fInv; }

        public static Vector3 Normalize(Vector3 _v) { _v.Normalize(); return _v; }
        public static void Normalize(ref Vector3 _v, out Vector3 _result) { _result = Normalize(_v); }
        public static float Distance(Vector3 _a, Vector3 _b) { return (_a - _b).Length(); }
        public static float DistanceSquared(Vector3 _a, Vector3 _b) { return (_a - _b).LengthSquared(); }
        public static float Dot(Vector3 _a, Vector3 _b) { return _a.X * _b.X + _a.Y * _b.Y + _a.Z * _b.Z; }
        public static void Dot(ref Vector3 _a, ref Vector3 _b, out float _result) { _result = Dot(_a, _b); }
        public static Vector3 Cross(Vector3 _a, Vector3 _b) { return new Vector3(_a.Y * _b.Z - _a.Z * _b.Y, _a.Z * _b.X - _a.X * _b.Z, _a.X * _b.Y - _a.Y * _b.X); }
        public static void Cross(ref Vector3 _a, ref Vector3 _b, out Vector3 _result) { _result = Cross(_a, _b); }
        public static Vector3 Lerp(Vector3 _a, Vector3 _b, float _amount) { return _a + (_b - _a) * _amount; }
        public static Vector3 SmoothStep(Vector3 _a, Vector3 _b, float _amount) { return new Vector3(MathHelper.SmoothStep(_a.X, _b.X, _amount), MathHelper.SmoothStep(_a.Y, _b.Y, _amount), MathHelper.SmoothStep(_a.Z, _b.Z, _amount)); }
        public static Vector3 Min(Vector3 _a, Vector3 _b) { return new Vector3(Math.Min(_a.X, _b.X), Math.Min(_a.Y, _b.Y), Math.Min(_a.Z, _b.Z)); }
        public static Vector3 Max(Vector3 _a, Vector3 _b) { return new Vector3(Math.Max(_a.X, _b.X), Math.Max(_a.Y, _b.Y), Math.Max(_a.Z, _b.Z)); }
        public static Vector3 Clamp(Vector3 _v, Vector3 _min, Vector3 _max) { return new Vector3(MathHelper.Clamp(_v.X, _min.X, _max.X), MathHelper.Clamp(_v.Y, _min.Y, _max.Y), MathHelper.Clamp(_v.Z, _min.Z, _max.Z)); }
        public static Vector3 Negate(Vector3 _v) { return -_v; }
        public static Vector3 Add(Vector3 _a, Vector3 _b) { return _a + _b; }
        public static Vector3 Subtract(Vector3 _a, Vector3 _b) { return _a - _b; }
        public static Vector3 Multiply(Vector3 _a, float _f) { return _a * _f; }
        public static Vector3 Multiply(Vector3 _a, Vector3 _b) { return _a * _b; }
        public static Vector3 Divide(Vector3 _a, float _f) { return _a / _f; }
        public static Vector3 Reflect(Vector3 _v, Vector3 _normal) { return _v - 2f * Dot(_v, _normal) * _normal; }

        public static Vector3 Transform(Vector3 _v, Matrix _m)
        {
            return new Vector3(
                _v.X * _m.M11 + _v.Y * _m.M21 + _v.Z * _m.M31 + _m.M41,
                _v.X * _m.M12 + _v.Y * _m.M22 + _v.Z * _m.M32 + _m.M42,
                _v.X * _m.M13 + _v.Y * _m.M23 + _v.Z * _m.M33 + _m.M43);
        }
        public static void Transform(ref Vector3 _v, ref Matrix _m, out Vector3 _result) { _result = Transform(_v, _m); }

        public static Vector3 TransformNormal(Vector3 _v, Matrix _m)
        {
            return new Vector3(
                _v.X * _m.M11 + _v.Y * _m.M21 + _v.Z * _m.M31,
                _v.X * _m.M12 + _v.Y * _m.M22 + _v.Z * _m.M32,
                _v.X * _m.M13 + _v.Y * _m.M23 + _v.Z * _m.M33);
        }
        public static void TransformNormal(ref Vector3 _v, ref Matrix _m, out Vector3 _result) { _result = TransformNormal(_v, _m); }

        public static Vector3 Transform(Vector3 _v, Quaternion _q)
        {
            // v' = v + 2w (q x v) + 2 q x (q x v)
            Vector3 qv = new Vector3(_q.X, _q.Y, _q.Z);
            Vector3 t = 2f * Cross(qv, _v);
            return _v + _q.W * t + Cross(qv, t);
        }
        public static void Transform(ref Vector3 _v, ref Quaternion _q, out Vector3 _result) { _result = Transform(_v, _q); }

        public static void Transform(Vector3[] _source, ref Matrix _m, Vector3[] _destination)
        {
            for (int i = 0; i < _source.Length; i++) _destination[i] = Transform(_source[i], _m);
        }

        public static Vector3 operator -(Vector3 _v) { return new Vector3(-_v.X, -_v.Y, -_v.Z); }
        public static Vector3 operator +(Vector3 _a, Vector3 _b) { return new Vector3(_a.X + _b.X, _a.Y + _b.Y, _a.Z + _b.Z); }
        public static Vector3 operator -(Vector3 _a, Vector3 _b) { return new Vector3(_a.X - _b.X, _a.Y - _b.Y, _a.Z - _b.Z); }
        public static Vector3 operator *(Vector3 _a, Vector3 _b) { return new Vector3(_a.X * _b.X, _a.Y * _b.Y, _a.Z * _b.Z); }
        public static Vector3 operator *(Vector3 _a, float _f) { return new Vector3(_a.X * _f, _a.Y * _f, _a.Z * _f); }
        public static Vector3 operator *(float _f, Vector3 _a) { return new Vector3(_a.X * _f, _a.Y * _f, _a.Z * _f); }
        public static Vector3 operator /(Vector3 _a, Vector3 _b) { return new Vector3(_a.X / _b.X, _a.Y / _b.Y, _a.Z / _b.Z); }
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
        public Vector4(Vector2 _v, float _z, float _w) { X = _v.X; Y = _v.Y; Z = _z; W = _w; }
        public Vector4(Vector3 _v, float _w) { X = _v.X; Y = _v.Y; Z = _v.Z; W = _w; }
        public Vector4(float _value) { X = _value; Y = _value; Z = _value; W = _value; }

        public static Vector4 Zero { get { return new Vector4(); } }
        public static Vector4 One { get { return new Vector4(1f); } }
        public static Vector4 UnitX { get { return new Vector4(1f, 0f, 0f, 0f); } }
        public static Vector4 UnitY { get { return new Vector4(0f, 1f, 0f, 0f); } }
        public static Vector4 UnitZ { get { return new Vector4(0f, 0f, 1f, 0f); } }
        public static Vector4 UnitW { get { return new Vector4(0f, 0f, 0f, 1f); } }

        public float Length() { return (float)Math.Sqrt(LengthSquared()); }
        public float LengthSquared() { return X * X + Y * Y + Z * Z + W * W; }
        public void Normalize() { float fInv = 1f / Length(); X *= fInv; Y *= fInv; Z *= fInv; W *= fInv; }

        public static Vector4 Normalize(Vector4 _v) { _v.Normalize(); return _v; }
        public static float Dot(Vector4 _a, Vector4 _b) { return _a.X * _b.X + _a.Y * _b.Y + _a.Z * _b.Z + _a.W * _b.W; }
        public static float Distance(Vector4 _a, Vector4 _b) { return (_a - _b).Length(); }
        public static Vector4 Lerp(Vector4 _a, Vector4 _b, float _amount) { return _a + (_b - _a) * _amount; }
        public static Vector4 Min(Vector4 _a, Vector4 _b) { return new Vector4(Math.Min(_a.X, _b.X), Math.Min(_a.Y, _b.Y), Math.Min(_a.Z, _b.Z), Math.Min(_a.W, _b.W)); }
        public static Vector4 Max(Vector4 _a, Vector4 _b) { return new Vector4(Math.Max(_a.X, _b.X), Math.Max(_a.Y, _b.Y), Math.Max(_a.Z, _b.Z), Math.Max(_a.W, _b.W)); }
        public static Vector4 Transform(Vector4 _v, Matrix _m)
        {
            return new Vector4(
                _v.X * _m.M11 + _v.Y * _m.M21 + _v.Z * _m.M31 + _v.W * _m.M41,
                _v.X * _m.M12 + _v.Y * _m.M22 + _v.Z * _m.M32 + _v.W * _m.M42,
                _v.X * _m.M13 + _v.Y * _m.M23 + _v.Z * _m.M33 + _v.W * _m.M43,
                _v.X * _m.M14 + _v.Y * _m.M24 + _v.Z * _m.M34 + _v.W * _m.M44);
        }
        public static Vector4 Transform(Vector3 _v, Matrix _m) { return Transform(new Vector4(_v, 1f), _m); }
        public static Vector4 Transform(Vector2 _v, Matrix _m) { return Transform(new Vector4(_v.X, _v.Y, 0f, 1f), _m); }

        public static Vector4 operator -(Vector4 _v) { return new Vector4(-_v.X, -_v.Y, -_v.Z, -_v.W); }
        public static Vector4 operator +(Vector4 _a, Vector4 _b) { return new Vector4(_a.X + _b.X, _a.Y + _b.Y, _a.Z + _b.Z, _a.W + _b.W); }
        public static Vector4 operator -(Vector4 _a, Vector4 _b) { return new Vector4(_a.X - _b.X, _a.Y - _b.Y, _a.Z - _b.Z, _a.W - _b.W); }
        public static Vector4 operator *(Vector4 _a, Vector4 _b) { return new Vector4(_a.X * _b.X, _a.Y * _b.Y, _a.Z * _b.Z, _a.W * _b.W); }
        public static Vector4 operator *(Vector4 _a, float _f) { return new Vector4(_a.X * _f, _a.Y * _f, _a.Z * _f, _a.W * _f); }
        public static Vector4 operator *(float _f, Vector4 _a) { return _a * _f; }
        public static Vector4 operator /(Vector4 _a, float _f) { return new Vector4(_a.X / _f, _a.Y / _f, _a.Z / _f, _a.W / _f); }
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
        public Quaternion(Vector3 _v, float _w) { X = _v.X; Y = _v.Y; Z = _v.Z; W = _w; }

        public static Quaternion Identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public float Length() { return (float)Math.Sqrt(LengthSquared()); }
        public float LengthSquared() { return X * X + Y * Y + Z * Z + W * W; }
        public void Normalize() { float fInv = 1f / Length(); X *= fInv; Y *= fInv; Z *= fInv; W *= fInv; }
        public void Conjugate() { X = -X; Y = -Y; Z = -Z; }

        public static Quaternion Normalize(Quaternion _q) { _q.Normalize(); return _q; }
        public static Quaternion Conjugate(Quaternion _q) { _q.Conjugate(); return _q; }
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

        public static Quaternion Lerp(Quaternion _a, Quaternion _b, float _amount)
        {
            float fA = 1f - _amount, fB = Dot(_a, _b) >= 0f ? _amount : -_amount;
            Quaternion q = new Quaternion(fA * _a.X + fB * _b.X, fA * _a.Y + fB * _b.Y, fA * _a.Z + fB * _b.Z, fA * _a.W + fB * _b.W);
            q.Normalize();
            return q;
        }

        public static Quaternion Multiply(Quaternion _a, Quaternion _b)
        {
            return new Quaternion(
                _a.X * _b.W + _b.X * _a.W + (_a.Y * _b.Z - _a.Z * _b.Y),
                _a.Y * _b.W + _b.Y * _a.W + (_a.Z * _b.X - _a.X * _b.Z),
                _a.Z * _b.W + _b.Z * _a.W + (_a.X * _b.Y - _a.Y * _b.X),
                _a.W * _b.W - (_a.X * _b.X + _a.Y * _b.Y + _a.Z * _b.Z));
        }
        public static Quaternion Multiply(Quaternion _q, float _f) { return _q * _f; }
        // Rotation _a followed by rotation _b
        public static Quaternion Concatenate(Quaternion _a, Quaternion _b) { return Multiply(_b, _a); }

        public static Quaternion operator *(Quaternion _a, Quaternion _b) { return Multiply(_a, _b); }
        public static Quaternion operator *(Quaternion _q, float _f) { return new Quaternion(_q.X * _f, _q.Y * _f, _q.Z * _f, _q.W * _f); }
        public static Quaternion operator /(Quaternion _a, Quaternion _b) { return Multiply(_a, Inverse(_b)); }
        public static Quaternion operator +(Quaternion _a, Quaternion _b) { return new Quaternion(_a.X + _b.X, _a.Y + _b.Y, _a.Z + _b.Z, _a.W + _b.W); }
        public static Quaternion operator -(Quaternion _a, Quaternion _b) { return new Quaternion(_a.X - _b.X, _a.Y - _b.Y, _a.Z - _b.Z, _a.W - _b.W); }
        public static Quaternion operator -(Quaternion _q) { return new Quaternion(-_q.X, -_q.Y, -_q.Z, -_q.W); }
        public static bool operator ==(Quaternion _a, Quaternion _b) { return _a.X == _b.X && _a.Y == _b.Y && _a.Z == _b.Z && _a.W == _b.W; }
        public static bool operator !=(Quaternion _a, Quaternion _b) { return !(_a == _b); }
        public bool Equals(Quaternion _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Quaternion && this == (Quaternion)_obj; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919) ^ (W.GetHashCode() * 104729); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Z:{2} W:{3}}}", X, Y, Z, W); }
    }
}
