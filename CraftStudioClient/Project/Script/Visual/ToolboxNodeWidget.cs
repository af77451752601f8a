/*
 * Node template in the visual-script toolbox that the user drags into the editor to create a node.
 * A press records its point; moving more than 10 pixels on either axis while editing is allowed
 * starts a drag. DrawFocused shows the dragged copy with an insertion mark, and release creates
 * the node. On drop, a statement node first looks for a node widget to attach to, and a piece node
 * then looks for a hole. A node with no target snaps to a 32-pixel grid. Attaching happens in the
 * CreateNode callback, once the new node's id is known.
 */
using System;
using Microsoft.Xna.Framework;
using NuclearWinter;
using NuclearWinter.UI;

namespace CraftStudio.Project.Script.Visual
{
    internal class ToolboxNodeWidget : BaseNodeWidget
    {
        public ToolboxNodeWidget(VisualScriptEditor _editor, CraftStudioCommon.ProjectData.ScriptNodeData _nodeData) : base(_editor, _nodeData)
        {
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            // The hit box covers only the content size from the layout's top-left, so a point
            // outside it makes HitTest return null.
            HitBox = new Rectangle(LayoutRect.X, LayoutRect.Y, ContentWidth, ContentHeight);
        }

        public override Widget HitTest(Point _pPoint)
        {
            if (!HitBox.Contains(_pPoint))
                return null;
            return this;
        }

