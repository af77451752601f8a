/*
 * Shows an editable text value inside a visual script node and sends every edit through the editor
 * right away. It hosts its own EditBox and passes layout, update, hit testing and drawing on to
 * it. While an edit is pending, updates made by this client are ignored so the box is not
 * rewritten.
 */
using System;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;

namespace CraftStudio.Project.Script.Visual {
	class NodePartStringValue : NodePart {
		private string mstrValue;
		private bool mbWaitingForValueAck;
		private EditBox mEditBox;

		public NodePartStringValue(VisualScriptEditor _editor, byte _uiHoleIndex, string _strValue, string _strPlaceholderText) : base(_editor, _uiHoleIndex) {
			mstrValue = _strValue;
			mEditBox = new EditBox(Screen, mstrValue);
			mEditBox.Parent = this;
			mEditBox.TextColor = Screen.Style.DefaultTextColor;
			mEditBox.Padding = new Box(10, 10);
			mEditBox.Frame = null;
			mEditBox.EnableScrolling = false;
			mEditBox.PlaceholderText = _strPlaceholderText;
			mEditBox.TextInsertedHandler = OnTextInserted;
			mEditBox.TextRemovedHandler = OnTextRemoved;
			UpdateContentSize();
		}

		private void OnTextInserted(EditBox _editBox, int _iIndex, string _strValue) {
			// The new text is built by applying the insertion to the box's current text, so "abc"
			// with "X" at index 1 sends "aXbc".
			mstrValue = _editBox.Text.Insert(_iIndex, _strValue);
			var nodeWidget = (NodeWidget)Parent;
			nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.String, mstrValue);
			mbWaitingForValueAck = true;
		}

		private void OnTextRemoved(EditBox _editBox, int _iIndex, int _iCount) {
			mstrValue = _editBox.Text.Remove(_iIndex, _iCount);
			var nodeWidget = (NodeWidget)Parent;
			nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.String, mstrValue);
			mbWaitingForValueAck = true;
		}

		public override void OnValueUpdated(object _value, bool _bUpdatedByMe) {
			// While an edit is pending, echoes of this client's own change are ignored; an update
			// from anyone else clears the flag and replaces the text.
			if(mbWaitingForValueAck) {
				if(_bUpdatedByMe) {
					return;
				}
			}
			mbWaitingForValueAck = false;
			mEditBox.Text = (string)_value;
		}

		public override void DoLayout(Rectangle _rect) {
			base.DoLayout(_rect);
			Rectangle editboxRect = LayoutRect;
			// The edit box is shifted 10 left and widened by 20, so it reaches 10 past each side
			// of the part.
			editboxRect.Offset(new Point(-10, 0));
			editboxRect.Width += 20;
			mEditBox.DoLayout(editboxRect);
		}

		public override void Update(float _fElapsedTime) {
			mEditBox.Update(_fElapsedTime);
			base.Update(_fElapsedTime);
		}

		public override Widget HitTest(Point _point) {
			return mEditBox.HitTest(_point) ?? base.HitTest(_point);
		}

		protected override void ComputeEmptyContentSize() {
			// The 20 subtracted here matches the 20 added in DoLayout, with a minimum of 10 for
			// empty text.
			ContentWidth = Math.Max(10, mEditBox.TextWidth + mEditBox.Padding.Horizontal - 20);
		}

		public override void DrawWithOffset(Point _pOffset) {
			mEditBox.DrawWithOffset(_pOffset);
			base.DrawWithOffset(_pOffset);
		}
	}
}
