// Replacement of NuclearWinter: layout primitives (Box, AnchoredRect, anchors, directions).
using System;
using Microsoft.Xna.Framework;

namespace NuclearWinter.UI
{
    public enum Anchor
    {
        Center = 0,
        Start,
        End,
        Fill,
        Auto,
        Left = Start,
        Top = Start,
        Min = Start,
        TopLeft = Start,
        CenterLeft = Start,
        Right = End,
        Bottom = End,
        Expand = Fill,
        HorizontalFill = Fill,
    }

    public enum Orientation
    {
        Horizontal,
        Vertical,
    }

    public enum Direction
    {
        Left,
        Right,
        Up,
        Down,
        Next,
        Previous,
        Horizontal = Left,
        Vertical = Up,
    }

    public enum CheckBoxState
    {
        Unchecked,
        Checked,
        Off = Unchecked,
        On = Checked,
    }

    public struct Box
    {
        public int Top;
        public int Right;
        public int Bottom;
        public int Left;

        public int Horizontal { get { return Left + Right; } }
        public int Vertical { get { return Top + Bottom; } }

        public Box(int _iAll) : this(_iAll, _iAll, _iAll, _iAll) { }
        public Box(int _iVertical, int _iHorizontal) : this(_iVertical, _iHorizontal, _iVertical, _iHorizontal) { }
        public Box(int _iTop, int _iRight, int _iBottom, int _iLeft)
        {
            Top = _iTop; Right = _iRight; Bottom = _iBottom; Left = _iLeft;
        }

        internal Rectangle Shrink(Rectangle _rect)
        {
            return new Rectangle(_rect.X + Left, _rect.Y + Top, Math.Max(0, _rect.Width - Horizontal), Math.Max(0, _rect.Height - Vertical));
        }
    }

    public class AnchoredRect
    {
        public int? Left;
        public int? Top;
        public int? Right;
        public int? Bottom;
        public int Width;
        public int Height;

        public AnchoredRect(int? _iLeft, int? _iTop, int? _iRight, int? _iBottom, int _iWidth, int _iHeight)
        {
            Left = _iLeft; Top = _iTop; Right = _iRight; Bottom = _iBottom; Width = _iWidth; Height = _iHeight;
        }

        public static AnchoredRect Full { get { return CreateFull(); } }

        internal bool HasWidth { get { return !(Left.HasValue && Right.HasValue); } }
        internal bool HasHeight { get { return !(Top.HasValue && Bottom.HasValue); } }

        public static AnchoredRect CreateFull() { return new AnchoredRect(0, 0, 0, 0, 0, 0); }
        public static AnchoredRect CreateFull(int _iValue) { return new AnchoredRect(_iValue, _iValue, _iValue, _iValue, 0, 0); }
        public static AnchoredRect CreateFull(int _iLeft, int _iTop, int _iRight, int _iBottom) { return new AnchoredRect(_iLeft, _iTop, _iRight, _iBottom, 0, 0); }
        public static AnchoredRect CreateTopAnchored(int _iLeft, int _iTop, int _iRight, int _iHeight) { return new AnchoredRect(_iLeft, _iTop, _iRight, null, 0, _iHeight); }
        public static AnchoredRect CreateBottomAnchored(int _iLeft, int _iBottom, int _iRight, int _iHeight) { return new AnchoredRect(_iLeft, null, _iRight, _iBottom, 0, _iHeight); }
        public static AnchoredRect CreateLeftAnchored(int _iLeft, int _iTop, int _iBottom, int _iWidth) { return new AnchoredRect(_iLeft, _iTop, null, _iBottom, _iWidth, 0); }
        public static AnchoredRect CreateRightAnchored(int _iRight, int _iTop, int _iBottom, int _iWidth) { return new AnchoredRect(null, _iTop, _iRight, _iBottom, _iWidth, 0); }
        public static AnchoredRect CreateTopLeftAnchored(int _iLeft, int _iTop, int _iWidth, int _iHeight) { return new AnchoredRect(_iLeft, _iTop, null, null, _iWidth, _iHeight); }
        public static AnchoredRect CreateTopRightAnchored(int _iRight, int _iTop, int _iWidth, int _iHeight) { return new AnchoredRect(null, _iTop, _iRight, null, _iWidth, _iHeight); }
        public static AnchoredRect CreateBottomLeftAnchored(int _iLeft, int _iBottom, int _iWidth, int _iHeight) { return new AnchoredRect(_iLeft, null, null, _iBottom, _iWidth, _iHeight); }
        public static AnchoredRect CreateFixed(int _iLeft, int _iTop, int _iWidth, int _iHeight) { return new AnchoredRect(_iLeft, _iTop, null, null, _iWidth, _iHeight); }
        public static AnchoredRect CreateCentered(int _iWidth, int _iHeight) { return new AnchoredRect(null, null, null, null, _iWidth, _iHeight); }

        // Places a rectangle of this anchoring inside _parent
        internal Rectangle Resolve(Rectangle _parent)
        {
            int iX, iW, iY, iH;
            Axis(_parent.X, _parent.Width, Left, Right, Width, out iX, out iW);
            Axis(_parent.Y, _parent.Height, Top, Bottom, Height, out iY, out iH);
            return new Rectangle(iX, iY, iW, iH);
        }

        static void Axis(int _iStart, int _iSize, int? _iMin, int? _iMax, int _iLength, out int _iPos, out int _iOutSize)
        {
            if(_iMin.HasValue && _iMax.HasValue) { _iPos = _iStart + _iMin.Value; _iOutSize = Math.Max(0, _iSize - _iMin.Value - _iMax.Value); }
            else if(_iMin.HasValue) { _iPos = _iStart + _iMin.Value; _iOutSize = _iLength; }
            else if(_iMax.HasValue) { _iPos = _iStart + _iSize - _iMax.Value - _iLength; _iOutSize = _iLength; }
            else { _iPos = _iStart + (_iSize - _iLength) / 2; _iOutSize = _iLength; }
        }
    }
}
