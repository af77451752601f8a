// Stand-in of XNA 4: Rectangle, Plane, Ray, BoundingBox and BoundingFrustum (real maths).
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Only part of the XNA Rectangle is here: members such as Intersects, Union and IsEmpty are
    /// absent.
    /// </summary>
    [Serializable]
    public struct Rectangle : IEquatable<Rectangle>
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int _x, int _y, int _width, int _height) { X = _x; Y = _y; Width = _width; Height = _height; }

        public static Rectangle Empty { get { return new Rectangle(); } }

        public int Left { get { return X; } }
        public int Right { get { return X + Width; } }
        public int Top { get { return Y; } }
        public int Bottom { get { return Y + Height; } }
        public Point Center { get { return new Point(X + Width / 2, Y + Height / 2); } }
        public Point Location { get { return new Point(X, Y); } set { X = value.X; Y = value.Y; } }

        public bool Contains(int _x, int _y) { return X <= _x && _x < X + Width && Y <= _y && _y < Y + Height; }
        public bool Contains(Point _point) { return Contains(_point.X, _point.Y); }

        public void Offset(Point _amount) { X += _amount.X; Y += _amount.Y; }
        public void Inflate(int _horizontal, int _vertical) { X -= _horizontal; Y -= _vertical; Width += _horizontal * 2; Height += _vertical * 2; }

        public static Rectangle Intersect(Rectangle _a, Rectangle _b)
        {
            int iLeft = Math.Max(_a.X, _b.X), iTop = Math.Max(_a.Y, _b.Y);
            int iRight = Math.Min(_a.Right, _b.Right), iBottom = Math.Min(_a.Bottom, _b.Bottom);
            if (iRight > iLeft && iBottom > iTop) return new Rectangle(iLeft, iTop, iRight - iLeft, iBottom - iTop);
            return Empty;
        }

        public static bool operator ==(Rectangle _a, Rectangle _b) { return _a.X == _b.X && _a.Y == _b.Y && _a.Width == _b.Width && _a.Height == _b.Height; }
        public static bool operator !=(Rectangle _a, Rectangle _b) { return !(_a == _b); }
        public bool Equals(Rectangle _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Rectangle && this == (Rectangle)_obj; }
        public override int GetHashCode() { return X ^ (Y << 8) ^ (Width << 16) ^ (Height << 24); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Width:{2} Height:{3}}}", X, Y, Width, Height); }
    }

    [Serializable]
    public struct Plane : IEquatable<Plane>
    {
        public Vector3 Normal;
        public float D;

        public Plane(Vector3 _normal, float _d) { Normal = _normal; D = _d; }
        public Plane(float _a, float _b, float _c, float _d) { Normal = new Vector3(_a, _b, _c); D = _d; }

        public float DotNormal(Vector3 _v) { return Vector3.Dot(Normal, _v); }

        public void Normalize()
        {
            float fInv = 1f / Normal.Length();
            Normal *= fInv;
            D *= fInv;
        }
        public static Plane Normalize(Plane _p) { _p.Normalize(); return _p; }

        public static bool operator ==(Plane _a, Plane _b) { return _a.Normal == _b.Normal && _a.D == _b.D; }
        public static bool operator !=(Plane _a, Plane _b) { return !(_a == _b); }
        public bool Equals(Plane _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Plane && this == (Plane)_obj; }
        public override int GetHashCode() { return Normal.GetHashCode() ^ D.GetHashCode(); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{Normal:{0} D:{1}}}", Normal, D); }
    }

    [Serializable]
    public struct Ray : IEquatable<Ray>
    {
        public Vector3 Position;
        public Vector3 Direction;

        public Ray(Vector3 _position, Vector3 _direction) { Position = _position; Direction = _direction; }

        public float? Intersects(Plane _plane)
        {
            float fDen = Vector3.Dot(Direction, _plane.Normal);
            if (Math.Abs(fDen) < 1e-5f) return null;
            float fDistance = (-_plane.D - Vector3.Dot(_plane.Normal, Position)) / fDen;
            if (fDistance < 0f)
            {
                if (fDistance < -1e-5f) return null;
                fDistance = 0f;
            }
            return fDistance;
        }
        public void Intersects(ref Plane _plane, out float? _result) { _result = Intersects(_plane); }

        public float? Intersects(BoundingBox _box)
        {
            float fNear = float.MinValue, fFar = float.MaxValue;
            if (!Slab(Position.X, Direction.X, _box.Min.X, _box.Max.X, ref fNear, ref fFar)) return null;
            if (!Slab(Position.Y, Direction.Y, _box.Min.Y, _box.Max.Y, ref fNear, ref fFar)) return null;
            if (!Slab(Position.Z, Direction.Z, _box.Min.Z, _box.Max.Z, ref fNear, ref fFar)) return null;
            if (fFar < 0f) return null;
            return fNear < 0f ? 0f : fNear;
        }

        static bool Slab(float _origin, float _direction, float _min, float _max, ref float _near, ref float _far)
        {
            if (Math.Abs(_direction) < 1e-6f) return _origin >= _min && _origin <= _max;
            float fInv = 1f / _direction;
            float t1 = (_min - _origin) * fInv, t2 = (_max - _origin) * fInv;
            if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
            if (t1 > _near) _near = t1;
            if (t2 < _far) _far = t2;
            return _near <= _far;
        }

        public static bool operator ==(Ray _a, Ray _b) { return _a.Position == _b.Position && _a.Direction == _b.Direction; }
        public static bool operator !=(Ray _a, Ray _b) { return !(_a == _b); }
        public bool Equals(Ray _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Ray && this == (Ray)_obj; }
        public override int GetHashCode() { return Position.GetHashCode() ^ Direction.GetHashCode(); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{Position:{0} Direction:{1}}}", Position, Direction); }
    }

    [Serializable]
    public struct BoundingBox : IEquatable<BoundingBox>
    {
        public Vector3 Min;
        public Vector3 Max;

        public BoundingBox(Vector3 _min, Vector3 _max) { Min = _min; Max = _max; }

        /// <summary>
        /// A null sequence throws NullReferenceException from the foreach, and an empty one gives
        /// Min at float.MaxValue and Max at float.MinValue; XNA throws ArgumentNullException and
        /// ArgumentException in those cases.
        /// </summary>
        public static BoundingBox CreateFromPoints(System.Collections.Generic.IEnumerable<Vector3> _points)
        {
            Vector3 vMin = new Vector3(float.MaxValue), vMax = new Vector3(float.MinValue);
            foreach (Vector3 v in _points)
            {
                vMin = Vector3.Min(vMin, v);
                vMax = Vector3.Max(vMax, v);
            }
            return new BoundingBox(vMin, vMax);
        }

        public static bool operator ==(BoundingBox _a, BoundingBox _b) { return _a.Min == _b.Min && _a.Max == _b.Max; }
        public static bool operator !=(BoundingBox _a, BoundingBox _b) { return !(_a == _b); }
        public bool Equals(BoundingBox _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is BoundingBox && this == (BoundingBox)_obj; }
        public override int GetHashCode() { return Min.GetHashCode() ^ Max.GetHashCode(); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{Min:{0} Max:{1}}}", Min, Max); }
    }

    /// <summary>
    /// Only the matrix, the corners and equality are exposed; the XNA frustum also offers its six
    /// planes as properties, plus Contains and Intersects tests.
    /// </summary>
    public class BoundingFrustum : IEquatable<BoundingFrustum>
    {
        Matrix mMatrix;
        readonly Plane[] maPlanes = new Plane[6];  // Near, Far, Left, Right, Top, Bottom; normals point outwards

        public BoundingFrustum(Matrix _value) { Matrix = _value; }

        public Matrix Matrix
        {
            get { return mMatrix; }
            set
            {
                mMatrix = value;
                Matrix m = value;
                maPlanes[0] = Plane.Normalize(new Plane(-m.M13, -m.M23, -m.M33, -m.M43));
                maPlanes[1] = Plane.Normalize(new Plane(m.M13 - m.M14, m.M23 - m.M24, m.M33 - m.M34, m.M43 - m.M44));
                maPlanes[2] = Plane.Normalize(new Plane(-m.M14 - m.M11, -m.M24 - m.M21, -m.M34 - m.M31, -m.M44 - m.M41));
                maPlanes[3] = Plane.Normalize(new Plane(m.M11 - m.M14, m.M21 - m.M24, m.M31 - m.M34, m.M41 - m.M44));
                maPlanes[4] = Plane.Normalize(new Plane(m.M12 - m.M14, m.M22 - m.M24, m.M32 - m.M34, m.M42 - m.M44));
                maPlanes[5] = Plane.Normalize(new Plane(-m.M14 - m.M12, -m.M24 - m.M22, -m.M34 - m.M32, -m.M44 - m.M42));
            }
        }

        // Near top-left, top-right, bottom-right, bottom-left, then the same on the far plane
        public Vector3[] GetCorners()
        {
            Vector3[] aCorners = new Vector3[8];
            GetCorners(aCorners);
            return aCorners;
        }

        /// <summary>
        /// The array is not checked: null gives NullReferenceException and fewer than eight slots
        /// give IndexOutOfRangeException, where XNA throws ArgumentNullException and
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void GetCorners(Vector3[] _corners)
        {
            Matrix mInverse = Matrix.Invert(mMatrix);
            float[] aX = { -1f, 1f, 1f, -1f };
            float[] aY = { 1f, 1f, -1f, -1f };
            for (int i = 0; i < 8; i++)
            {
                Vector4 v = Vector4.Transform(new Vector4(aX[i % 4], aY[i % 4], i < 4 ? 0f : 1f, 1f), mInverse);
                _corners[i] = new Vector3(v.X / v.W, v.Y / v.W, v.Z / v.W);
            }
        }

        public bool Equals(BoundingFrustum _other) { return _other != null && mMatrix == _other.mMatrix; }
        public override bool Equals(object _obj) { return Equals(_obj as BoundingFrustum); }
        public override int GetHashCode() { return mMatrix.GetHashCode(); }
    }
}
