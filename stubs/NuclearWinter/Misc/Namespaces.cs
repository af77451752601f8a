// Replacement of NuclearWinter: small helpers (Animation, Drawing, Windows.Forms, Xna).
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.Animation
{
    // Frame-rate independent smoothing toward a target
    public static class Smoothing
    {
        public static float Lerp(float _fValue, float _fTarget, float _fElapsedTime)
        {
            float fAmount = MathHelper.Clamp(_fElapsedTime * 15f, 0f, 1f);
            float fResult = MathHelper.Lerp(_fValue, _fTarget, fAmount);
            return Math.Abs(fResult - _fTarget) < 0.5f ? _fTarget : fResult;
        }
    }
}

namespace NuclearWinter.Drawing
{
    public static class BoxDrawer
    {
        // Nine-slice drawing of a frame texture whose corners are _iCornerSize pixels wide
        public static void DrawBox(SpriteBatch _spriteBatch, Texture2D _tex, Rectangle _rect, int _iCornerSize, Color _color)
        {
            if(_tex == null || _rect.Width <= 0 || _rect.Height <= 0) return;
            int c = Math.Max(0, Math.Min(_iCornerSize, Math.Min(_tex.Width, _tex.Height) / 2));
            int d = Math.Min(c, Math.Min(_rect.Width, _rect.Height) / 2);
            if(c == 0) { _spriteBatch.Draw(_tex, _rect, _color); return; }
            int iTexMid = _tex.Width - 2 * c, iTexMidV = _tex.Height - 2 * c;
            int iMid = _rect.Width - 2 * d, iMidV = _rect.Height - 2 * d;
            int[] aSrcX = { 0, c, _tex.Width - c }, aSrcW = { c, iTexMid, c };
            int[] aSrcY = { 0, c, _tex.Height - c }, aSrcH = { c, iTexMidV, c };
            int[] aDstX = { _rect.X, _rect.X + d, _rect.Right - d }, aDstW = { d, iMid, d };
            int[] aDstY = { _rect.Y, _rect.Y + d, _rect.Bottom - d }, aDstH = { d, iMidV, d };
            for(int y = 0; y < 3; y++)
                for(int x = 0; x < 3; x++)
                {
                    if(aDstW[x] <= 0 || aDstH[y] <= 0 || aSrcW[x] <= 0 || aSrcH[y] <= 0) continue;
                    _spriteBatch.Draw(_tex, new Rectangle(aDstX[x], aDstY[y], aDstW[x], aDstH[y]), new Rectangle(aSrcX[x], aSrcY[y], aSrcW[x], aSrcH[y]), _color);
                }
        }
    }
}

namespace NuclearWinter.Windows.Forms
{
    // Key positions: US-English layout keys to the current layout's keys and back (identity outside of Windows layouts)
    public static class KeyboardLayout
    {
        public static Keys USEnglishToLocal(this Keys _key) { return _key; }
        public static Keys LocalToUSEnglish(this Keys _key) { return _key; }
    }
}

namespace NuclearWinter.Xna
{
    public static class XnaExtensions
    {
        public static Vector2 ToVector2(this Point _point) { return new Vector2(_point.X, _point.Y); }

        public static Rectangle Clip(this Rectangle _rect, Rectangle _bounds) { return Rectangle.Intersect(_rect, _bounds); }

        public static int CeilPowerOfTwo(this int _iValue)
        {
            int iResult = 1;
            while(iResult < _iValue) iResult <<= 1;
            return iResult;
        }
    }
}
