// Replacement of NuclearWinter: the UI style (textures, fonts, sizes) and UIFont.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    public class UIFont
    {
        public SpriteFont SpriteFont { get; private set; }
        public int LineSpacing;
        public int YOffset;

        public UIFont(SpriteFont _spriteFont, int _iLineSpacing, int _iYOffset)
        {
            SpriteFont = _spriteFont;
            LineSpacing = _iLineSpacing;
            YOffset = _iYOffset;
        }

        public Vector2 MeasureString(string _strText)
        {
            return SpriteFont.MeasureString(_strText ?? "");
        }

        public static implicit operator SpriteFont(UIFont _font)
        {
            return _font == null ? null : _font.SpriteFont;
        }
    }

    public class ListViewStyle
    {
        public int RowHeight = 40;
        public int RowSpacing = 0;
        public int CellHorizontalPadding = 10;
        public int ActionButtonsRightPadding = 0;
        public int IndicatorVerticalPadding = 5;
        public Texture2D ListViewFrame;
        public int ListViewFrameCornerSize = 10;
        public int CellCornerSize = 10;
        public Texture2D SelectedCellFrame;

        public ListViewStyle Clone() { return (ListViewStyle)MemberwiseClone(); }
    }

    public class NotebookStyle
    {
        public Texture2D TabClose;
        public int TabCornerSize = 10;
    }

    public class TextAreaStyle
    {
        public UIFont Font;
        public Color KeywordColor = Color.Blue;
        public Color StringColor = Color.DarkRed;
        public Color NumberColor = Color.DarkRed;
        public Color CustomKeywordColor = Color.Teal;
        public bool KeywordBold;
        public bool CustomKeywordBold;
        public string[] CustomKeywords = new string[0];

        public TextAreaStyle() { }
    }

    public class Style
    {
        public UIFont SmallFont;
        public UIFont MediumFont;
        public UIFont ParagraphFont;
        public UIFont LargeFont;
        public UIFont ExtraLargeFont;

        public Color DefaultTextColor = Color.Black;
        public Color DefaultLinkColor = Color.Blue;
        public int DefaultButtonHeight = 40;

        public Texture2D Panel;
        public int PanelCornerSize = 10;
        public int PopupFrameCornerSize = 30;
        public Color PopupBackgroundFadeColor = Color.Black * 0.4f;

        public Box LabelPadding = new Box(5);

        public int ButtonCornerSize = 10;
        public int ButtonVerticalPadding = 0;
        public int ButtonHorizontalPadding = 10;
        public Texture2D ButtonFrame;
        public Texture2D ButtonDownFrame;
        public Texture2D ButtonHoverOverlay;
        public Texture2D ButtonFocusOverlay;
        public Texture2D ButtonDownOverlay;

        public int RadioButtonCornerSize = 10;
        public int RadioButtonFrameOffset = 5;
        public Texture2D ButtonFrameLeft;
        public Texture2D ButtonDownFrameLeft;
        public Texture2D ButtonFrameMiddle;
        public Texture2D ButtonDownFrameMiddle;
        public Texture2D ButtonFrameRight;
        public Texture2D ButtonDownFrameRight;

        public Texture2D EditBoxFrame;
        public int EditBoxCornerSize = 15;
        public Texture2D EditBoxHoverOverlay;
        public Color EditBoxTextColor = Color.Black;
        public Box EditBoxPadding = new Box(10);

        public Texture2D TooltipFrame;
        public int TooltipCornerSize = 10;

        public Texture2D DropDownBoxEntryHoverOverlay;
        public Box DropDownBoxPadding = new Box(10);
        public Box DropDownBoxTextPadding = new Box(5);
        public Texture2D DropDownArrow;

        public Texture2D CheckBoxChecked;
        public Texture2D CheckBoxUnchecked;
        public Texture2D CheckBoxFrame;
        public Texture2D CheckBoxFrameHover;

        public Texture2D VerticalScrollbar;
        public int VerticalScrollbarCornerSize = 5;

        public int SplitterSize = 12;
        public Texture2D SplitterFrame;
        public int SplitterFrameCornerSize = 6;
        public Texture2D SplitterCollapseArrow;
        public Texture2D SplitterDragHandle;

        public Texture2D TextAreaFrame;
        public Box TextAreaPadding = new Box(15);
        public Texture2D TextAreaGutterFrame;
        public int TextAreaGutterCornerSize = 15;
        public int TextAreaScissorOffset = 6;

        public Texture2D RichTextAreaFrame;
        public Box RichTextAreaPadding = new Box(15);
        public int RichTextAreaIndentOffset = 20;
        public int RichTextAreaScissorOffset = 6;

        public int SliderHandleSize = 20;
        public Texture2D SpinningWheel;

        public int TreeViewIndent = 25;

        public ListViewStyle ListViewStyle = new ListViewStyle();
        public NotebookStyle NotebookStyle = new NotebookStyle();

        public Style() { }
    }
}
