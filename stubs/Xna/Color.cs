// Stand-in of XNA 4: Color (RGBA bytes, premultiplied named colours like XNA).
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        /// <summary>
        /// Four separate byte fields hold the channels, and this stub has no PackedValue property,
        /// unlike the XNA Color, which stores all four channels in one packed uint and exposes it
        /// through PackedValue.
        /// </summary>
        byte mR, mG, mB, mA;

        public Color(int _r, int _g, int _b) : this(_r, _g, _b, 255) { }
        public Color(int _r, int _g, int _b, int _a)
        {
            mR = ClampByte(_r); mG = ClampByte(_g); mB = ClampByte(_b); mA = ClampByte(_a);
        }
        public Color(byte _r, byte _g, byte _b, byte _a) { mR = _r; mG = _g; mB = _b; mA = _a; }
        public Color(float _r, float _g, float _b, float _a)
        {
            mR = FloatToByte(_r); mG = FloatToByte(_g); mB = FloatToByte(_b); mA = FloatToByte(_a);
        }
        public Color(Vector3 _v) : this(_v.X, _v.Y, _v.Z, 1f) { }

        static byte ClampByte(int _value) { return (byte)(_value < 0 ? 0 : (_value > 255 ? 255 : _value)); }
        static byte FloatToByte(float _value) { return (byte)(_value <= 0f ? 0 : (_value >= 1f ? 255 : (int)(_value * 255f + 0.5f))); }

        public byte R { get { return mR; } set { mR = value; } }
        public byte G { get { return mG; } set { mG = value; } }
        public byte B { get { return mB; } set { mB = value; } }
        public byte A { get { return mA; } set { mA = value; } }

        public Vector3 ToVector3() { return new Vector3(mR / 255f, mG / 255f, mB / 255f); }

        public static Color operator *(Color _c, float _scale)
        {
            if (_scale < 0f) _scale = 0f;
            return new Color((int)(_c.mR * _scale), (int)(_c.mG * _scale), (int)(_c.mB * _scale), (int)(_c.mA * _scale));
        }

        public static bool operator ==(Color _a, Color _b) { return _a.mR == _b.mR && _a.mG == _b.mG && _a.mB == _b.mB && _a.mA == _b.mA; }
        public static bool operator !=(Color _a, Color _b) { return !(_a == _b); }
        public bool Equals(Color _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Color && this == (Color)_obj; }
        public override int GetHashCode() { return mR | (mG << 8) | (mB << 16) | (mA << 24); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{R:{0} G:{1} B:{2} A:{3}}}", mR, mG, mB, mA); }

        public static Color Transparent { get { return new Color(0, 0, 0, 0); } }
        public static Color Black { get { return new Color(0x00, 0x00, 0x00, 0xFF); } }
        public static Color Blue { get { return new Color(0x00, 0x00, 0xFF, 0xFF); } }
        public static Color Cyan { get { return new Color(0x00, 0xFF, 0xFF, 0xFF); } }
        public static Color DarkRed { get { return new Color(0x8B, 0x00, 0x00, 0xFF); } }
        public static Color Gray { get { return new Color(0x80, 0x80, 0x80, 0xFF); } }
        public static Color Green { get { return new Color(0x00, 0x80, 0x00, 0xFF); } }
        public static Color LightGray { get { return new Color(0xD3, 0xD3, 0xD3, 0xFF); } }
        public static Color Magenta { get { return new Color(0xFF, 0x00, 0xFF, 0xFF); } }
        public static Color Orange { get { return new Color(0xFF, 0xA5, 0x00, 0xFF); } }
        public static Color Red { get { return new Color(0xFF, 0x00, 0x00, 0xFF); } }
        public static Color Teal { get { return new Color(0x00, 0x80, 0x80, 0xFF); } }
        public static Color White { get { return new Color(0xFF, 0xFF, 0xFF, 0xFF); } }
        public static Color Yellow { get { return new Color(0xFF, 0xFF, 0x00, 0xFF); } }
    }
}
