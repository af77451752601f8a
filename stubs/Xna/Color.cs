// Stand-in of XNA 4: Color (RGBA bytes, premultiplied named colours like XNA).
using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        byte mR, mG, mB, mA;

        public Color(int _r, int _g, int _b) : this(_r, _g, _b, 255) { }
        public Color(int _r, int _g, int _b, int _a)
        {
            mR = ClampByte(_r); mG = ClampByte(_g); mB = ClampByte(_b); mA = ClampByte(_a);
        }
        public Color(byte _r, byte _g, byte _b, byte _a) { mR = _r; mG = _g; mB = _b; mA = _a; }
        public Color(float _r, float _g, float _b) : this(_r, _g, _b, 1f) { }
        public Color(float _r, float _g, float _b, float _a)
        {
            mR = FloatToByte(_r); mG = FloatToByte(_g); mB = FloatToByte(_b); mA = FloatToByte(_a);
        }
        public Color(Vector3 _v) : this(_v.X, _v.Y, _v.Z, 1f) { }
        public Color(Vector4 _v) : this(_v.X, _v.Y, _v.Z, _v.W) { }

        static byte ClampByte(int _value) { return (byte)(_value < 0 ? 0 : (_value > 255 ? 255 : _value)); }
        static byte FloatToByte(float _value) { return (byte)(_value <= 0f ? 0 : (_value >= 1f ? 255 : (int)(_value * 255f + 0.5f))); }

        public byte R { get { return mR; } set { mR = value; } }
        public byte G { get { return mG; } set { mG = value; } }
        public byte B { get { return mB; } set { mB = value; } }
        public byte A { get { return mA; } set { mA = value; } }

        public Vector3 ToVector3() { return new Vector3(mR / 255f, mG / 255f, mB / 255f); }
        public Vector4 ToVector4() { return new Vector4(mR / 255f, mG / 255f, mB / 255f, mA / 255f); }

        public static Color FromNonPremultiplied(Vector4 _v) { return new Color(_v.X * _v.W, _v.Y * _v.W, _v.Z * _v.W, _v.W); }
        public static Color FromNonPremultiplied(int _r, int _g, int _b, int _a) { return new Color(_r * _a / 255, _g * _a / 255, _b * _a / 255, _a); }

        public static Color Lerp(Color _a, Color _b, float _amount)
        {
            _amount = MathHelper.Clamp(_amount, 0f, 1f);
            return new Color(
                (int)MathHelper.Lerp(_a.mR, _b.mR, _amount), (int)MathHelper.Lerp(_a.mG, _b.mG, _amount),
                (int)MathHelper.Lerp(_a.mB, _b.mB, _amount), (int)MathHelper.Lerp(_a.mA, _b.mA, _amount));
        }

        public static Color Multiply(Color _c, float _scale) { return _c * _scale; }
        public static Color operator *(Color _c, float _scale)
        {
            if (_scale < 0f) _scale = 0f;
            return new Color((int)(_c.mR * _scale), (int)(_c.mG * _scale), (int)(_c.mB * _scale), (int)(_c.mA * _scale));
        }
        public static Color operator *(float _scale, Color _c) { return _c * _scale; }

        public static bool operator ==(Color _a, Color _b) { return _a.mR == _b.mR && _a.mG == _b.mG && _a.mB == _b.mB && _a.mA == _b.mA; }
        public static bool operator !=(Color _a, Color _b) { return !(_a == _b); }
        public bool Equals(Color _other) { return this == _other; }
        public override bool Equals(object _obj) { return _obj is Color && this == (Color)_obj; }
        public override int GetHashCode() { return mR | (mG << 8) | (mB << 16) | (mA << 24); }
        public override string ToString() { return string.Format(CultureInfo.CurrentCulture, "{{R:{0} G:{1} B:{2} A:{3}}}", mR, mG, mB, mA); }

        public static Color Transparent { get { return new Color(0, 0, 0, 0); } }
        public static Color AliceBlue { get { return new Color(0xF0, 0xF8, 0xFF, 0xFF); } }
        public static Color AntiqueWhite { get { return new Color(0xFA, 0xEB, 0xD7, 0xFF); } }
        public static Color Aqua { get { return new Color(0x00, 0xFF, 0xFF, 0xFF); } }
        public static Color Aquamarine { get { return new Color(0x7F, 0xFF, 0xD4, 0xFF); } }
        public static Color Azure { get { return new Color(0xF0, 0xFF, 0xFF, 0xFF); } }
        public static Color Beige { get { return new Color(0xF5, 0xF5, 0xDC, 0xFF); } }
        public static Color Bisque { get { return new Color(0xFF, 0xE4, 0xC4, 0xFF); } }
        public static Color Black { get { return new Color(0x00, 0x00, 0x00, 0xFF); } }
        public static Color BlanchedAlmond { get { return new Color(0xFF, 0xEB, 0xCD, 0xFF); } }
        public static Color Blue { get { return new Color(0x00, 0x00, 0xFF, 0xFF); } }
        public static Color BlueViolet { get { return new Color(0x8A, 0x2B, 0xE2, 0xFF); } }
        public static Color Brown { get { return new Color(0xA5, 0x2A, 0x2A, 0xFF); } }
        public static Color BurlyWood { get { return new Color(0xDE, 0xB8, 0x87, 0xFF); } }
        public static Color CadetBlue { get { return new Color(0x5F, 0x9E, 0xA0, 0xFF); } }
        public static Color Chartreuse { get { return new Color(0x7F, 0xFF, 0x00, 0xFF); } }
        public static Color Chocolate { get { return new Color(0xD2, 0x69, 0x1E, 0xFF); } }
        public static Color Coral { get { return new Color(0xFF, 0x7F, 0x50, 0xFF); } }
        public static Color CornflowerBlue { get { return new Color(0x64, 0x95, 0xED, 0xFF); } }
        public static Color Cornsilk { get { return new Color(0xFF, 0xF8, 0xDC, 0xFF); } }
        public static Color Crimson { get { return new Color(0xDC, 0x14, 0x3C, 0xFF); } }
        public static Color Cyan { get { return new Color(0x00, 0xFF, 0xFF, 0xFF); } }
        public static Color DarkBlue { get { return new Color(0x00, 0x00, 0x8B, 0xFF); } }
        public static Color DarkCyan { get { return new Color(0x00, 0x8B, 0x8B, 0xFF); } }
        public static Color DarkGoldenrod { get { return new Color(0xB8, 0x86, 0x0B, 0xFF); } }
        public static Color DarkGray { get { return new Color(0xA9, 0xA9, 0xA9, 0xFF); } }
        public static Color DarkGreen { get { return new Color(0x00, 0x64, 0x00, 0xFF); } }
        public static Color DarkKhaki { get { return new Color(0xBD, 0xB7, 0x6B, 0xFF); } }
        public static Color DarkMagenta { get { return new Color(0x8B, 0x00, 0x8B, 0xFF); } }
        public static Color DarkOliveGreen { get { return new Color(0x55, 0x6B, 0x2F, 0xFF); } }
        public static Color DarkOrange { get { return new Color(0xFF, 0x8C, 0x00, 0xFF); } }
        public static Color DarkOrchid { get { return new Color(0x99, 0x32, 0xCC, 0xFF); } }
        public static Color DarkRed { get { return new Color(0x8B, 0x00, 0x00, 0xFF); } }
        public static Color DarkSalmon { get { return new Color(0xE9, 0x96, 0x7A, 0xFF); } }
        public static Color DarkSeaGreen { get { return new Color(0x8F, 0xBC, 0x8B, 0xFF); } }
        public static Color DarkSlateBlue { get { return new Color(0x48, 0x3D, 0x8B, 0xFF); } }
        public static Color DarkSlateGray { get { return new Color(0x2F, 0x4F, 0x4F, 0xFF); } }
        public static Color DarkTurquoise { get { return new Color(0x00, 0xCE, 0xD1, 0xFF); } }
        public static Color DarkViolet { get { return new Color(0x94, 0x00, 0xD3, 0xFF); } }
        public static Color DeepPink { get { return new Color(0xFF, 0x14, 0x93, 0xFF); } }
        public static Color DeepSkyBlue { get { return new Color(0x00, 0xBF, 0xFF, 0xFF); } }
        public static Color DimGray { get { return new Color(0x69, 0x69, 0x69, 0xFF); } }
        public static Color DodgerBlue { get { return new Color(0x1E, 0x90, 0xFF, 0xFF); } }
        public static Color Firebrick { get { return new Color(0xB2, 0x22, 0x22, 0xFF); } }
        public static Color FloralWhite { get { return new Color(0xFF, 0xFA, 0xF0, 0xFF); } }
        public static Color ForestGreen { get { return new Color(0x22, 0x8B, 0x22, 0xFF); } }
        public static Color Fuchsia { get { return new Color(0xFF, 0x00, 0xFF, 0xFF); } }
        public static Color Gainsboro { get { return new Color(0xDC, 0xDC, 0xDC, 0xFF); } }
        public static Color GhostWhite { get { return new Color(0xF8, 0xF8, 0xFF, 0xFF); } }
        public static Color Gold { get { return new Color(0xFF, 0xD7, 0x00, 0xFF); } }
        public static Color Goldenrod { get { return new Color(0xDA, 0xA5, 0x20, 0xFF); } }
        public static Color Gray { get { return new Color(0x80, 0x80, 0x80, 0xFF); } }
        public static Color Green { get { return new Color(0x00, 0x80, 0x00, 0xFF); } }
        public static Color GreenYellow { get { return new Color(0xAD, 0xFF, 0x2F, 0xFF); } }
        public static Color Honeydew { get { return new Color(0xF0, 0xFF, 0xF0, 0xFF); } }
        public static Color HotPink { get { return new Color(0xFF, 0x69, 0xB4, 0xFF); } }
        public static Color IndianRed { get { return new Color(0xCD, 0x5C, 0x5C, 0xFF); } }
        public static Color Indigo { get { return new Color(0x4B, 0x00, 0x82, 0xFF); } }
        public static Color Ivory { get { return new Color(0xFF, 0xFF, 0xF0, 0xFF); } }
        public static Color Khaki { get { return new Color(0xF0, 0xE6, 0x8C, 0xFF); } }
        public static Color Lavender { get { return new Color(0xE6, 0xE6, 0xFA, 0xFF); } }
        public static Color LavenderBlush { get { return new Color(0xFF, 0xF0, 0xF5, 0xFF); } }
        public static Color LawnGreen { get { return new Color(0x7C, 0xFC, 0x00, 0xFF); } }
        public static Color LemonChiffon { get { return new Color(0xFF, 0xFA, 0xCD, 0xFF); } }
        public static Color LightBlue { get { return new Color(0xAD, 0xD8, 0xE6, 0xFF); } }
        public static Color LightCoral { get { return new Color(0xF0, 0x80, 0x80, 0xFF); } }
        public static Color LightCyan { get { return new Color(0xE0, 0xFF, 0xFF, 0xFF); } }
        public static Color LightGoldenrodYellow { get { return new Color(0xFA, 0xFA, 0xD2, 0xFF); } }
        public static Color LightGray { get { return new Color(0xD3, 0xD3, 0xD3, 0xFF); } }
        public static Color LightGreen { get { return new Color(0x90, 0xEE, 0x90, 0xFF); } }
        public static Color LightPink { get { return new Color(0xFF, 0xB6, 0xC1, 0xFF); } }
        public static Color LightSalmon { get { return new Color(0xFF, 0xA0, 0x7A, 0xFF); } }
        public static Color LightSeaGreen { get { return new Color(0x20, 0xB2, 0xAA, 0xFF); } }
        public static Color LightSkyBlue { get { return new Color(0x87, 0xCE, 0xFA, 0xFF); } }
        public static Color LightSlateGray { get { return new Color(0x77, 0x88, 0x99, 0xFF); } }
        public static Color LightSteelBlue { get { return new Color(0xB0, 0xC4, 0xDE, 0xFF); } }
        public static Color LightYellow { get { return new Color(0xFF, 0xFF, 0xE0, 0xFF); } }
        public static Color Lime { get { return new Color(0x00, 0xFF, 0x00, 0xFF); } }
        public static Color LimeGreen { get { return new Color(0x32, 0xCD, 0x32, 0xFF); } }
        public static Color Linen { get { return new Color(0xFA, 0xF0, 0xE6, 0xFF); } }
        public static Color Magenta { get { return new Color(0xFF, 0x00, 0xFF, 0xFF); } }
        public static Color Maroon { get { return new Color(0x80, 0x00, 0x00, 0xFF); } }
        public static Color MediumAquamarine { get { return new Color(0x66, 0xCD, 0xAA, 0xFF); } }
        public static Color MediumBlue { get { return new Color(0x00, 0x00, 0xCD, 0xFF); } }
        public static Color MediumOrchid { get { return new Color(0xBA, 0x55, 0xD3, 0xFF); } }
        public static Color MediumPurple { get { return new Color(0x93, 0x70, 0xDB, 0xFF); } }
        public static Color MediumSeaGreen { get { return new Color(0x3C, 0xB3, 0x71, 0xFF); } }
        public static Color MediumSlateBlue { get { return new Color(0x7B, 0x68, 0xEE, 0xFF); } }
        public static Color MediumSpringGreen { get { return new Color(0x00, 0xFA, 0x9A, 0xFF); } }
        public static Color MediumTurquoise { get { return new Color(0x48, 0xD1, 0xCC, 0xFF); } }
        public static Color MediumVioletRed { get { return new Color(0xC7, 0x15, 0x85, 0xFF); } }
        public static Color MidnightBlue { get { return new Color(0x19, 0x19, 0x70, 0xFF); } }
        public static Color MintCream { get { return new Color(0xF5, 0xFF, 0xFA, 0xFF); } }
        public static Color MistyRose { get { return new Color(0xFF, 0xE4, 0xE1, 0xFF); } }
        public static Color Moccasin { get { return new Color(0xFF, 0xE4, 0xB5, 0xFF); } }
        public static Color NavajoWhite { get { return new Color(0xFF, 0xDE, 0xAD, 0xFF); } }
        public static Color Navy { get { return new Color(0x00, 0x00, 0x80, 0xFF); } }
        public static Color OldLace { get { return new Color(0xFD, 0xF5, 0xE6, 0xFF); } }
        public static Color Olive { get { return new Color(0x80, 0x80, 0x00, 0xFF); } }
        public static Color OliveDrab { get { return new Color(0x6B, 0x8E, 0x23, 0xFF); } }
        public static Color Orange { get { return new Color(0xFF, 0xA5, 0x00, 0xFF); } }
        public static Color OrangeRed { get { return new Color(0xFF, 0x45, 0x00, 0xFF); } }
        public static Color Orchid { get { return new Color(0xDA, 0x70, 0xD6, 0xFF); } }
        public static Color PaleGoldenrod { get { return new Color(0xEE, 0xE8, 0xAA, 0xFF); } }
        public static Color PaleGreen { get { return new Color(0x98, 0xFB, 0x98, 0xFF); } }
        public static Color PaleTurquoise { get { return new Color(0xAF, 0xEE, 0xEE, 0xFF); } }
        public static Color PaleVioletRed { get { return new Color(0xDB, 0x70, 0x93, 0xFF); } }
        public static Color PapayaWhip { get { return new Color(0xFF, 0xEF, 0xD5, 0xFF); } }
        public static Color PeachPuff { get { return new Color(0xFF, 0xDA, 0xB9, 0xFF); } }
        public static Color Peru { get { return new Color(0xCD, 0x85, 0x3F, 0xFF); } }
        public static Color Pink { get { return new Color(0xFF, 0xC0, 0xCB, 0xFF); } }
        public static Color Plum { get { return new Color(0xDD, 0xA0, 0xDD, 0xFF); } }
        public static Color PowderBlue { get { return new Color(0xB0, 0xE0, 0xE6, 0xFF); } }
        public static Color Purple { get { return new Color(0x80, 0x00, 0x80, 0xFF); } }
        public static Color Red { get { return new Color(0xFF, 0x00, 0x00, 0xFF); } }
        public static Color RosyBrown { get { return new Color(0xBC, 0x8F, 0x8F, 0xFF); } }
        public static Color RoyalBlue { get { return new Color(0x41, 0x69, 0xE1, 0xFF); } }
        public static Color SaddleBrown { get { return new Color(0x8B, 0x45, 0x13, 0xFF); } }
        public static Color Salmon { get { return new Color(0xFA, 0x80, 0x72, 0xFF); } }
        public static Color SandyBrown { get { return new Color(0xF4, 0xA4, 0x60, 0xFF); } }
        public static Color SeaGreen { get { return new Color(0x2E, 0x8B, 0x57, 0xFF); } }
        public static Color SeaShell { get { return new Color(0xFF, 0xF5, 0xEE, 0xFF); } }
        public static Color Sienna { get { return new Color(0xA0, 0x52, 0x2D, 0xFF); } }
        public static Color Silver { get { return new Color(0xC0, 0xC0, 0xC0, 0xFF); } }
        public static Color SkyBlue { get { return new Color(0x87, 0xCE, 0xEB, 0xFF); } }
        public static Color SlateBlue { get { return new Color(0x6A, 0x5A, 0xCD, 0xFF); } }
        public static Color SlateGray { get { return new Color(0x70, 0x80, 0x90, 0xFF); } }
        public static Color Snow { get { return new Color(0xFF, 0xFA, 0xFA, 0xFF); } }
        public static Color SpringGreen { get { return new Color(0x00, 0xFF, 0x7F, 0xFF); } }
        public static Color SteelBlue { get { return new Color(0x46, 0x82, 0xB4, 0xFF); } }
        public static Color Tan { get { return new Color(0xD2, 0xB4, 0x8C, 0xFF); } }
        public static Color Teal { get { return new Color(0x00, 0x80, 0x80, 0xFF); } }
        public static Color Thistle { get { return new Color(0xD8, 0xBF, 0xD8, 0xFF); } }
        public static Color Tomato { get { return new Color(0xFF, 0x63, 0x47, 0xFF); } }
        public static Color Turquoise { get { return new Color(0x40, 0xE0, 0xD0, 0xFF); } }
        public static Color Violet { get { return new Color(0xEE, 0x82, 0xEE, 0xFF); } }
        public static Color Wheat { get { return new Color(0xF5, 0xDE, 0xB3, 0xFF); } }
        public static Color White { get { return new Color(0xFF, 0xFF, 0xFF, 0xFF); } }
        public static Color WhiteSmoke { get { return new Color(0xF5, 0xF5, 0xF5, 0xFF); } }
        public static Color Yellow { get { return new Color(0xFF, 0xFF, 0x00, 0xFF); } }
        public static Color YellowGreen { get { return new Color(0x9A, 0xCD, 0x32, 0xFF); } }
    }
}
