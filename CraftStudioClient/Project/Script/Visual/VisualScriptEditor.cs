/*
 * Shows a script's nodes as a pannable worksheet of node widgets and keeps that widget tree in
 * step with the script model. NodeWidgetsById maps each node id to its widget. RootNodeWidgets
 * holds the widgets parented directly to the editor; the others hang under their parent's child,
 * beneath or hole links. The On* handlers apply model events to this tree, and the internal
 * methods send edit requests through the project client, but only when a script is loaded and
 * editing is allowed. Panning moves a target offset that a smoothed offset follows each Update,
 * and every node↔viewport↔screen transform uses the smoothed one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using NuclearWinter;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.Xna;

namespace CraftStudio.Project.Script.Visual
{
    /// <summary>
    /// Visual flavor of a script editor. This can be embedded anywhere within an existing layout.
    /// </summary>
    class VisualScriptEditor : Widget
    {
        /// <summary>
        /// Source of the script model, the edit permission, the project client and the toolbox that
        /// this editor works with.
        /// </summary>
        private ScriptTab mScriptTab;

        public bool CanEdit { get { return mScriptTab.CanEditAsset; } }

        // assets
        public Texture2D EventNodeFrame;
        /// <summary>
        /// These frame and marker textures, like EventNodeFrame above, are loaded once by the
        /// constructor; Draw here renders only mBackdrop and never any of them.
        /// </summary>
        public Texture2D StatementNodeFrame;
        public Texture2D BlockNodeFrame;
        public Texture2D CommentBlockNodeFrame;
        public Texture2D PieceNodeFrame;
        public Texture2D FocusedEventNodeFrame;
        public Texture2D FocusedStatementNodeFrame;
        public Texture2D FocusedBlockNodeFrame;
        public Texture2D FocusedPieceNodeFrame;
        public Texture2D HoveredEventNodeFrame;
        public Texture2D HoveredStatementNodeFrame;
        public Texture2D HoveredBlockNodeFrame;
        public Texture2D HoveredPieceNodeFrame;
        public Texture2D NodeInsertionMark;
        public Texture2D PieceInsertionMark;
        public Texture2D AcceptsPieceMark;
        public Texture2D UnknownVariableMarker;
        public Texture2D LocalVariableMarker;
        public Texture2D GlobalVariableMarker;
        public Texture2D PropertyVariableMarker;

        // variables
        public Dictionary<uint, NodeWidget> NodeWidgetsById { get; private set; }

        /// <summary>
        /// Set by SetNodePosition and compared in OnNodePositionUpdated; the all-ones value is the
        /// same "none" marker the script model uses for absent child, down and piece ids.
        /// </summary>
        public uint LastMovedNodeId = unchecked((uint)-1); //< to be checked should we wait for the node position reply because we don't want to allow movement while a node is being moved
        /// <summary>
        /// True from a SetNodePosition request until a position update arrives for LastMovedNodeId;
        /// updates for any other node leave it set.
        /// </summary>
        public bool IsWaitingForPositionAck = false;

        /// <summary>
        /// List order is draw order: Draw walks it forwards, HitTest walks it backwards, and
        /// RaiseNodeWidget moves a tree to the end so it draws last and is hit first.
        /// </summary>
        public List<NodeWidget> RootNodeWidgets { get; private set; }
        /// <summary>
        /// Half the layout size, refreshed at the start of each Draw; DoLayout's transforms
        /// therefore use the value from the most recent Draw, which is zero before the first one.
        /// </summary>
        private Vector2 mvViewportCenter;
        /// <summary>
        /// Target pan offset in node units; it is the negative of the node point shown at the
        /// viewport center, which is why ClampToViewport negates the extents.
        /// </summary>
        protected Vector2 mvOffset;
        protected Vector2 mvLerpOffset; //< for interpolation, slow.
        /// <summary>
        /// DragView is entered only from OnMouseDown and left only by releasing miDragMouseButton;
        /// while it is set, further presses are ignored.
        /// </summary>
        private VisualScriptAction mAction;
        /// <summary>
        /// -1 means no drag button is recorded; otherwise it holds the button that started the
        /// drag.
        /// </summary>
        private int miDragMouseButton = -1;
        /// <summary>
        /// Last mouse position in widget coordinates; each move adds the delta from it to the
        /// offset while dragging.
        /// </summary>
        private Point mPreviousPoint;

        private Texture2D mBackdrop;
        /// <summary>
        /// Node-space point under the viewport's top-left corner, used to scroll the tiled backdrop
        /// with the view.
        /// </summary>
        private Point mWorksheetOrigin;
        /// <summary>
        /// Screen rectangle covering all root node stacks plus a 32-pixel margin; the backdrop
        /// fills it and an outline is drawn around it.
        /// </summary>
        private Rectangle mWorksheetRectangle;

        private enum VisualScriptAction
        {
            None,
            DragView
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public VisualScriptEditor(Screen _screen, ScriptTab _scriptTab) : base(_screen)
        {
            // The model itself is read later, in SetupScript and the event handlers, so the
            // constructor only stores the tab and creates empty collections.
            mScriptTab = _scriptTab;
            NodeWidgetsById = new Dictionary<uint, NodeWidget>();
            RootNodeWidgets = new List<NodeWidget>();

            // Each texture comes from the game's content manager under the VisualScripting sprite
            // folder.
            EventNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/EventNodeFrame");
            StatementNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/StatementNodeFrame");
            BlockNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/BlockNodeFrame");
            CommentBlockNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/CommentBlockNodeFrame");
            PieceNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/PieceNodeFrame");
            FocusedEventNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/FocusedEventNodeFrame");
            FocusedStatementNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/FocusedStatementNodeFrame");
            FocusedBlockNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/FocusedBlockNodeFrame");
            FocusedPieceNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/FocusedPieceNodeFrame");
            HoveredEventNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/HoveredEventNodeFrame");
            HoveredStatementNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/HoveredStatementNodeFrame");
            HoveredBlockNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/HoveredBlockNodeFrame");
            HoveredPieceNodeFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/HoveredPieceNodeFrame");
            NodeInsertionMark = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/NodeInsertionMark");
            PieceInsertionMark = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/PieceInsertionMark");
            AcceptsPieceMark = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/AcceptsPieceMark");
            UnknownVariableMarker = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/UnknownVariableMarker");
            LocalVariableMarker = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/LocalVariableMarker");
            GlobalVariableMarker = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/GlobalVariableMarker");
            PropertyVariableMarker = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/PropertyVariableMarker");

            mBackdrop = Screen.Game.Content.Load<Texture2D>("Sprites/Menu/VisualScripting/Backdrop");
        }

        /// <summary>
        /// Initializes all node widgets.
        /// </summary>
        public void SetupScript()
        {
            // Rebuilds everything from the model in two passes: every widget is created first,
            // because SetupNodeParenting looks up both ends of each link by id. Afterward the view
            // is centered on the node extents, with the smoothed offset set equal to the target so
            // no pan animation plays.
            NodeWidgetsById.Clear();
            RootNodeWidgets.Clear();

            // setup fields
            mAction = VisualScriptAction.None;
            // Any pending position acknowledgement from an earlier script is dropped.
            LastMovedNodeId = unchecked((uint)-1);
            IsWaitingForPositionAck = false;

            // create all the nodes
            foreach (ScriptNode node in mScriptTab.Script.NodesById.Values)
                SetupNodeUI(node);

            // establish the node tree
            foreach (ScriptNode node in mScriptTab.Script.NodesById.Values)
                SetupNodeParenting(node);

            // reset translation
            mvOffset = mvLerpOffset = -ComputeViewportExtents().Center.ToVector2();
        }

        /// <summary>
        /// To be called when de editor receive the OnScriptNodeCreated event.
        /// </summary>
        public void OnNodeCreated(ScriptNode _node)
        {
            // Creates the widget only; unless the node has no up node it stays unparented until
            // SetupNodeParenting or an attach event places it.
            SetupNodeUI(_node);
        }

        /// <summary>
        /// To be called when de editor receive the OnScriptNodeStringCreated event.
        /// </summary>
        public void OnNodeStringCreated(ScriptNode _node)
        {
            // create the node ui
            OnNodeCreated(_node);

            // create pieces
            foreach (object value in _node.Data.HoleValues)
                if (( value is ScriptNodeHolePluggable ))
                    if (((ScriptNodeHolePluggable)value).NodeId != unchecked((uint)-1))
                        OnNodeStringCreated(mScriptTab.Script.NodesById[((ScriptNodeHolePluggable)value).NodeId]);

            // create child and beneath if any
            if (_node.ChildNodeId != unchecked((uint)-1))
                OnNodeStringCreated(mScriptTab.Script.NodesById[_node.ChildNodeId]);
            // Pieces, child and beneath nodes are each created recursively, with their own
            // subtrees parented, before SetupNodeParenting runs on this node, so every id that
            // node links to already has a widget.
            if (_node.DownNodeId != unchecked((uint)-1))
                OnNodeStringCreated(mScriptTab.Script.NodesById[_node.DownNodeId]);

            // establish parenting
            SetupNodeParenting(_node);
        }

        /// <summary>
        /// Setups the tree of node widget.
        /// </summary>
        private void SetupNodeParenting(ScriptNode _node)
        {
            // The dictionary indexer throws if no widget exists for this id, so widgets must be
            // created before parenting.
            var nodeWidget = NodeWidgetsById[_node.NodeId];

            var holeTypes = ScriptNodeData.sNodeTypeInfos[_node.Data.NodeType].HoleTypes;
            // Advanced for every hole value, pluggable or not, so the index passed on equals the
            // value's position in HoleValues.
            byte uiHoleIndex = 0;
            foreach (object value in _node.Data.HoleValues)
            {
                // Only pluggable holes that hold a node id get a widget; other values are left to
                // the node widget itself.
                if (( value is ScriptNodeHolePluggable ))
                    if (((ScriptNodeHolePluggable)value).NodeId != unchecked((uint)-1))
                        nodeWidget.SetNodeAsHoleValue(NodeWidgetsById[((ScriptNodeHolePluggable)value).NodeId], uiHoleIndex);
                uiHoleIndex++;
            }


            // A child node goes in as the first child of this widget, while a down node is stacked
            // beneath it.
            if (_node.ChildNodeId != unchecked((uint)-1))
                nodeWidget.SetAsFirstChildNode(NodeWidgetsById[_node.ChildNodeId]);
            if (_node.DownNodeId != unchecked((uint)-1))
                nodeWidget.SetAsNodeBeneath(NodeWidgetsById[_node.DownNodeId]);
        }

        /// <summary>
        /// To be called when de editor receive the OnScriptNodeStringDeleted event.
        /// </summary>
        public void OnNodeStringDeleted(uint _uiStartNodeId, uint _uiEndNodeId)
        {
            // Detaching first takes the string out of its parent, or splits it off a root stack,
            // before its widgets are removed.
            OnNodeStringDetached(_uiStartNodeId, _uiEndNodeId);
            // In the root case, OnNodeStringDetached cuts the link below the end node, so the walk
            // beneath from the start node stops at the end node.
            RecurseDeleteNodeWidget(NodeWidgetsById[_uiStartNodeId]);
        }

        /// <summary>
        /// Recurse and delete the specified node widget.
        /// </summary>
        private void RecurseDeleteNodeWidget(NodeWidget _nodeWidget)
        {
            // Depth-first: pieces in each part, then the first child, then the beneath node, are
            // all removed before the node itself.
            foreach (NodePart nodePart in _nodeWidget.Parts)
                if (nodePart.NodePieceWidget != null)
                    RecurseDeleteNodeWidget(nodePart.NodePieceWidget as NodeWidget);
            if (_nodeWidget.FirstChildNodeWidget != null)
                RecurseDeleteNodeWidget(_nodeWidget.FirstChildNodeWidget as NodeWidget);
            if (_nodeWidget.BeneathNodeWidget != null)
                RecurseDeleteNodeWidget(_nodeWidget.BeneathNodeWidget as NodeWidget);
            // The widget is dropped from both the id map and the root list; removing it from a
            // list that does not contain it does nothing.
            NodeWidgetsById.Remove(_nodeWidget.Node.NodeId);
            RootNodeWidgets.Remove(_nodeWidget);
            // Clearing Parent detaches the widget from whatever parent widget still holds it.
            _nodeWidget.Parent = null;
        }

        /// <summary>
        /// To be called when de editor receive the OnScriptNodePositionUpdated event.
        /// </summary>
        public void OnNodePositionUpdated(uint _uiNodeId)
        {
            // Only an update for the most recently moved node ends the wait.
            if (_uiNodeId == LastMovedNodeId)
                IsWaitingForPositionAck = false;
        }

        /// <summary>
        /// To be called when de editor receive the OnScriptNodeAttached event.
        /// </summary>
        public void OnNodeAttached(uint _uiNodeId, bool _bAsChild)
        {
            // The model's UpNodeId must already name the new parent when this runs, because the
            // widget is reparented from it.
            NodeWidget nodeWidget = NodeWidgetsById[_uiNodeId];
            // The widget stops being a root before it is linked under its new parent.
            nodeWidget.Parent = null;
            RootNodeWidgets.Remove(nodeWidget);
            NodeWidget upNodeWidget = NodeWidgetsById[nodeWidget.Node.UpNodeId];
            // True attaches it as the first child of the up node; false stacks it directly
            // beneath.
            if (_bAsChild)
                upNodeWidget.SetAsFirstChildNode(nodeWidget);
            else
                upNodeWidget.SetAsNodeBeneath(nodeWidget);
        }

        /// <summary>
        /// To be called when de editor receive the OnScriptNodeStringDetached event.
        /// </summary>
        public void OnNodeStringDetached(uint _uiStartNodeId, uint _uiEndNodeId)
        {
            // When the start widget's parent is a node widget, that parent cuts the string out and
            // the start becomes a root. When the start has no node-widget parent but the end has a
            // beneath node, the stack is split: for a root stack A-B-C-D detached from A to B, A
            // stays a root and C becomes a new root carrying C and D. Otherwise nothing changes.
            NodeWidget nodeWidget = NodeWidgetsById[_uiStartNodeId];
            NodeWidget endNodeWidget = NodeWidgetsById[_uiEndNodeId];
            NodeWidget upNodeWidget = nodeWidget.Parent as NodeWidget;
            if (upNodeWidget != null)
            {
                upNodeWidget.DetachNodeString(nodeWidget, endNodeWidget);
                nodeWidget.Parent = this;
                RootNodeWidgets.Add(nodeWidget);
            }
            else if (endNodeWidget.BeneathNodeWidget != null)
            {
                NodeWidget newRootNodeWidget = endNodeWidget.BeneathNodeWidget as NodeWidget;
                // Cutting the link below the end node keeps the detached string separate from the
                // new root.
                endNodeWidget.SetAsNodeBeneath(null);
                newRootNodeWidget.Parent = this;
                RootNodeWidgets.Add(newRootNodeWidget);
            }
        }

        /// <summary>
        /// To be called when de editor receive the OnScriptNodePieceAttached event.
        /// </summary>
        public void OnNodePieceAttached(uint _uiNodeId)
        {
            // Same as OnNodeAttached, but the widget goes into the hole of the up node given by
            // the node's UpNodeHoleIndex.
            NodeWidget nodeWidget = NodeWidgetsById[_uiNodeId];
            nodeWidget.Parent = null;
            RootNodeWidgets.Remove(nodeWidget);
            NodeWidget upNodeWidget = NodeWidgetsById[nodeWidget.Node.UpNodeId];
            upNodeWidget.SetNodeAsHoleValue(nodeWidget, nodeWidget.Node.UpNodeHoleIndex);
        }

        /// <summary>
        /// To be called when de editor receive the OnScriptNodePieceDetached event.
        /// </summary>
        public void OnNodePieceDetached(uint _uiNodeId)
        {
            // A piece widget's Parent is the NodePart that holds it; the cast throws if the parent
            // is anything else.
            NodeWidget nodeWidget = NodeWidgetsById[_uiNodeId];
            NodePart upNodePart = (NodePart)nodeWidget.Parent;
            // The part's piece slot is cleared, and the widget becomes a root on the worksheet.
            upNodePart.SetNodePieceWidget(null);
            nodeWidget.Parent = this;
            RootNodeWidgets.Add(nodeWidget);
        }

        /// <summary>
        /// To be called whenever a node hole value is set remotely.
        /// </summary>
        public void OnNodeHoleValueUpdated(ushort _uiMemberId, uint _uiNodeId, byte _uiHoleIndex, object value)
        {
            NodeWidget nodeWidget = NodeWidgetsById[_uiNodeId];
            // True when the change came from this client's own member id, so the widget can treat
            // echoes of its own edits differently from others' edits.
            bool fromLocal = mScriptTab.ProjectPane.Client.MemberId == _uiMemberId;
            nodeWidget.OnHoleValueUpdated(_uiHoleIndex, value, fromLocal);
        }

        /// <summary>
        /// Creates a node UI in the script stack.
        /// </summary>
        public void SetupNodeUI(ScriptNode _node)
        {
            // Assigning through the indexer replaces any earlier entry for this id.
            NodeWidget nodeWidget = new NodeWidget(this, _node);
            NodeWidgetsById[_node.NodeId] = nodeWidget;
            // Only nodes with no up node become roots here; all other widgets wait for parenting.
            if (nodeWidget.Node.UpNodeId == unchecked((uint)-1))
            {
                nodeWidget.Parent = this;
                RootNodeWidgets.Add(nodeWidget);
            }
        }

        /// <summary>
        /// Left empty; size comes from the layout rectangle, and node extents are computed on
        /// demand by ComputeViewportExtents.
        /// </summary>
        protected override void UpdateContentSize()
        {
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);

            // The whole layout area is hittable, so clicks on empty worksheet reach the editor.
            HitBox = LayoutRect;
            // Each root gets the full layout rectangle; node widgets place themselves inside it.
            foreach (NodeWidget nodeWidget in RootNodeWidgets)
                nodeWidget.DoLayout(LayoutRect);

            // setup worksheet
            mWorksheetOrigin = TransformPointViewportToNode(Point.Zero);
            // Example: extents (100,50,200,80), center (400,300), offset (-200,-90) and layout at
            // (10,20) give location (300,260), then (310,280); inflating by 32 yields
            // (278,248,264,144).
            mWorksheetRectangle = ComputeViewportExtents();
            mWorksheetRectangle.Location = TransformPointNodeToViewport(mWorksheetRectangle.Location);
            mWorksheetRectangle.X += LayoutRect.X;
            mWorksheetRectangle.Y += LayoutRect.Y;
            mWorksheetRectangle.Inflate(32, 32);
        }

        /// <summary>
        /// Returns the topmost node widget under the point, the editor itself for empty space
        /// inside its box, or null outside it.
        /// </summary>
        public override Widget HitTest(Point _point)
        {
            if (HitBox.Contains(_point))
            {
                // Walks backwards so the widget drawn last, which appears on top, is tested first.
                for (int i = RootNodeWidgets.Count - 1; i >= 0; --i)
                {
                    NodeWidget nodeWidget = RootNodeWidgets[i];
                    Widget hitWidget = nodeWidget.HitTest(_point);
                    if (hitWidget != null)
                        return hitWidget;
                }
                return this;
            }
            return null;
        }

        public override void Update(float _fElapsedTime)
        {
            if (mScriptTab.Script == null)
                return;

            // Fraction of the remaining distance covered this frame: at 60 fps that is 0.25; a
            // frame of 1/15 s or longer snaps straight to the target.
            float fInterpolationSpeed = Math.Min(1.0f, _fElapsedTime * 15.0f);

            // clamp when actually updating (do not clamp when waiting for the drag but the user could actually scroll in and out the limits permanently)
            if (Screen.FocusedWidget as NodeWidget == null || !((NodeWidget)Screen.FocusedWidget).IsDragging)
                mvOffset = ClampToViewport(mvOffset);

            // interpolation
            mvLerpOffset = Vector2.Lerp(mvLerpOffset, mvOffset, fInterpolationSpeed);
            // Snapping when under one unit away ends the easing instead of letting it approach the
            // target forever.
            if (Vector2.Distance(mvLerpOffset, mvOffset) < 1.0f)
                mvLerpOffset = mvOffset;

            // update nodes
            foreach (NodeWidget nodeWidget in RootNodeWidgets)
                nodeWidget.Update(_fElapsedTime);
        }

        /// <summary>
        /// Updates the viewport center.
        /// </summary>
        protected void SetupViewport()
        {
            // Origin of node space sits at the viewport's center before the pan offset is added.
            mvViewportCenter = new Vector2(LayoutRect.Width, LayoutRect.Height) * 0.5f;
        }

        /// <summary>
        /// Pushes the given viewport position to fit within a component-wise range.
        /// </summary>
        public Vector2 ClampToViewport(Vector2 _vViewport)
        {
            // The offset is held in [-Right, -Left] and [-Bottom, -Top], so the viewport center
            // stays over the node extents. With extents spanning X 100..300, X is held in
            // -300..-100; with no roots both bounds are zero.
            Rectangle viewbounds = ComputeViewportExtents();
            return Vector2.Clamp(_vViewport, new Vector2((float)-viewbounds.Right, (float)-viewbounds.Bottom), new Vector2((float)-viewbounds.Left, (float)-viewbounds.Top));
        }

        /// <summary>
        /// Computes the viewport extents with all loaded nodes.
        /// </summary>
        public Rectangle ComputeViewportExtents() // will also take into account the beneath stack
        {
            // With no roots the result is Rectangle.Empty, which pins the pan offset at zero.
            if (RootNodeWidgets.Count == 0)
                return Rectangle.Empty;
            // Seeded with the first root's own size; the loop then replaces it with a union that
            // includes each root's beneath stack.
            Rectangle bounds = new Rectangle(RootNodeWidgets[0].Node.Position.X, RootNodeWidgets[0].Node.Position.Y,
                RootNodeWidgets[0].ContentWidth, RootNodeWidgets[0].ContentHeight);
            foreach (NodeWidget nodeWidget in RootNodeWidgets)
            {
                // beneath stack
                int iWidth = 0;
                int iHeight = 0;
                // Follows beneath links from each root, taking the widest node and summing
                // heights.
                for (NodeWidget itNodeWidget = nodeWidget; itNodeWidget != null; itNodeWidget = itNodeWidget.BeneathNodeWidget as NodeWidget)
                {
                    iWidth = Math.Max(iWidth, itNodeWidget.ContentWidth);
                    // Each stacked node adds its height minus 9: two nodes 40 and 30 tall give 70
                    // - 18 = 52.
                    iHeight += itNodeWidget.ContentHeight + -9;
                }
                Rectangle current = new Rectangle(nodeWidget.Node.Position.X, nodeWidget.Node.Position.Y,
                    iWidth, iHeight);
                // The rest of the loop unions bounds with current by moving the left and top edges
                // out first, then the right and bottom edges.
                int x1 = Math.Min(bounds.X, current.X);
                bounds.Width -= x1 - bounds.X;
                bounds.X = x1;
                int y1 = Math.Min(bounds.Y, current.Y);
                bounds.Height -= y1 - bounds.Y;
                bounds.Y = y1;
                int x2 = Math.Max(bounds.Right, current.Right);
                bounds.Width = x2 - bounds.Left;
                int y2 = Math.Max(bounds.Bottom, current.Bottom);
                bounds.Height = y2 - bounds.Top;
            }
            return bounds;
        }

        /// <summary>
        /// Translates a NODE point to a viewport point.
        /// </summary>
        public Point TransformPointNodeToViewport(Point _point)
        {
            // Adds the viewport center and the smoothed offset; the int cast truncates toward
            // zero.
            return new Point((int)((float)_point.X + mvViewportCenter.X + mvLerpOffset.X),
                (int)((float)_point.Y + mvViewportCenter.Y + mvLerpOffset.Y));
        }

        /// <summary>
        /// Translates a viewport point to a NODE point.
        /// </summary>
        public Point TransformPointViewportToNode(Point _point)
        {
            // Exact inverse of TransformPointNodeToViewport, apart from truncation.
            return new Point((int)((float)_point.X - mvViewportCenter.X - mvLerpOffset.X),
                (int)((float)_point.Y - mvViewportCenter.Y - mvLerpOffset.Y));
        }

        /// <summary>
        /// Transforms a screen point to a node point.
        /// </summary>
        public Point TransformPointScreenToNode(Point _point)
        {
            // Same as viewport to node, after also removing the editor's own position on screen.
            return new Point((int)((float)_point.X - mvViewportCenter.X -mvLerpOffset.X - LayoutRect.X),
                (int)((float)_point.Y - mvViewportCenter.Y - mvLerpOffset.Y - LayoutRect.Y));
        }

        public override void Draw()
        {
            if (mScriptTab.Script == null)
                return;

            // The center must be current before any transform runs during this draw.
            SetupViewport();

            // Clips the backdrop, nodes and outline to the editor's area.
            Screen.PushScissorRectangle(LayoutRect);

            // draw backdrop
            Screen.Game.SpriteBatch.End();
            // The batch is restarted with PointWrap so a source rectangle larger than the backdrop
            // texture tiles it.
            Screen.Game.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                SamplerState.PointWrap, null, Screen.Game.ScissorRasterizerState, null, Screen.Game.SpriteMatrix);
            // Shifting the source rectangle by the worksheet origin modulo the texture size makes
            // the pattern scroll along with the nodes.
            Screen.Game.SpriteBatch.Draw(mBackdrop, mWorksheetRectangle,
                new Rectangle(mWorksheetRectangle.X + mWorksheetOrigin.X % mBackdrop.Width,
                    mWorksheetRectangle.Y + mWorksheetOrigin.Y % mBackdrop.Height, mWorksheetRectangle.Width, mWorksheetRectangle.Height), Color.White);
            // The custom batch is closed, and the screen's usual batch is resumed for the node
            // widgets.
            Screen.Game.SpriteBatch.End();
            Screen.ResumeBatch();

            foreach (NodeWidget nodeWidget in RootNodeWidgets)
                nodeWidget.Draw();

            // Thin translucent outline around the worksheet area.
            Screen.Game.DrawRect(mWorksheetRectangle.Location.ToVector2(), new Vector2(mWorksheetRectangle.Right, mWorksheetRectangle.Bottom), Color.Black * 0.2f, 1f);

            // Must match the earlier push, or clipping would leak to later widgets.
            Screen.PopScissorRectangle();
        }

        /// <summary>
        /// Primary button with Alt, or button 1, starts a view drag; primary alone focuses the
        /// editor. The event is reported handled even when ignored.
        /// </summary>
        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if (mScriptTab.Script == null)
                return true;

            // A drag already in progress swallows further presses until its own button is
            // released.
            if (mAction != VisualScriptAction.None)
                return true;

            bool altDown = Screen.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftAlt) || Screen.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightAlt);

            Point point = TransformPointScreenToWidget(_hitPoint);
            if (_iButton == Screen.Game.InputMgr.PrimaryMouseButton)
            {
                if (altDown)
                {
                    mAction = VisualScriptAction.DragView;
                    miDragMouseButton = Screen.Game.InputMgr.PrimaryMouseButton;
                }
                else
                    Screen.Focus(this);
            }
            else if (_iButton == 1)
            {
                mAction = VisualScriptAction.DragView;
                miDragMouseButton = 1;
            }
            // Recorded for every accepted press, so the first move after it yields a delta
            // measured from the press point.
            mPreviousPoint = point;
            return true;
        }

        /// <summary>
        /// Releasing any button other than the one that started the drag leaves the drag running.
        /// </summary>
        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if (mScriptTab.Script == null)
                return;

            switch (mAction)
            {
            // quit view dragging
            case VisualScriptAction.DragView:
                if (_iButton == miDragMouseButton)
                {
                    mAction = VisualScriptAction.None;
                    miDragMouseButton = -1;
                    // Clamps the target at once, so the view eases back inside the extents.
                    mvOffset = ClampToViewport(mvOffset);
                }
                break;
            }
        }

        /// <summary>
        /// The previous point is tracked even when not dragging, so a drag starts from an
        /// up-to-date position.
        /// </summary>
        public override void OnMouseMove(Point _hitPoint)
        {
            // dont account for mouse movements whatsoever
            if (mScriptTab.Script == null)
                return;

            Point point = TransformPointScreenToWidget(_hitPoint);

            switch (mAction)
            {
            case VisualScriptAction.DragView:
                // Pan moves one to one with the mouse in widget pixels, since the transforms apply
                // no scale.
                mvOffset += new Vector2(point.X - mPreviousPoint.X, point.Y - mPreviousPoint.Y);
                break;
            }

            mPreviousPoint = point;
        }

        /// <summary>
        /// Scrolls the view vertically; Update clamps the result on the next frame unless a node is
        /// being dragged.
        /// </summary>
        protected override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            // One wheel notch of 120 becomes 50 units; integer division makes 60 give 25 and 1
            // give 0.
            int iRecordedWheelValue = _iDelta * 50 / 120;

            NodeWidget nodeWidget = Screen.FocusedWidget as NodeWidget;
            // A node being dragged is shifted by the same amount so it keeps its place under the
            // cursor.
            if (nodeWidget != null && nodeWidget.IsDragging) // move the node
                nodeWidget.ApplyScrollOffset(iRecordedWheelValue);

            mvOffset.Y += iRecordedWheelValue;
        }

        public override void OnMouseEnter(Point _hitPoint)
        {
            // Resetting the previous point on entry keeps the first drag delta from jumping.
            mPreviousPoint = TransformPointScreenToWidget(_hitPoint);
        }

        public override void OnMouseOut(Point _hitPoint)
        {
        }

        /// <summary>
        /// Handles the toolbox shortcuts (toggle and keypad selection).
        /// </summary>
        protected override void OnKeyPress(Keys _key)
        {
            // Ctrl+T toggles the toolbox whether or not the editor has focus.
            bool ctrlDown = Screen.Game.InputMgr.IsShortcutKeyDown();
            // Toggle toolbox visibility
            if (ctrlDown && _key == Keys.T)
            {
                mScriptTab.ToggleToolbox();
            }
            // toolbox selection
            else if (HasFocus && !ctrlDown && _key >= Keys.NumPad0 && _key <= Keys.NumPad9)
            {
                // The keypad keys form a contiguous range in the Keys enum, so this yields indices
                // 0 to 9.
                mScriptTab.SetToolboxButtonIndex(_key - Keys.NumPad0);
            }
            else
                base.OnKeyPress(_key);
        }

        /// <summary>
        /// Raises the node widget above all the others while cdrawn
        /// </summary>
        internal void RaiseNodeWidget(NodeWidget _nodeWidget)
        {
            // Climbs parents until it reaches the tree's root directly under this editor; the
            // widget must belong to this editor, or the loop runs out of parents.
            Widget parentWidget = _nodeWidget;
            while (parentWidget.Parent != this)
                parentWidget = parentWidget.Parent;
            NodeWidget topNodeWidget = parentWidget as NodeWidget;
            // Moving the root to the end of the list makes its whole tree draw last and hit first.
            RootNodeWidgets.Remove(topNodeWidget);
            RootNodeWidgets.Add(topNodeWidget);
        }

        /// <summary>
        /// Sends a node creation query to the server.
        /// </summary>
        internal void CreateNode(Point _pPosition, ScriptNodeData _nodeData, Action<ushort, uint> _callback)
        {
            // Every request method here does nothing when no script is loaded or editing is not
            // allowed; the tree itself changes only when the matching event arrives.
            if (mScriptTab.Script == null || !mScriptTab.CanEditAsset)
                return;

            // The callback is passed to the client with the asset id, the position and the node
            // data.
            mScriptTab.ProjectPane.Client.CreateScriptNode(mScriptTab.AssetEntry.Id, _pPosition, _nodeData, _callback);
        }

        /// <summary>
        /// Sends a duplication query to the server.
        /// </summary>
        internal void DuplicateNodeString(Point _pPosition, uint _uiStartNodeId, uint _uiEndNodeId, Action<ushort, uint> _callback)
        {
            if (mScriptTab.Script == null || !mScriptTab.CanEditAsset)
                return;

            // Start and end ids bound the string to duplicate; the copy is placed at the given
            // position.
            mScriptTab.ProjectPane.Client.DuplicateScriptNodeString(mScriptTab.AssetEntry.Id, _pPosition, _uiStartNodeId, _uiEndNodeId, _callback);
        }

        /// <summary>
        /// Sends a deletion query to the server.
        /// </summary>
        internal void DeleteNodeString(uint _uiStartNodeId, uint _uiEndNodeId)
        {
            if (mScriptTab.Script == null || !mScriptTab.CanEditAsset)
                return;

            // The widgets stay in place until OnNodeStringDeleted arrives.
            mScriptTab.ProjectPane.Client.DeleteScriptNodeString(mScriptTab.AssetEntry.Id, _uiStartNodeId, _uiEndNodeId);
        }

        /// <summary>
        /// Sends a position change query to the server.
        /// </summary>
        internal void SetNodePosition(uint _uiNodeId, Point _pPosition)
        {
            if (mScriptTab.Script == null || !mScriptTab.CanEditAsset)
                return;

            mScriptTab.ProjectPane.Client.SetScriptNodePosition(mScriptTab.AssetEntry.Id, _uiNodeId, _pPosition);
            // Recording the node and raising the flag lets OnNodePositionUpdated recognize the
            // acknowledgement.
            LastMovedNodeId = _uiNodeId;
            IsWaitingForPositionAck = true;
        }

        /// <summary>
        /// Sends a detachment query to the server.
        /// </summary>
        internal void DetachNodeString(uint _uiStartNodeId,  uint _uiEndNodeId)
        {
            if (mScriptTab.Script == null || !mScriptTab.CanEditAsset)
                return;

            // The tree changes only when OnNodeStringDetached runs.
            mScriptTab.ProjectPane.Client.DetachScriptNodeString(mScriptTab.AssetEntry.Id, _uiStartNodeId, _uiEndNodeId);
        }

        /// <summary>
        /// Sends an attachment query to the server.
        /// </summary>
        internal void AttachNode(uint _uiNodeId, uint _uiUpNodeId, bool _bAsChild)
        {
            if (mScriptTab.Script == null || !mScriptTab.CanEditAsset)
                return;

            // The bool chooses first child or beneath, matching OnNodeAttached.
            mScriptTab.ProjectPane.Client.AttachScriptNode(mScriptTab.AssetEntry.Id, _uiNodeId, _uiUpNodeId, _bAsChild);
        }

        /// <summary>
        /// Sends an attachment query to the server.
        /// </summary>
        internal void AttachNodePiece(uint _uiNodeId, uint _uiUpNodeId, byte _uiHoleIndex)
        {
            if (mScriptTab.Script == null || !mScriptTab.CanEditAsset)
                return;

            // The hole index names the slot in the up node that receives the piece.
            mScriptTab.ProjectPane.Client.AttachScriptNodePiece(mScriptTab.AssetEntry.Id, _uiNodeId, _uiUpNodeId, _uiHoleIndex);
        }

        /// <summary>
        /// Sends a detachment query to the server.
        /// </summary>
        internal void DetachNodePiece(uint _uiNodeId)
        {
            if (mScriptTab.Script == null || !mScriptTab.CanEditAsset)
                return;

            // Takes the piece out of its hole; OnNodePieceDetached then makes it a root.
            mScriptTab.ProjectPane.Client.DetachScriptNodePiece(mScriptTab.AssetEntry.Id, _uiNodeId);
        }

        /// <summary>
        /// Sends hole modification value to the server.
        /// </summary>
        internal void SetNodeHoleValue(uint _uiNodeId, byte _uiHoleIndex, ScriptNodeHoleType _holeType, object value)
        {
            if (mScriptTab.Script == null || !mScriptTab.CanEditAsset)
                return;

            // The hole type is passed with the value; the widget is updated later through
            // OnNodeHoleValueUpdated.
            mScriptTab.ProjectPane.Client.SetScriptNodeHoleValue(mScriptTab.AssetEntry.Id, _uiNodeId, _uiHoleIndex, _holeType, value);
        }
    }
}
