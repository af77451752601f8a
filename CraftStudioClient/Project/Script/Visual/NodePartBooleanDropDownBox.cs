/*
 * Shows a boolean hole of a visual script node as a two-item drop-down: index 0 carries false and
 * index 1 carries true. A selection change sends the value to the editor. Until a value update
 * from elsewhere arrives, updates flagged as the user's own are ignored. When a node piece widget
 * is plugged in, the drop-down is detached, skipped in hit tests and replaced by the piece when
 * drawing.
 */
using System;
using System.Collections.Generic;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace CraftStudio.Project.Script.Visual
{
	class NodePartBooleanDropDownBox : NodePart
	{
		/// <summary>
		/// Set only by the ScriptNodeHoleBoolean constructor. It decides both AcceptsNodePiece and
		/// whether values travel wrapped as type Boolean or as a plain bool of type
		/// BooleanSimpleValue.
		/// </summary>
		bool mbAcceptsNodePiece = false;
		DropDownBox	mDropDownBox;
		/// <summary>
		/// Set after a local change. While set, updates marked as the user's own are dropped so the
		/// box is not reset; the next update not marked as the user's own is applied and clears it.
		/// </summary>
		bool mbWaitingForValueAck;

		public override bool AcceptsNodePiece { get { return mbAcceptsNodePiece; } }

		public NodePartBooleanDropDownBox(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHoleBoolean _holeValue, string _strFalseLabel, string _strTrueLabel)
			: this(_editor, _uiHoleIndex, _holeValue.RawValue, _strFalseLabel, _strTrueLabel)
		{
			mbAcceptsNodePiece = true;
		}

		public NodePartBooleanDropDownBox(VisualScriptEditor _editor, byte _uiHoleIndex, bool _bValue, string _strFalseLabel, string _strTrueLabel)
			: base(_editor, _uiHoleIndex)
		{
			// Each item's Tag holds its bool, and the initial index is 1 for true and 0 for false.
			mDropDownBox = new DropDownBox(Screen, new List<DropDownItem>
			                               {
			                               	new DropDownItem(Screen, _strFalseLabel, false),
			                               	new DropDownItem(Screen, _strTrueLabel, true)
			                               },
			                               _bValue ? 1 : 0);
			mDropDownBox.Parent = this;
			mDropDownBox.ButtonFrame = null;

			mDropDownBox.ChangeHandler = _dropDownBox =>
			{
				bool bValue = (bool)mDropDownBox.SelectedItem.Tag;
				// Requires the part to be parented to a NodeWidget whenever the selection changes.
				var nodeWidget = (NodeWidget)Parent;
				
				if (mbAcceptsNodePiece)
					nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.Boolean, new ScriptNodeHoleBoolean { RawValue = bValue });
				else
					nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, HoleIndex, ScriptNodeHoleType.BooleanSimpleValue, bValue);
				
				mbWaitingForValueAck = true;
			};
			
			UpdateContentSize();
		}

		public override void SetNodePieceWidget(BaseNodeWidget _nodeWidget)
		{
			base.SetNodePieceWidget(_nodeWidget);
			// Detaching the drop-down while a piece is plugged in keeps it out of the widget tree
			// until the piece is removed.
			mDropDownBox.Parent = NodePieceWidget == null ? this : null;
		}

		public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
		{
			if (mbWaitingForValueAck && _bUpdatedByMe)
				return;
			
			bool bValue;
			
			if (mbAcceptsNodePiece)
				bValue = ((ScriptNodeHoleBoolean)_value).RawValue;
			else
				bValue = (bool)_value;
			
			mbWaitingForValueAck = false;
			mDropDownBox.SelectedItemIndex = bValue ? 1 : 0;
		}

		public override void DoLayout(Rectangle _rect)
		{
			base.DoLayout(_rect);
			var rectDrawer = LayoutRect;
			// Widens the drop-down by 10 pixels on each side. It pairs with the 20 subtracted in
			// ComputeEmptyContentSize: a drop-down 120 wide makes the part report 100, and layout
			// hands 120 back.
			rectDrawer.Offset(new Point(-10, 0));
			rectDrawer.Width += 20;
			mDropDownBox.DoLayout(rectDrawer);
		}

		public override void Update(float _fElapsedTime)
		{
			mDropDownBox.Update(_fElapsedTime);
			base.Update(_fElapsedTime);
		}

		public override Widget HitTest(Point _point)
		{
			if (NodePieceWidget != null)
				return base.HitTest(_point);
			// The drop-down gets the first chance at the point; the base hit test is used only if
			// it returns null.
			return mDropDownBox.HitTest(_point) ?? base.HitTest(_point);
		}

		protected override void ComputeEmptyContentSize()
		{
			ContentWidth = mDropDownBox.ContentWidth - 20;
			ContentHeight = 0;
		}

		public override void DrawWithOffset(Point _pOffset)
		{
			// Draws either the drop-down or the plugged piece, never both, then the base part on
			// top.
			if (NodePieceWidget == null)
				mDropDownBox.DrawWithOffset(_pOffset);
			else
				NodePieceWidget.DrawWithOffset(_pOffset);
			
			base.DrawWithOffset(_pOffset);
		}
	}
}
