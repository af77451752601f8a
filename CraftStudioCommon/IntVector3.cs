/*
 * An integer 3D vector value type with componentwise add and subtract, exact equality, and
 * conversion to XNA's float Vector3. Both Equals overloads and != route through ==, which compares
 * all three components. The hash therefore gives equal vectors equal codes, so the type works as a
 * dictionary key.
 */
using System;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon
{
    public struct IntVector3 : IEquatable<IntVector3>
    {
        public int X;
        public int Y;
        public int Z;

        public static readonly IntVector3 Zero = new IntVector3(0, 0, 0);
        public static readonly IntVector3 One = new IntVector3(1, 1, 1);

        public IntVector3(int _iX, int _iY, int _iZ)
        {
            X = _iX;
            Y = _iY;
            Z = _iZ;
        }

        public Vector3 ToVector3()
        {
            return new Vector3(X, Y, Z);
        }

        /// <summary>
        /// Components add separately. In the default unchecked context an int overflow wraps rather
        /// than throws.
        /// </summary>
        public static IntVector3 operator +(IntVector3 _a, IntVector3 _b)
        {
            return new IntVector3(_a.X + _b.X, _a.Y + _b.Y, _a.Z + _b.Z);
        }

        public static IntVector3 operator -(IntVector3 _a, IntVector3 _b)
        {
            return new IntVector3(_a.X - _b.X, _a.Y - _b.Y, _a.Z - _b.Z);
        }

        public static bool operator ==(IntVector3 _a, IntVector3 _b)
        {
            return _a.X == _b.X && _a.Y == _b.Y && _a.Z == _b.Z;
        }

        public static bool operator !=(IntVector3 _a, IntVector3 _b)
        {
            return !(_a == _b);
        }

        public bool Equals(IntVector3 _other)
        {
            return this == _other;
        }

        public override bool Equals(object _obj)
        {
            // A boxed IntVector3 is compared by its components. Null or any other type gives
            // false.
            return _obj is IntVector3 && this == (IntVector3)_obj;
        }

        public override int GetHashCode()
        {
            // Each component is scaled by its own multiplier and the results are XORed. For
            // example, (1, 0, 0) hashes to 73856093, because the other two products are 0.
            // Products that overflow wrap without error.
            return (X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791);
        }

        public override string ToString()
        {
            // (1, 2, 3) gives "{X:1 Y:2 Z:3}".
            return "{X:" + X + " Y:" + Y + " Z:" + Z + "}";
        }
    }
}
