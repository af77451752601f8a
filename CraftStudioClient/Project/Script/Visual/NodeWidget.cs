/*
 * Handles a visual-script node on the editor canvas: it places itself from its stored node
 * position and turns mouse and key input into editor calls. A press raises the node and records
 * the pointer. Moves shift Node.Position by the pointer delta, and the first move also detaches
 * the node from the part or node holding it. On release the node is attached as a statement, or
 * else as a piece, or else snapped to a grid. DrawFocused runs the same attachment search so the
 * mark drawn during a drag shows where a release would land.
 */
namespace CraftStudio.Project.Script.Visual
{
	using CraftStudioCommon;
	using CraftStudioCommon.ProjectData;
	using Microsoft.Xna.Framework;
	using NuclearWinter.UI;
	using System;
	using Keys = System.Windows.Forms.Keys;


	// une node
	class NodeWidget : BaseNodeWidget
	{
		#region Constants

		/// <summary>
		/// Added to both X and Y of the source position, in node coordinates, to place a duplicated
		/// string.
		/// </summary>
		public const int DuplicatedNodeOffset = 24;

		#endregion
		#region Private fields

		// True si le bouton souris est baissé.
		private bool mbIsMouseDown = false;

		// position de la souris au point de référence de l'origine de dragage.
		private Point mPreviousPoint;

		#endregion
		#region Public properties

		public ScriptNode	Node { get; private set; }
		public bool			IsDragging { get; private set; }

		#endregion
		#region Constructor

		public NodeWidget(VisualScriptEditor _editor, ScriptNode _node)
			: base(_editor, _node.Data)
		{
			this.Node = _node;
		}

		#endregion
		#region Methods

		public override void DoLayout(Rectangle _rect)
		{
			// Only a node whose parent is the editor uses its own stored position. A node nested
			// in another node or in a part is laid out at the origin of the rectangle its parent
			// passes in.
			if (this.Parent == this.Editor)
			{
				var position = this.Editor.TransformPointNodeToViewport(this.Node.Position);
				this.LayoutRect = new Rectangle(_rect.X + position.X, _rect.Y + position.Y, this.ContentWidth, this.ContentHeight);
			}
			else
			{
				this.LayoutRect = new Rectangle(_rect.X, _rect.Y, this.ContentWidth, this.ContentHeight);
			}
			this.LayoutParts();

			this.LayoutAttachedNodes();

			// Hit boxes are set up last, after the parts and attached nodes have their rectangles.
			this.SetupHitBoxes();
		}

		protected override bool OnMouseDown(Point _hitPoint, int _iButton)
		{
			if (_iButton != this.Screen.Game.InputMgr.PrimaryMouseButton)
				return false;

			this.Screen.Focus(this);

			this.mbIsMouseDown = true;
			this.mPreviousPoint = _hitPoint;

			if (this.Editor.CanEdit)
			{
				this.Editor.RaiseNodeWidget(this);
				// The node's current on-screen location is stored back as its position, so a drag
				// starts from where the node is drawn, including when it is nested.
				this.Node.Position = this.Editor.TransformPointScreenToNode(this.LayoutRect.Location);
				this.Editor.SetNodePosition(this.Node.NodeId, this.Node.Position);
			}
			return true;
		}

		protected override void OnMouseUp(Point _hitPoint, int _iButton)
		{
			if (_iButton != this.Screen.Game.InputMgr.PrimaryMouseButton)
				return;

			this.mbIsMouseDown = false;
			if (this.Editor.CanEdit && this.IsDragging)
			{
				var bDidAttachment = false;
				// A statement target is searched first; a piece target is only tried when no
				// statement attachment was made.
				if (this.NodeData.NodeTypeInfo.CanBeUsedAsStatement)
				{
					var bInsertBefore = false;
					var attachableNodeWidget = this.FindAttachableNodeWidget(this.LayoutRect.Location, out bInsertBefore);
					if (attachableNodeWidget != null)
					{
						this.Editor.AttachNode(this.Node.NodeId, attachableNodeWidget.Node.NodeId, bInsertBefore);
						bDidAttachment = true;
					}
				}

				if (!bDidAttachment && this.NodeData.NodeTypeInfo.CanBeUsedAsPiece)
				{
					// The piece search uses the last pointer position, while the statement search
					// uses the node's top-left corner.
					var attachablePart = this.FindAttachableNodePart(this.mPreviousPoint);
					if (attachablePart != null)
					{
						this.Editor.AttachNodePiece(this.Node.NodeId, ((NodeWidget)attachablePart.ParentNodeWidget).Node.NodeId, attachablePart.HoleIndex);
						bDidAttachment = true;
					}
				}

				// Si on a ni trouvé une node à laquelle attacher la node, ni une part d'une node pour attacher la node : bouger la node seule.
				if (!bDidAttachment)
				{
					// Snaps X to multiples of 32 and Y to multiples of 32 plus 8. For example,
					// X=47 gives 47/32≈1.47, which rounds to 1, so X becomes 32. Y=61 gives
					// (61-8)/32≈1.66, which rounds to 2, so Y becomes 2*32+8=72.
					this.Node.Position = new Point(
						(int)(Math.Round(this.Node.Position.X / 32.0f, 0, MidpointRounding.AwayFromZero) * 32),
						(int)(Math.Round((this.Node.Position.Y - 8) / 32.0f, 0, MidpointRounding.AwayFromZero) * 32) + 8);
					this.Editor.SetNodePosition(this.Node.NodeId, this.Node.Position);
				}
			}

			this.IsDragging = false;
		}

