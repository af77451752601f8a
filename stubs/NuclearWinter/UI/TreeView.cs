// Replacement of NuclearWinter: TreeView (nodes, expand/collapse, selection, check boxes, indicators, hover action buttons, drag and drop).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NuclearWinter.UI
{
    public class TreeViewIndicator
    {
        public string Text;
        public Texture2D Icon;
        public Texture2D Frame;
        public int FrameCornerSize = 5;
        public object Tag;

        public TreeViewIndicator(Screen _screen, string _strText, Texture2D _iconTex, object _tag = null)
        {
            Text = _strText ?? "";
            Icon = _iconTex;
            Tag = _tag;
        }
    }

    // Child nodes: adding a node sets its Parent to the owner (null for a tree's root nodes), removing it clears it
    public class TreeViewNodeList : Collection<TreeViewNode>
    {
        readonly TreeViewNode mOwner;

        internal TreeViewNodeList(TreeViewNode _owner) { mOwner = _owner; }

        public void AddRange(IEnumerable<TreeViewNode> _nodes) { foreach(var node in _nodes.ToList()) Add(node); }

        protected override void InsertItem(int _iIndex, TreeViewNode _node)
        {
            base.InsertItem(_iIndex, _node);
            _node.Parent = mOwner;
        }

        protected override void SetItem(int _iIndex, TreeViewNode _node)
        {
            if(this[_iIndex].Parent == mOwner) this[_iIndex].Parent = null;
            base.SetItem(_iIndex, _node);
            _node.Parent = mOwner;
        }

        protected override void RemoveItem(int _iIndex)
        {
            var node = this[_iIndex];
            base.RemoveItem(_iIndex);
            if(node.Parent == mOwner) node.Parent = null;
        }

        protected override void ClearItems()
        {
            foreach(var node in this) if(node.Parent == mOwner) node.Parent = null;
            base.ClearItems();
        }
    }

    public class TreeViewNode
    {
        public TreeView TreeView { get; private set; }
        public Screen Screen { get { return TreeView.Screen; } }
        public string Text;
        public Texture2D Icon;
        public object Tag;
        public TreeViewNode Parent;
        public TreeViewNodeList Children { get; private set; }
        public List<TreeViewIndicator> Indicators { get; private set; }
        public bool Collapsed;
        public bool DisplayAsContainer;
        public CheckBoxState CheckBoxState;

        public TreeViewNode(TreeView _treeView, string _strText, object _tag) : this(_treeView, _strText, null, _tag) { }

        public TreeViewNode(TreeView _treeView, string _strText, Texture2D _iconTex, object _tag)
        {
            TreeView = _treeView;
            Text = _strText ?? "";
            Icon = _iconTex;
            Tag = _tag;
            Children = new TreeViewNodeList(this);
            Indicators = new List<TreeViewIndicator>();
        }

        public void ReplaceChildren(List<TreeViewNode> _lChildren)
        {
            Children.Clear();
            Children.AddRange(_lChildren);
        }

        internal bool IsContainer { get { return DisplayAsContainer || Children.Count > 0; } }
    }

    public class TreeView : Widget
    {
        public TreeViewNodeList Nodes { get; private set; }
        public List<Button> ActionButtons { get; private set; }
        TreeViewNode mSelectedNode;
        public TreeViewNode SelectedNode { get { return mSelectedNode; } set { mSelectedNode = value; mbScrollToSelection = value != null; } }
        public TreeViewNode HoveredNode { get; private set; }
        public bool HasCheckBoxes;
        public bool CheckBoxCascading;
        public Scrollbar Scrollbar { get; private set; }

        public Action<TreeView> SelectHandler;
        public Action<TreeView> HoverHandler;
        public Action<TreeView> ValidateHandler;
        public Action<TreeView> RemoveHandler;
        public Func<TreeViewNode, TreeViewNode, int, bool> DragNDropHandler;
        public Func<TreeViewNode, CheckBoxState, bool> NodeCheckStateChangedHandler;

        struct VisibleNode { public TreeViewNode Node; public int Depth; }
        List<VisibleNode> mlVisibleNodes = new List<VisibleNode>();
        bool mbScrollToSelection;
        TreeViewNode mPressedNode;
        Point mDragStart;
        bool mbDragging;
        TreeViewNode mDropParent;
        int miDropIndex = -1;
        int miDropLineY;

        public override bool CanFocus { get { return true; } }

        public TreeView(Screen _screen) : base(_screen)
        {
            Nodes = new TreeViewNodeList(null);
            ActionButtons = new List<Button>();
            Scrollbar = new Scrollbar(this);
            mPadding = new Box(10);
        }

        public void SuspendLayout() { }
        public void ResumeLayout() { RebuildVisibleNodes(); }

        int NodeHeight { get { return Math.Min(30, Screen.Style.DefaultButtonHeight); } }
        int Indent { get { return Screen.Style.TreeViewIndent; } }

        void RebuildVisibleNodes()
        {
            mlVisibleNodes.Clear();
            AddVisible(Nodes, null, 0);
            if(HoveredNode != null && !mlVisibleNodes.Any(x => x.Node == HoveredNode)) HoveredNode = null;
        }

        void AddVisible(IList<TreeViewNode> _lNodes, TreeViewNode _parent, int _iDepth)
        {
            foreach(var node in _lNodes)
            {
                node.Parent = _parent;
                mlVisibleNodes.Add(new VisibleNode { Node = node, Depth = _iDepth });
                if(!node.Collapsed) AddVisible(node.Children, node, _iDepth + 1);
                else FixParents(node);
            }
        }

        static void FixParents(TreeViewNode _node)
        {
            foreach(var child in _node.Children) { child.Parent = _node; FixParents(child); }
        }

        Rectangle Area { get { return Padding.Shrink(LayoutRect); } }

        Rectangle NodeRect(int _iIndex)
        {
            var area = Area;
            return new Rectangle(area.X, area.Y + _iIndex * NodeHeight - (int)Scrollbar.LerpOffset, area.Width - (Scrollbar.Max > 0 ? 12 : 0), NodeHeight);
        }

        int IndexAt(Point _point)
        {
            var area = Area;
            if(!area.Contains(_point)) return -1;
            int iIndex = (_point.Y - area.Y + (int)Scrollbar.LerpOffset) / NodeHeight;
            return iIndex < mlVisibleNodes.Count ? iIndex : -1;
        }

        Rectangle ArrowRect(int _iIndex)
        {
            var rect = NodeRect(_iIndex);
            return new Rectangle(rect.X + mlVisibleNodes[_iIndex].Depth * Indent, rect.Y, 20, rect.Height);
        }

        Rectangle CheckBoxRect(int _iIndex)
        {
            var arrow = ArrowRect(_iIndex);
            return HasCheckBoxes ? new Rectangle(arrow.Right, arrow.Y, 24, arrow.Height) : new Rectangle(arrow.Right, arrow.Y, 0, arrow.Height);
        }

        void LayoutActionButtons()
        {
            int iIndex = mlVisibleNodes.FindIndex(x => x.Node == HoveredNode);
            if(iIndex < 0) return;
            var rect = NodeRect(iIndex);
            int iX = rect.Right - ActionButtons.Sum(x => x.ContentWidth);
            foreach(var button in ActionButtons)
            {
                button.Parent = this;
                button.DoLayout(new Rectangle(iX, rect.Y, button.ContentWidth, rect.Height));
                iX += button.ContentWidth;
            }
        }

        //----------------------------------------------------------------------
        public override Widget HitTest(Point _point)
        {
            var hit = base.HitTest(_point);
            if(hit != null && HoveredNode != null && mPressedNode == null)
            {
                var button = ActionButtons.FirstOrDefault(x => x.LayoutRect.Contains(_point));
                if(button != null) return button;
            }
            return hit;
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if(Scrollbar.IsDragging) { Scrollbar.OnMouseMove(Area, _hitPoint); return; }
            if(mPressedNode != null && DragNDropHandler != null)
            {
                if(!mbDragging && (Math.Abs(_hitPoint.Y - mDragStart.Y) > 5 || Math.Abs(_hitPoint.X - mDragStart.X) > 5)) mbDragging = true;
                if(mbDragging) ComputeDropTarget(_hitPoint);
                return;
            }
            int iIndex = IndexAt(_hitPoint);
            var hovered = iIndex >= 0 ? mlVisibleNodes[iIndex].Node : null;
            if(hovered != HoveredNode)
            {
                HoveredNode = hovered;
                if(hovered != null && HoverHandler != null) HoverHandler(this);
            }
            LayoutActionButtons();
        }

        void ComputeDropTarget(Point _point)
        {
            var area = Area;
            int iY = _point.Y - area.Y + (int)Scrollbar.LerpOffset;
            int iIndex = iY / NodeHeight;
            if(iY < 0 || iIndex >= mlVisibleNodes.Count)
            {
                mDropParent = null;
                miDropIndex = Nodes.Count;
                miDropLineY = area.Y + mlVisibleNodes.Count * NodeHeight - (int)Scrollbar.LerpOffset;
                return;
            }
            var target = mlVisibleNodes[iIndex].Node;
            int iWithin = iY - iIndex * NodeHeight;
            if(iWithin > NodeHeight / 4 && iWithin < NodeHeight * 3 / 4 && !IsSelfOrDescendant(target, mPressedNode))
            {
                mDropParent = target;
                miDropIndex = target.Children.Count;
                miDropLineY = -1;
                return;
            }
            bool bAfter = iWithin >= NodeHeight / 2;
            mDropParent = target.Parent;
            var siblings = mDropParent != null ? mDropParent.Children : Nodes;
            miDropIndex = siblings.IndexOf(target) + (bAfter ? 1 : 0);
            miDropLineY = area.Y + (iIndex + (bAfter ? 1 : 0)) * NodeHeight - (int)Scrollbar.LerpOffset;
        }

        static bool IsSelfOrDescendant(TreeViewNode _node, TreeViewNode _ancestor)
        {
            for(var node = _node; node != null; node = node.Parent) if(node == _ancestor) return true;
            return false;
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            if(mPressedNode != null || LayoutRect.Contains(_hitPoint)) return;
            HoveredNode = null;
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            Screen.Focus(this);
            if(_iButton == Screen.Game.InputMgr.PrimaryMouseButton && Scrollbar.OnMouseDown(Area, _hitPoint)) return true;
            int iIndex = IndexAt(_hitPoint);
            if(iIndex < 0) return true;
            var node = mlVisibleNodes[iIndex].Node;
            if(node.IsContainer && ArrowRect(iIndex).Contains(_hitPoint)) { node.Collapsed = !node.Collapsed; RebuildVisibleNodes(); return true; }
            if(HasCheckBoxes && CheckBoxRect(iIndex).Contains(_hitPoint)) { ToggleCheck(node); return true; }
            if(_iButton == Screen.Game.InputMgr.PrimaryMouseButton || _iButton == Screen.Game.InputMgr.SecondaryMouseButton)
            {
                Select(node);
                if(_iButton == Screen.Game.InputMgr.PrimaryMouseButton) { mPressedNode = node; mDragStart = _hitPoint; mbDragging = false; }
            }
            return true;
        }

        void Select(TreeViewNode _node)
        {
            mSelectedNode = _node;
            if(SelectHandler != null) SelectHandler(this);
        }

        void ToggleCheck(TreeViewNode _node)
        {
            var newState = _node.CheckBoxState == CheckBoxState.Checked ? CheckBoxState.Unchecked : CheckBoxState.Checked;
            if(NodeCheckStateChangedHandler != null && !NodeCheckStateChangedHandler(_node, newState)) return;
            SetCheckState(_node, newState);
        }

        void SetCheckState(TreeViewNode _node, CheckBoxState _state)
        {
            _node.CheckBoxState = _state;
            if(!CheckBoxCascading) return;
            foreach(var child in _node.Children) SetCheckState(child, _state);
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            Scrollbar.IsDragging = false;
            var pressed = mPressedNode;
            mPressedNode = null;
            if(!mbDragging || pressed == null) return;
            mbDragging = false;
            var parent = mDropParent;
            int iIndex = miDropIndex;
            miDropIndex = -1;
            if(parent != null && IsSelfOrDescendant(parent, pressed)) return;
            var oldSiblings = pressed.Parent != null ? pressed.Parent.Children : Nodes;
            if(oldSiblings == (parent != null ? parent.Children : Nodes) && oldSiblings.IndexOf(pressed) < iIndex) iIndex--;
            if(DragNDropHandler(pressed, parent, iIndex))
            {
                oldSiblings.Remove(pressed);
                var newSiblings = parent != null ? parent.Children : Nodes;
                newSiblings.Insert(Math.Max(0, Math.Min(iIndex, newSiblings.Count)), pressed);
                pressed.Parent = parent;
                RebuildVisibleNodes();
            }
        }

        protected internal override bool OnMouseDoubleClick(Point _hitPoint)
        {
            int iIndex = IndexAt(_hitPoint);
            if(iIndex < 0) return false;
            var node = mlVisibleNodes[iIndex].Node;
            if(ValidateHandler != null && node == mSelectedNode) ValidateHandler(this);
            else if(node.IsContainer) { node.Collapsed = !node.Collapsed; RebuildVisibleNodes(); }
            return true;
        }

        protected internal override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            if(Scrollbar.Max > 0) Scrollbar.OnMouseWheel(_iDelta);
            else base.OnMouseWheel(_hitPoint, _iDelta);
        }

        protected internal override void OnKeyPress(Keys _key)
        {
            int iIndex = mlVisibleNodes.FindIndex(x => x.Node == mSelectedNode);
            switch(_key)
            {
                case Keys.Up: if(iIndex > 0) Select(mlVisibleNodes[iIndex - 1].Node); break;
                case Keys.Down: if(iIndex + 1 < mlVisibleNodes.Count) Select(mlVisibleNodes[iIndex + 1].Node); break;
                case Keys.Left:
                    if(mSelectedNode == null) break;
                    if(mSelectedNode.IsContainer && !mSelectedNode.Collapsed) { mSelectedNode.Collapsed = true; RebuildVisibleNodes(); }
                    else if(mSelectedNode.Parent != null) Select(mSelectedNode.Parent);
                    break;
                case Keys.Right: if(mSelectedNode != null && mSelectedNode.Collapsed) { mSelectedNode.Collapsed = false; RebuildVisibleNodes(); } break;
                case Keys.Enter: if(mSelectedNode != null && ValidateHandler != null) ValidateHandler(this); break;
                case Keys.Delete: if(mSelectedNode != null && RemoveHandler != null) RemoveHandler(this); break;
                case Keys.Space: if(HasCheckBoxes && mSelectedNode != null) ToggleCheck(mSelectedNode); break;
                default: base.OnKeyPress(_key); break;
            }
        }

        public override void Update(float _fElapsedTime)
        {
            RebuildVisibleNodes();
            if(mPressedNode == null && Screen.HoveredWidget != this && !ActionButtons.Contains(Screen.HoveredWidget as Button)) HoveredNode = null;
            if(mbScrollToSelection)
            {
                mbScrollToSelection = false;
                int iIndex = mlVisibleNodes.FindIndex(x => x.Node == mSelectedNode);
                if(iIndex >= 0)
                {
                    int iY = iIndex * NodeHeight;
                    if(iY < Scrollbar.Offset) Scrollbar.Offset = iY;
                    else if(iY + NodeHeight > Scrollbar.Offset + Area.Height) Scrollbar.Offset = iY + NodeHeight - Area.Height;
                }
            }
            Scrollbar.Update(_fElapsedTime, mlVisibleNodes.Count * NodeHeight - Area.Height);
            foreach(var button in ActionButtons) button.Update(_fElapsedTime);
        }

        //----------------------------------------------------------------------
        public override void Draw()
        {
            if(Screen.Style.ListViewStyle.ListViewFrame != null) Screen.DrawBox(Screen.Style.ListViewStyle.ListViewFrame, LayoutRect, Screen.Style.ListViewStyle.ListViewFrameCornerSize, Color.White);
            RebuildVisibleNodes();
            var area = Area;
            var font = Screen.Style.MediumFont;
            Screen.PushScissorRectangle(area);
            for(int i = 0; i < mlVisibleNodes.Count; i++)
            {
                var node = mlVisibleNodes[i].Node;
                var rect = NodeRect(i);
                if(rect.Bottom < area.Y || rect.Y > area.Bottom) continue;
                if(node == mSelectedNode) Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, rect, Screen.Style.DefaultLinkColor * (HasFocus ? 0.25f : 0.15f));
                else if(node == HoveredNode) Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, rect, Color.Black * 0.05f);
                if(mbDragging && node == mDropParent && miDropLineY < 0) Screen.Game.DrawRect(new Vector2(rect.X, rect.Y), new Vector2(rect.Right, rect.Bottom), Screen.Style.DefaultLinkColor, 2);

                var arrow = ArrowRect(i);
                if(node.IsContainer)
                {
                    TextDrawer.Draw(Screen, font, node.Collapsed ? "+" : "-", arrow, Anchor.Center, Screen.Style.DefaultTextColor);
                }
                int iX = arrow.Right;
                if(HasCheckBoxes)
                {
                    var check = CheckBoxRect(i);
                    var tex = node.CheckBoxState == CheckBoxState.Checked ? Screen.Style.CheckBoxChecked : Screen.Style.CheckBoxUnchecked;
                    var box = new Rectangle(check.X + 2, check.Center.Y - 9, 18, 18);
                    Screen.Game.DrawRect(new Vector2(box.X, box.Y), new Vector2(box.Right, box.Bottom), Screen.Style.DefaultTextColor * 0.6f, 1);
                    if(tex != null) Screen.Game.SpriteBatch.Draw(tex, box, Color.White);
                    if(node.CheckBoxState == CheckBoxState.Checked) Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(box.X + 4, box.Y + 4, 10, 10), Screen.Style.DefaultTextColor * 0.8f);
                    iX = check.Right;
                }
                if(node.Icon != null)
                {
                    Screen.Game.SpriteBatch.Draw(node.Icon, new Rectangle(iX + 2, rect.Center.Y - node.Icon.Height / 2, node.Icon.Width, node.Icon.Height), Color.White);
                    iX += node.Icon.Width + 6;
                }
                TextDrawer.Draw(Screen, font, node.Text, new Rectangle(iX, rect.Y, Math.Max(0, rect.Right - iX), rect.Height), Anchor.Start, Screen.Style.DefaultTextColor);

                int iRight = rect.Right - 4;
                if(node == HoveredNode && mPressedNode == null) { LayoutActionButtons(); foreach(var button in ActionButtons) button.Draw(); iRight -= ActionButtons.Sum(x => x.ContentWidth); }
                foreach(var indicator in node.Indicators)
                    iRight = ListViewCellIndicator.Draw(Screen, indicator.Frame, indicator.FrameCornerSize, indicator.Icon, indicator.Text, iRight, rect, 4);
            }
            if(mbDragging && miDropLineY >= 0) Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(area.X, miDropLineY - 1, area.Width, 3), Screen.Style.DefaultLinkColor);
            Screen.PopScissorRectangle();
            Scrollbar.Draw(area);
        }
    }
}
