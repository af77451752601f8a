// Replacement of NuclearWinter: ListView (columns, rows, cells, indicators, selection, hover action buttons, drag and drop).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public class ListViewCellIndicator
    {
        public string Text;
        public Texture2D Icon;
        public Texture2D Frame;
        public int FrameCornerSize = 5;
        public object Tag;

        public ListViewCellIndicator(Screen _screen, string _strText, Texture2D _iconTex, object _tag = null)
        {
            Text = _strText ?? "";
            Icon = _iconTex;
            Tag = _tag;
        }

        internal static int Draw(Screen _screen, Texture2D _frame, int _iCornerSize, Texture2D _icon, string _strText, int _iRight, Rectangle _rowRect, int _iVerticalPadding)
        {
            var font = _screen.Style.SmallFont ?? _screen.Style.MediumFont;
            int iWidth = (_icon != null ? _icon.Width : 0) + (_strText.Length > 0 && font != null ? (int)font.MeasureString(_strText).X + 10 : 0) + 6;
            var rect = new Rectangle(_iRight - iWidth, _rowRect.Y + _iVerticalPadding, iWidth, Math.Max(0, _rowRect.Height - _iVerticalPadding * 2));
            if(_frame != null) _screen.DrawBox(_frame, rect, _iCornerSize, Color.White);
            int iX = rect.X + 3;
            if(_icon != null) { _screen.Game.SpriteBatch.Draw(_icon, new Rectangle(iX, rect.Center.Y - _icon.Height / 2, _icon.Width, _icon.Height), Color.White); iX += _icon.Width; }
            if(_strText.Length > 0) TextDrawer.Draw(_screen, font, _strText, new Rectangle(iX, rect.Y, rect.Right - iX, rect.Height), Anchor.Center, _screen.Style.DefaultTextColor);
            return rect.X - 4;
        }
    }

    public abstract class ListViewCell
    {
        public ListView ListView { get; private set; }
        public string Text;
        public Color Color;
        public Texture2D Image;
        public List<ListViewCellIndicator> Indicators { get; private set; }

        protected ListViewCell(ListView _listView)
        {
            ListView = _listView;
            Color = _listView.TextColor;
            Indicators = new List<ListViewCellIndicator>();
        }

        internal abstract void Draw(Rectangle _rect, Anchor _anchor);

        internal void DrawIndicators(Rectangle _rect)
        {
            int iRight = _rect.Right;
            foreach(var indicator in Indicators)
                iRight = ListViewCellIndicator.Draw(ListView.Screen, indicator.Frame, indicator.FrameCornerSize, indicator.Icon, indicator.Text, iRight, _rect, ListView.Style.IndicatorVerticalPadding);
        }
    }

    public class ListViewTextCell : ListViewCell
    {
        public ListViewTextCell(ListView _listView, string _strText) : base(_listView) { Text = _strText ?? ""; }

        internal override void Draw(Rectangle _rect, Anchor _anchor)
        {
            var anchor = _anchor == Anchor.Fill || _anchor == Anchor.Auto ? Anchor.Start : _anchor;
            TextDrawer.Draw(ListView.Screen, ListView.Screen.Style.MediumFont, Text ?? "", _rect, anchor, Color);
            DrawIndicators(_rect);
        }
    }

    public class ListViewImageCell : ListViewCell
    {
        public ListViewImageCell(ListView _listView, Texture2D _image, int _iPadding = 0) : base(_listView)
        {
            Image = _image;
            Color = Color.White;
        }

        internal override void Draw(Rectangle _rect, Anchor _anchor)
        {
            if(Image != null) ListView.Screen.Game.SpriteBatch.Draw(Image, new Rectangle(_rect.Center.X - Image.Width / 2, _rect.Center.Y - Image.Height / 2, Image.Width, Image.Height), Color);
            DrawIndicators(_rect);
        }
    }

    public class ListViewRow
    {
        public ListViewCell[] Cells { get; private set; }
        public object Tag;

        public ListViewRow(ListViewCell[] _aCells, object _tag)
        {
            Cells = _aCells;
            Tag = _tag;
        }
    }

    internal class ListViewColumn
    {
        public string Header;
        public int Width;
        public Anchor Anchor;
    }

    public class ListView : Widget
    {
        internal List<ListViewColumn> Columns { get; private set; }
        public List<ListViewRow> Rows { get; private set; }
        public List<Button> ActionButtons { get; private set; }
        public int ActionButtonsColumn = -1;
        public bool DisplayColumnHeaders = true;
        public bool MergeColumns;
        public bool SelectFocusedRow = true;
        public int ColSpacing;
        public string NewRowText;
        public Color TextColor;
        public ListViewStyle Style;
        public Scrollbar Scrollbar { get; private set; }

        ListViewRow mSelectedRow;
        public ListViewRow SelectedRow { get { return mSelectedRow != null && Rows.Contains(mSelectedRow) ? mSelectedRow : null; } set { mSelectedRow = value; mFocusedRow = value; } }
        ListViewRow mFocusedRow;
        public ListViewRow FocusedRow { get { return mFocusedRow; } set { mFocusedRow = value; if(SelectFocusedRow) mSelectedRow = value; } }
        public ListViewRow HoveredRow { get; private set; }
        public int SelectedRowIndex { get { return SelectedRow != null ? Rows.IndexOf(SelectedRow) : -1; } }

        public Action<ListView> SelectHandler;
        public Action<ListView> HoverHandler;
        public Action<ListView> ValidateHandler;
        public Action<ListView> NewRowClickedHandler;
        public Func<ListViewRow, int, bool> DragNDropHandler;

        bool mbNewRowHovered;
        Button mHoveredActionButton;
        Button mPressedActionButton;
        ListViewRow mDraggedRow;
        Point mDragStart;
        bool mbDragging;
        int miDropIndex = -1;

        public override bool CanFocus { get { return true; } }

        public ListView(Screen _screen) : base(_screen)
        {
            Columns = new List<ListViewColumn>();
            Rows = new List<ListViewRow>();
            ActionButtons = new List<Button>();
            TextColor = _screen.Style.DefaultTextColor;
            Style = _screen.Style.ListViewStyle.Clone();
            Scrollbar = new Scrollbar(this);
            mPadding = new Box(10);
        }

        public void AddColumn(string _strHeader, int _iWidth, Anchor _anchor = Anchor.Center)
        {
            Columns.Add(new ListViewColumn { Header = _strHeader ?? "", Width = _iWidth, Anchor = _anchor });
        }

        int RowStride { get { return Style.RowHeight + Style.RowSpacing; } }
        Rectangle RowsArea
        {
            get
            {
                var inner = Padding.Shrink(LayoutRect);
                int iHeader = DisplayColumnHeaders ? Style.RowHeight : 0;
                return new Rectangle(inner.X, inner.Y + iHeader, inner.Width, Math.Max(0, inner.Height - iHeader));
            }
        }

        Rectangle RowRect(int _iIndex)
        {
            var area = RowsArea;
            return new Rectangle(area.X, area.Y + _iIndex * RowStride - (int)Scrollbar.LerpOffset, area.Width - (Scrollbar.Max > 0 ? 12 : 0), Style.RowHeight);
        }

        List<Rectangle> ColumnRects(Rectangle _rowRect)
        {
            var lRects = new List<Rectangle>();
            int iFixed = Columns.Sum(x => x.Width) + ColSpacing * Math.Max(0, Columns.Count - 1);
            int iExpandCount = Columns.Count(x => x.Anchor == Anchor.Fill);
            int iExtra = Math.Max(0, _rowRect.Width - iFixed);
            if(iExpandCount == 0 && Columns.Count > 0) iExpandCount = -1;
            int iX = _rowRect.X;
            for(int i = 0; i < Columns.Count; i++)
            {
                int iWidth = Columns[i].Width;
                if(iExpandCount > 0 && Columns[i].Anchor == Anchor.Fill) iWidth += iExtra / iExpandCount;
                else if(iExpandCount < 0 && i == Columns.Count - 1) iWidth += iExtra;
                lRects.Add(new Rectangle(iX, _rowRect.Y, iWidth, _rowRect.Height));
                iX += iWidth + ColSpacing;
            }
            return lRects;
        }

        int RowIndexAt(Point _point)
        {
            var area = RowsArea;
            if(!area.Contains(_point)) return -1;
            return (_point.Y - area.Y + (int)Scrollbar.LerpOffset) / RowStride;
        }

        Rectangle ActionButtonsRect(int _iRow)
        {
            var row = RowRect(_iRow);
            var columns = ColumnRects(row);
            int iColumn = ActionButtonsColumn >= 0 && ActionButtonsColumn < columns.Count ? ActionButtonsColumn : columns.Count - 1;
            int iRight = iColumn >= 0 ? columns[iColumn].Right : row.Right;
            if(iColumn == columns.Count - 1) iRight = row.Right;
            iRight -= Style.ActionButtonsRightPadding;
            int iWidth = ActionButtons.Sum(x => x.ContentWidth);
            return new Rectangle(iRight - iWidth, row.Y, iWidth, row.Height);
        }

        void LayoutActionButtons()
        {
            if(HoveredRow == null) return;
            var rect = ActionButtonsRect(Rows.IndexOf(HoveredRow));
            int iX = rect.X;
            foreach(var button in ActionButtons)
            {
                button.Parent = this;
                button.DoLayout(new Rectangle(iX, rect.Y, button.ContentWidth, rect.Height));
                iX += button.ContentWidth;
            }
        }

        //----------------------------------------------------------------------
        public override void OnMouseMove(Point _hitPoint)
        {
            if(mDraggedRow != null && DragNDropHandler != null)
            {
                if(!mbDragging && (Math.Abs(_hitPoint.Y - mDragStart.Y) > 5 || Math.Abs(_hitPoint.X - mDragStart.X) > 5)) mbDragging = true;
                if(mbDragging)
                {
                    var area = RowsArea;
                    miDropIndex = Math.Max(0, Math.Min(Rows.Count, (_hitPoint.Y - area.Y + (int)Scrollbar.LerpOffset + RowStride / 2) / RowStride));
                }
                return;
            }
            if(Scrollbar.IsDragging) { Scrollbar.OnMouseMove(RowsArea, _hitPoint); return; }
            UpdateHover(_hitPoint);
        }

        void UpdateHover(Point _point)
        {
            int iIndex = LayoutRect.Contains(_point) ? RowIndexAt(_point) : -1;
            var hovered = iIndex >= 0 && iIndex < Rows.Count ? Rows[iIndex] : null;
            mbNewRowHovered = NewRowText != null && iIndex == Rows.Count;
            if(hovered != HoveredRow)
            {
                HoveredRow = hovered;
                if(hovered != null && HoverHandler != null) HoverHandler(this);
            }
            LayoutActionButtons();
            mHoveredActionButton = HoveredRow != null ? ActionButtons.FirstOrDefault(x => x.LayoutRect.Contains(_point)) : null;
        }

        public override Widget HitTest(Point _point)
        {
            var hit = base.HitTest(_point);
            if(hit != null && HoveredRow != null && mDraggedRow == null)
            {
                var button = ActionButtons.FirstOrDefault(x => x.LayoutRect.Contains(_point));
                if(button != null) return button;
            }
            return hit;
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            if(mDraggedRow != null || LayoutRect.Contains(_hitPoint)) return;
            HoveredRow = null;
            mbNewRowHovered = false;
            mHoveredActionButton = null;
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            Screen.Focus(this);
            if(_iButton == Screen.Game.InputMgr.PrimaryMouseButton && Scrollbar.OnMouseDown(RowsArea, _hitPoint)) return true;
            UpdateHover(_hitPoint);
            if(_iButton != Screen.Game.InputMgr.PrimaryMouseButton) return false;
            if(mHoveredActionButton != null) { mPressedActionButton = mHoveredActionButton; return true; }
            if(HoveredRow != null)
            {
                mDraggedRow = HoveredRow;
                mDragStart = _hitPoint;
                mbDragging = false;
            }
            return true;
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            Scrollbar.IsDragging = false;
            if(mPressedActionButton != null)
            {
                var button = mPressedActionButton;
                mPressedActionButton = null;
                if(button.LayoutRect.Contains(_hitPoint)) button.Click();
                return;
            }
            if(mbDragging && mDraggedRow != null)
            {
                var row = mDraggedRow;
                int iIndex = miDropIndex;
                mDraggedRow = null;
                mbDragging = false;
                miDropIndex = -1;
                int iOld = Rows.IndexOf(row);
                if(iIndex > iOld) iIndex--;
                if(iIndex != iOld && iIndex >= 0 && DragNDropHandler(row, iIndex))
                {
                    Rows.Remove(row);
                    Rows.Insert(Math.Min(iIndex, Rows.Count), row);
                }
                return;
            }
            mDraggedRow = null;
            if(!LayoutRect.Contains(_hitPoint)) return;
            if(DisplayColumnHeaders && _hitPoint.Y < RowsArea.Y)
            {
                var inner = Padding.Shrink(LayoutRect);
                var columns = ColumnRects(new Rectangle(inner.X, inner.Y, inner.Width, Style.RowHeight));
                int iColumn = columns.FindIndex(x => x.Contains(_hitPoint));
                if(iColumn >= 0) SortByColumn(iColumn);
                return;
            }
            int iRow = RowIndexAt(_hitPoint);
            if(iRow >= 0 && iRow < Rows.Count)
            {
                mSelectedRow = mFocusedRow = Rows[iRow];
                if(SelectHandler != null) SelectHandler(this);
            }
            else if(NewRowText != null && iRow == Rows.Count && NewRowClickedHandler != null) NewRowClickedHandler(this);
        }

        // Clicking a column header sorts the rows by that column's text (clicking again reverses the order)
        int miSortColumn = -1;
        bool mbSortDescending;
        void SortByColumn(int _iColumn)
        {
            mbSortDescending = miSortColumn == _iColumn && !mbSortDescending;
            miSortColumn = _iColumn;
            Func<ListViewRow, string> key = x => _iColumn < x.Cells.Length && x.Cells[_iColumn] != null ? x.Cells[_iColumn].Text ?? "" : "";
            var lSorted = mbSortDescending ? Rows.OrderByDescending(key, StringComparer.CurrentCultureIgnoreCase).ToList() : Rows.OrderBy(key, StringComparer.CurrentCultureIgnoreCase).ToList();
            Rows.Clear();
            Rows.AddRange(lSorted);
        }

        protected internal override bool OnMouseDoubleClick(Point _hitPoint)
        {
            int iRow = RowIndexAt(_hitPoint);
            if(iRow >= 0 && iRow < Rows.Count && Rows[iRow] == SelectedRow && ValidateHandler != null) { ValidateHandler(this); return true; }
            return false;
        }

        protected internal override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            if(Scrollbar.Max > 0) Scrollbar.OnMouseWheel(_iDelta);
            else base.OnMouseWheel(_hitPoint, _iDelta);
        }

        protected internal override void OnKeyPress(Keys _key)
        {
            int iIndex = mFocusedRow != null ? Rows.IndexOf(mFocusedRow) : -1;
            if(_key == Keys.Down || _key == Keys.Up)
            {
                int iNew = Math.Max(0, Math.Min(Rows.Count - 1, iIndex + (_key == Keys.Down ? 1 : -1)));
                if(iNew < 0 || iNew >= Rows.Count || iNew == iIndex) return;
                FocusedRow = Rows[iNew];
                if(SelectFocusedRow && SelectHandler != null) SelectHandler(this);
            }
            else if(_key == Keys.Enter && SelectedRow != null && ValidateHandler != null) ValidateHandler(this);
            else base.OnKeyPress(_key);
        }

        public override void Update(float _fElapsedTime)
        {
            if(HoveredRow != null && !Rows.Contains(HoveredRow)) HoveredRow = null;
            if(mDraggedRow == null && Screen.HoveredWidget != this && !ActionButtons.Contains(Screen.HoveredWidget as Button)) { HoveredRow = null; mbNewRowHovered = false; }
            int iRowCount = Rows.Count + (NewRowText != null ? 1 : 0);
            Scrollbar.Update(_fElapsedTime, iRowCount * RowStride - RowsArea.Height);
            foreach(var button in ActionButtons) button.Update(_fElapsedTime);
        }

        //----------------------------------------------------------------------
        public override void Draw()
        {
            if(Style.ListViewFrame != null) Screen.DrawBox(Style.ListViewFrame, LayoutRect, Style.ListViewFrameCornerSize, Color.White);
            var inner = Padding.Shrink(LayoutRect);
            var font = Screen.Style.MediumFont;
            if(DisplayColumnHeaders)
            {
                var header = new Rectangle(inner.X, inner.Y, inner.Width, Style.RowHeight);
                var columns = ColumnRects(header);
                for(int i = 0; i < Columns.Count; i++)
                {
                    TextDrawer.Draw(Screen, font, Columns[i].Header, new Rectangle(columns[i].X + Style.CellHorizontalPadding, columns[i].Y, columns[i].Width - Style.CellHorizontalPadding * 2, columns[i].Height), Anchor.Start, TextColor);
                }
            }

            var area = RowsArea;
            Screen.PushScissorRectangle(area);
            for(int iRow = 0; iRow < Rows.Count; iRow++)
            {
                var row = Rows[iRow];
                var rowRect = RowRect(iRow);
                if(rowRect.Bottom < area.Y || rowRect.Y > area.Bottom) continue;
                bool bSelected = row == SelectedRow;
                if(bSelected || row == HoveredRow)
                {
                    var frame = bSelected ? Style.SelectedCellFrame : null;
                    if(frame != null) Screen.DrawBox(frame, rowRect, Style.CellCornerSize, Color.White);
                    else Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, rowRect, (bSelected ? Screen.Style.DefaultLinkColor : Color.Black) * (bSelected ? 0.2f : 0.05f));
                }
                var columns = ColumnRects(rowRect);
                for(int iCol = 0; iCol < Math.Min(columns.Count, row.Cells.Length); iCol++)
                {
                    var cell = row.Cells[iCol];
                    if(cell == null) continue;
                    var cellRect = columns[iCol];
                    cell.Draw(new Rectangle(cellRect.X + Style.CellHorizontalPadding, cellRect.Y, Math.Max(0, cellRect.Width - Style.CellHorizontalPadding * 2), cellRect.Height), Columns[iCol].Anchor);
                }
                if(row == HoveredRow && mDraggedRow == null)
                {
                    LayoutActionButtons();
                    foreach(var button in ActionButtons) button.Draw();
                }
            }
            if(NewRowText != null)
            {
                var newRowRect = RowRect(Rows.Count);
                if(mbNewRowHovered) Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, newRowRect, Color.Black * 0.05f);
                TextDrawer.Draw(Screen, font, NewRowText, newRowRect, Anchor.Center, TextColor * (mbNewRowHovered ? 1f : 0.6f));
            }
            if(mbDragging && miDropIndex >= 0)
            {
                var dropRect = RowRect(miDropIndex);
                Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(dropRect.X, dropRect.Y - 2, dropRect.Width, 3), Screen.Style.DefaultLinkColor);
            }
            Screen.PopScissorRectangle();
            Scrollbar.Draw(area);
        }

        protected internal override void DrawHovered()
        {
            if(mHoveredActionButton != null) mHoveredActionButton.DrawHovered();
        }
    }
}
