// Composition d'un portion de node : un texte, un objet, Un ComponentType, un nouveau node, un nouvel input, ...
namespace CraftStudio.Project.Script.Visual
{
	using CraftStudio.i18n;
	using CraftStudioCommon.ProjectData;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	using NuclearWinter.UI;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// A node hole that offers a fixed list of component types in a drop-down. The selected item's
	/// tag string is the value stored in the hole. While a node piece fills the hole, the piece is
	/// drawn and hit-tested instead of the drop-down.
	/// </summary>
	class NodePartComponentType : NodePart
	{
		public override bool AcceptsNodePiece
		{
			get
			{
				return true;
			}
		}

		#region Private fields

		private DropDownBox mDropDownBox;
		/// <summary>
		/// Set when the local user changes the selection. While it is set, updates flagged as
		/// coming from this client are ignored, and it is only cleared by an update not flagged
		/// that way.
		/// </summary>
		private bool mbWaitingForValueAck;

		#endregion
		#region Constructor

		public NodePartComponentType(VisualScriptEditor _editor, byte _uiHoleIndex, ScriptNodeHoleString _componentTypeValue)
			: base(_editor, _uiHoleIndex)
		{
			var dropDownItems = new List<DropDownItem>
			{
				new DropDownItem(this.Screen, VisualScripting.ComponentModelRenderer, "ModelRenderer"),
				new DropDownItem(this.Screen, VisualScripting.ComponentMapRenderer, "MapRenderer"),
				new DropDownItem(this.Screen, VisualScripting.ComponentTextRenderer, "TextRenderer"),
				new DropDownItem(this.Screen, VisualScripting.ComponentPhysics, "Physics"),
				new DropDownItem(this.Screen, VisualScripting.ComponentNetworkSync, "NetworkSync"),
				new DropDownItem(this.Screen, VisualScripting.ComponentCamera, "Camera")
			};
			// The stored raw value is matched against the item tags. An unknown value falls back
			// to the first item, so the box always has a selection.
			var iCurrentItemIndex = dropDownItems.FindIndex(x => (string)x.Tag == _componentTypeValue.RawValue);
			if (iCurrentItemIndex == -1)
				iCurrentItemIndex = 0;

			this.mDropDownBox = new DropDownBox(this.Screen, dropDownItems, iCurrentItemIndex);
			this.mDropDownBox.Parent = this;
			this.mDropDownBox.ButtonFrame = null;
			// Sends the selected tag to the editor for this node id and hole index, then waits for
			// the echo so the box is not reset by its own change.
			this.mDropDownBox.ChangeHandler = _box =>
			{
				var sClassName = (string)this.mDropDownBox.SelectedItem.Tag;
				var nodeWidget = (NodeWidget)this.Parent;
				nodeWidget.Editor.SetNodeHoleValue(nodeWidget.Node.NodeId, this.HoleIndex, ScriptNodeHoleType.FormattedText, new ScriptNodeHoleString { RawValue = sClassName });
				this.mbWaitingForValueAck = true;
			};
			// Called after the drop-down exists, because ComputeEmptyContentSize reads the
			// drop-down's width.
			this.UpdateContentSize();
		}

		#endregion
		#region Methods

		public override void SetNodePieceWidget(BaseNodeWidget _nodeWidget)
		{
			base.SetNodePieceWidget(_nodeWidget);
			// The drop-down is only parented to this part while no piece fills the hole.
			this.mDropDownBox.Parent = this.NodePieceWidget == null ? this : null;
		}

		public override void OnValueUpdated(object _value, bool _bUpdatedByMe)
		{
			if (this.mbWaitingForValueAck && _bUpdatedByMe)
				return;
			this.mbWaitingForValueAck = false;

			var value = (ScriptNodeHoleString)_value;
			// Selects the item whose tag equals the received raw value.
			this.mDropDownBox.SelectedItemIndex = this.mDropDownBox.Items.IndexOf(this.mDropDownBox.Items.First(x => (string)x.Tag == value.RawValue));
		}

		public override void DoLayout(Rectangle _rect)
		{
			base.DoLayout(_rect);

			// On rajoute un peu de marge autour du dropdownbox.
			var rect = this.LayoutRect;
			// Widens the rectangle by 10 pixels on each side; for example, X=100 and W=80 become
			// X=90 and W=100.
			rect.Offset(new Point(-10, 0));
			rect.Width += 20;
			this.mDropDownBox.DoLayout(rect);
		}

		public override void Update(float _fElapsedTime)
		{
			this.mDropDownBox.Update(_fElapsedTime);
			base.Update(_fElapsedTime);
		}

		public override Widget HitTest(Point _point)
		{
			if (this.NodePieceWidget != null)
				return base.HitTest(_point);
			// The drop-down gets the first chance at the point, and the base hit test is used when
			// it returns null.
			return this.mDropDownBox.HitTest(_point) ?? base.HitTest(_point);
		}

		protected override void ComputeEmptyContentSize()
		{
			var font = this.Screen.Style.MediumFont;

			// Subtracts the same 20 pixels that DoLayout adds back, so the drop-down overhangs the
			// part's width.
			this.ContentWidth = this.mDropDownBox.ContentWidth - 20;
			this.ContentHeight = 0;
		}

		public override void DrawWithOffset(Point _pOffset)
		{
			if (this.NodePieceWidget == null)
				this.mDropDownBox.DrawWithOffset(_pOffset);
			else
				this.NodePieceWidget.DrawWithOffset(_pOffset);

			base.DrawWithOffset(_pOffset);
		}

		#endregion
	}
}