		public override void OnMouseMove(Point _hitPoint)
		{
			if (this.mbIsMouseDown)
			{
				if (this.Editor.CanEdit)
				{
					// Adds the pointer delta since the last event to the stored position.
					this.Node.Position = new Point(this.Node.Position.X - this.mPreviousPoint.X + _hitPoint.X, this.Node.Position.Y - this.mPreviousPoint.Y + _hitPoint.Y);
					this.Editor.SetNodePosition(this.Node.NodeId, this.Node.Position);
					if (!this.IsDragging)
					{
						this.IsDragging = true;
						// When a top-level node starts dragging, the node beneath it, if any, has
						// its current on-screen location stored as its own position.
						if (this.BeneathNodeWidget != null && this.Parent == this.Editor)
						{
							var nodeWidget = (NodeWidget)this.BeneathNodeWidget;
							nodeWidget.Node.Position = this.Editor.TransformPointScreenToNode(nodeWidget.LayoutRect.Location);
							this.Editor.SetNodePosition(nodeWidget.Node.NodeId, nodeWidget.Node.Position);
						}

						// A node sitting in a part is detached as a piece. A node under another
						// node is detached as a string starting and ending at itself.
						if (this.Parent is NodePart)
						{
							this.Editor.DetachNodePiece(this.Node.NodeId);
						}
						else if (this.Parent is NodeWidget)
						{
							this.Editor.DetachNodeString(this.Node.NodeId, this.Node.NodeId);
						}
					}
				}
				// Updated even without edit rights, so each delta is always measured from the
				// latest event.
				this.mPreviousPoint = _hitPoint;
			}
		}

		internal void ApplyScrollOffset(int _iOffset)
		{
			if (this.IsDragging)
			{
				// Shifts the drag reference point by the scroll amount, so the next delta stays in
				// step with the scrolled content.
				mPreviousPoint.Y += _iOffset;
			}
		}

		protected override void OnOSKeyPress(Keys _key)
		{
			var bIsShortcutKeyDown = this.Screen.Game.InputMgr.IsShortcutKeyDown();
			if (_key == Keys.Delete && this.Editor.CanEdit)
			{
				// A piece node is first detached from its hole, then deleted as a one-node string.
				if (this.Parent is NodePart)
				{
					this.Editor.DetachNodePiece(this.Node.NodeId);
				}

				this.Editor.DeleteNodeString(this.Node.NodeId, this.Node.NodeId);
			}
			else if (bIsShortcutKeyDown && _key == Keys.D)
			{
				this.Editor.DuplicateNodeString(new Point(this.Node.Position.X + DuplicatedNodeOffset, this.Node.Position.Y + DuplicatedNodeOffset), this.Node.NodeId, this.Node.NodeId,
					(_uiTicketId, _uiFirstNewNodeId) =>
					{
						// Once the editor reports the id of the first new node, focus moves to
						// that copy.
						this.Screen.Focus(this.Editor.NodeWidgetsById[_uiFirstNewNodeId]);
					});
			}
			else
			{
				base.OnOSKeyPress(_key);
			}
		}

		protected override void DrawFocused()
		{
			base.DrawFocused();

			// Repeats the order of OnMouseUp: statement first, then piece, so at most one mark is
			// drawn.
			if (this.Editor.CanEdit && this.IsDragging)
			{
				var bDidAttachment = false;
				if (this.NodeData.NodeTypeInfo.CanBeUsedAsStatement)
				{
					var bInsertBefore = false;
					var attachableNodeWidget = this.FindAttachableNodeWidget(this.LayoutRect.Location, out bInsertBefore);
					if (attachableNodeWidget != null)
					{
						this.Screen.Game.SpriteBatch.Draw(this.Editor.NodeInsertionMark, attachableNodeWidget.GetInsertionMarkPosition(bInsertBefore), Color.Red);
						bDidAttachment = true;
					}
				}

				if (!bDidAttachment && this.NodeData.NodeTypeInfo.CanBeUsedAsPiece)
				{
					var attachableNodePart = this.FindAttachableNodePart(this.mPreviousPoint);
					if (attachableNodePart != null)
					{
						var rect = attachableNodePart.LayoutRect;
						// Widens the part rectangle by 5 pixels on each side for the highlight
						// box.
						rect.Inflate(5, 0);
						this.Screen.DrawBox(this.Editor.PieceInsertionMark, rect, 15, Color.White);
						bDidAttachment = true;
					}
				}
			}
		}

		#endregion
	}
}
