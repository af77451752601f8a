/*
 * Variable-name hole of a visual script node, edited through an embedded edit box with a scope
 * icon at its left edge and a tooltip on hover. Each text insertion or removal is sent to the
 * editor at once and sets an acknowledgement flag. OnValueUpdated uses that flag to ignore the
 * echo of this client's own edit while applying values from elsewhere. Every Update asks the
 * parent node widget for the scope of the current text, and that scope picks both the tooltip text
 * and the icon drawn.
 */
using System;

using NuclearWinter.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Script.Visual
{
    class NodePartVariable : NodePart
    {
        private const int IconSize = 20;
        private const int EditBoxPadding = 10;

        private string mstrValue = null;
        /// <summary>
        /// True after a local edit is sent; only an update not flagged as this client's own clears
        /// it.
        /// </summary>
        private bool mbWaitingForValueAck = false;

        private EditBox mEditBox;
        private Tooltip mTooltip = null;
        private bool mbIsHovered;
        private BaseNodeWidget.VariableScope mScope;

        public NodePartVariable(VisualScriptEditor _editor, byte _uiHoleIndex, string _strValue)
            : base(_editor, _uiHoleIndex)
        {
            mstrValue = _strValue;

            mEditBox = new EditBox(Screen, mstrValue);
            mEditBox.Parent = this;
            mEditBox.TextColor = Screen.Style.DefaultTextColor;
            mEditBox.Padding = new Box(EditBoxPadding, EditBoxPadding);
            mEditBox.Frame = null;
            mEditBox.EnableScrolling = false;
            mEditBox.PlaceholderText = i18n.VisualScripting.VariablePlaceholder;
            mEditBox.TextInsertedHandler = OnTextInserted;
            mEditBox.TextRemovedHandler = OnTextRemoved;

            mTooltip = new Tooltip(Screen, "");
            
            UpdateContentSize();
        }

        private void OnTextInserted(EditBox _editBox, int _iIndex, string _strValue)
        {
            // Applies the insertion to the box's Text to get the value to send; for example,
            // inserting "X" at index 3 of "pos" sends "posX".
            mstrValue = _editBox.Text.Insert(_iIndex, _strValue);
            NodeWidget nodeWidget = (NodeWidget)Parent;
            nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.VariableName, mstrValue);
            mbWaitingForValueAck = true;
        }

        private void OnTextRemoved(EditBox _editBox, int _iIndex, int _iCount)
        {
            // Example: removing 1 character at index 4 of "score" sends "scor".
            mstrValue = _editBox.Text.Remove(_iIndex, _iCount);
            NodeWidget nodeWidget = (NodeWidget)Parent;
            nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.VariableName, mstrValue);
            mbWaitingForValueAck = true;
        }

        public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
        {
            if (mbWaitingForValueAck && _bUpdatedByMe)
            {
                return;
            }
            mbWaitingForValueAck = false;
            mEditBox.Text = (string)_value;
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);

            Rectangle childRect = LayoutRect;
            // Shifts the edit box right by EditBoxPadding and leaves its width unchanged.
            childRect.Offset(new Point(EditBoxPadding, 0));
            int iEditBoxWidth = childRect.Width;
            childRect.Width = iEditBoxWidth;
            mEditBox.DoLayout(childRect);  
            
            // The hit box covers the whole layout rect, including the icon area.
            HitBox = LayoutRect;
        }

        public override void Update(float _fElapsedTime)
        {
            mEditBox.Update(_fElapsedTime);
            // The scope is recomputed every frame, so the icon and tooltip always follow the
            // current text.
            mScope = ((BaseNodeWidget)Parent).GetVariableScope(mEditBox.Text);
            switch (mScope)
            {
                case BaseNodeWidget.VariableScope.Unknown:
                    mTooltip.Text = "Unknown variable";
                    break;
                case BaseNodeWidget.VariableScope.Global:
                    mTooltip.Text = "Global variable";
                    break;
                case BaseNodeWidget.VariableScope.Local:
                    mTooltip.Text = "Local variable";
                    break;
                case BaseNodeWidget.VariableScope.PropertyOfLocal:
                    mTooltip.Text = "Property of local variable";
                    break;
            }
            // The tooltip's display timer runs only while the pointer is over the part.
            mTooltip.EnableDisplayTimer = mbIsHovered;
            mTooltip.Update(_fElapsedTime);

            base.Update(_fElapsedTime);
        }

        public override void OnMouseEnter(Point _hitPoint)
        {
            base.OnMouseEnter(_hitPoint);
            mbIsHovered = true;
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            base.OnMouseOut(_hitPoint);
            mbIsHovered = false;
            // Also stopped here, so the tooltip is cut off at once rather than on the next Update.
            mTooltip.EnableDisplayTimer = false;
        }

        public override Widget HitTest(Point _point)
        {
            return mEditBox.HitTest(_point) ?? base.HitTest(_point);
        }

        protected override void ComputeEmptyContentSize()
        {
            // The width is never below EditBoxPadding + IconSize = 30. For example, if
            // Padding.Horizontal is 20, text 50 pixels wide gives max(10, 50) + 20 = 70, and empty
            // text gives max(10, 0) + 20 = 30.
            ContentWidth = Math.Max(EditBoxPadding, mEditBox.TextWidth + mEditBox.Padding.Horizontal - IconSize) + IconSize;
        }

        public override void DrawWithOffset(Point _pOffset)
        {
            mEditBox.DrawWithOffset(_pOffset);
            Texture2D iconTexture = Editor.UnknownVariableMarker;
            // Local and PropertyOfLocal have their own markers; Global and Unknown both keep the
            // unknown-variable marker.
            switch (mScope)
            {
                case BaseNodeWidget.VariableScope.Local:
                    iconTexture = Editor.LocalVariableMarker;
                    break;
                case BaseNodeWidget.VariableScope.PropertyOfLocal:
                    iconTexture = Editor.PropertyVariableMarker;
                    break;
                default:
            		// Do nothing
            	break;
            }
            // Subtracting EditBoxPadding, which is half of IconSize, from the centre line places
            // the icon vertically around the rect's middle.
            Screen.Game.SpriteBatch.Draw(iconTexture, new Vector2(LayoutRect.Left + _pOffset.X, LayoutRect.Center.Y + _pOffset.Y - EditBoxPadding), Color.White);
            base.DrawWithOffset(_pOffset);
        }

        protected override void DrawHovered()
        {
            mTooltip.Draw();
        }
    }
}