        #region Drag
        private bool mbIsMouseDown;
        private Point mMouseDownPoint;
        private bool mbIsDragging;
        private Point mMouseDragPoint;

        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if (_iButton != Screen.Game.InputMgr.PrimaryMouseButton)
                return false;
            // Only the primary button counts. A press alone never creates anything; the drag
            // starts only after the movement threshold is crossed.
            Screen.Focus(this);
            mbIsMouseDown = true;
            mMouseDownPoint = _hitPoint;
            return true;
        }

        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if (_iButton == Screen.Game.InputMgr.PrimaryMouseButton)
            {
                mbIsMouseDown = false;
                if (mbIsDragging)
                {
                    mbIsDragging = false;
                    // Nothing is created unless editing is allowed and the release point lies over
                    // the editor.
                    if (Editor.CanEdit && Editor.HitTest(_hitPoint) != null)
                    {
                        // The node goes where the widget's top-left lands after the drag. Widget
                        // at (100,50), press at (110,60), release at (400,300) gives (390,290),
                        // which is then turned into node coordinates.
                        Point createInEditor = new Point(LayoutRect.X - mMouseDownPoint.X + _hitPoint.X,
                            LayoutRect.Y - mMouseDownPoint.Y + _hitPoint.Y);
                        createInEditor = Editor.TransformPointScreenToNode(createInEditor);
                        // uint.MaxValue means no attach target, and 255 below means no piece hole.
                        uint attachToNodeId = uint.MaxValue;
                        bool attachAsChild = false;
                        if (NodeData.NodeTypeInfo.CanBeUsedAsStatement)
                        {
                            Point mouseDragOffset = new Point(
                                mMouseDragPoint.X - mMouseDownPoint.X, 
                                mMouseDragPoint.Y - mMouseDownPoint.Y);
                            // The test point uses the last drag point, as DrawFocused does, so the
                            // drop attaches where the mark was shown.
                            Point testAttachPoint = new Point(LayoutRect.X + mouseDragOffset.X, LayoutRect.Y + mouseDragOffset.Y);
                            NodeWidget attachableWidget = FindAttachableNodeWidget(testAttachPoint, out attachAsChild);
                            if (attachableWidget != null)
                                attachToNodeId = attachableWidget.Node.NodeId;
                        }
                        byte attachPieceHoleIndex = 255;
                        // A piece hole is tried only if no statement target was found, the same
                        // priority DrawFocused uses for its marks.
                        if (attachToNodeId == uint.MaxValue && NodeData.NodeTypeInfo.CanBeUsedAsPiece)
                        {
                            NodePart attachablePart = FindAttachableNodePart(mMouseDragPoint);
                            if (attachablePart != null)
                            {
                                attachToNodeId = ((NodeWidget)attachablePart.ParentNodeWidget).Node.NodeId;
                                attachPieceHoleIndex = attachablePart.HoleIndex;
                            }
                        }
                        // Snap to grid
                        if (attachToNodeId == uint.MaxValue)
                        {
                            // X snaps to the nearest multiple of 32, halves rounding away from
                            // zero: 47 becomes 32, 48 becomes 64. Y uses the same grid shifted by
                            // 8: 30 gives 22/32 = 0.69, rounded to 1, so 32 + 8 = 40.
                            createInEditor = new Point(
                                (int)(Math.Round((double)(createInEditor.X / 32f), 0, MidpointRounding.AwayFromZero) * 32),
                                (int)(Math.Round((double)((createInEditor.Y - 8) / 32f), 0, MidpointRounding.AwayFromZero) * 32) + 8);
                        }
                        Editor.CreateNode(createInEditor, NodeData, delegate(ushort _uiTicketId, uint _uiNodeId)
                        {
                            // With a hole index the new node is plugged in as a piece; otherwise
                            // it attaches as a statement, as a child or not as found.
                            if (attachToNodeId != uint.MaxValue)
                            {
                                if (attachPieceHoleIndex == 255)
                                    Editor.AttachNode(_uiNodeId, attachToNodeId, attachAsChild);
                                else
                                    Editor.AttachNodePiece(_uiNodeId, attachToNodeId, attachPieceHoleIndex);
                            }
                            // Focus moves to the new node's widget.
                            Screen.Focus(Editor.NodeWidgetsById[_uiNodeId]);
                        });
                    }
                }
            }
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if (mbIsMouseDown)
            {
                if (Editor.CanEdit && !mbIsDragging)
                {
                    // The 10-pixel threshold keeps a plain click from becoming a drag.
                    if (Math.Abs(_hitPoint.Y - mMouseDownPoint.Y) > 10 ||
                        Math.Abs(_hitPoint.X - mMouseDownPoint.X) > 10)
                    {
                        mbIsDragging = true;
                    }
                }
                // The drag point updates on every move while the button is held, even before the
                // drag starts.
                mMouseDragPoint = _hitPoint;
            }
        }

        protected override void DrawFocused()
        {
            // The preview appears only during a drag while editing is allowed. The dragged copy is
            // drawn offset by the mouse's movement.
            if (Editor.CanEdit && mbIsDragging)
            {
                Point mouseDragOffset = new Point(
                    mMouseDragPoint.X - mMouseDownPoint.X,
                    mMouseDragPoint.Y - mMouseDownPoint.Y);
                DrawWithOffset(mouseDragOffset);
                Point testAttachPoint = new Point(LayoutRect.X + mouseDragOffset.X, LayoutRect.Y + mouseDragOffset.Y);
                bool insertionMarkDrawn = false;
                if (NodeData.NodeTypeInfo.CanBeUsedAsStatement)
                {
                    bool attachAsChild;
                    NodeWidget attachableWidget = FindAttachableNodeWidget(testAttachPoint, out attachAsChild);
                    if (attachableWidget != null)
                    {
                        // A red mark shows where the statement would be inserted; when it is
                        // drawn, no piece outline follows.
                        Screen.Game.SpriteBatch.Draw(Editor.NodeInsertionMark, attachableWidget.GetInsertionMarkPosition(attachAsChild), Color.Red);
                        insertionMarkDrawn = true;
                    }
                }
                if (!insertionMarkDrawn)
                {
                    if (NodeData.NodeTypeInfo.CanBeUsedAsPiece)
                    {
                        NodePart attachablePart = FindAttachableNodePart(mMouseDragPoint);
                        if (attachablePart != null)
                        {
                            Rectangle attachRect = attachablePart.LayoutRect;
                            // The hole's rect is widened by 5 pixels on each side before being
                            // outlined.
                            attachRect.Inflate(5, 0);
                            Screen.DrawBox(Editor.PieceInsertionMark, attachRect, 15, Color.White);
                            insertionMarkDrawn = true;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
