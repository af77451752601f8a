/*
 * Renders and manages one block of a visual script editor: a node widget built from a
 * ScriptNodeData record, shown as a row of NodeParts, with an optional nested sequence in a gutter
 * and a sequence of nodes beneath it. The constructor picks frame textures, builds the parts for
 * the node type from HoleValues, indexes the parts by hole, then measures itself. DoLayout
 * positions parts and linked nodes and rebuilds hit boxes, while Draw, HitTest and Update recurse
 * into the nested sequence and then the sequence beneath. Links live in FirstChildNodeWidget and
 * BeneathNodeWidget, with Parent pointing back, and the drag-and-drop searches and
 * GetVariableScope walk those links. UpdateContentSize must run before DoLayout, since layout, hit
 * boxes and drawing all read miNodeWidth, miNodeHeight and miGutterHeight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Text.RegularExpressions;
using NuclearWinter.UI;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework.Content;

namespace CraftStudio.Project.Script.Visual
{
    /// <summary>
    /// The recursive search helpers below cast linked widgets and Editor.RootNodeWidgets entries to
    /// NodeWidget. Nodes reached through FirstChildNodeWidget and BeneathNodeWidget are therefore
    /// expected to be NodeWidget instances; a linked widget of any other type makes those casts
    /// throw InvalidCastException.
    /// </summary>
    class BaseNodeWidget : Widget
    {
        /// <summary>
        /// Owning editor. It supplies every frame texture and RootNodeWidgets for the drag-and-drop
        /// searches, and it is the first argument handed to each NodePart.
        /// </summary>
        public VisualScriptEditor Editor { get; private set; }
        /// <summary>
        /// Persistent description of the node. The constructor and GetVariableScope read HoleValues
        /// strictly by position, so the position of each value is part of each node type's
        /// contract.
        /// </summary>
        public ScriptNodeData NodeData { get; private set; }

        /// <summary>
        /// Parts in left-to-right display order. Setup methods replace the whole list, and
        /// SetupParts builds the hole index map from it once. A list swapped in after construction
        /// would leave that map and the parent links describing the old parts.
        /// </summary>
        public List<NodePart> Parts = new List<NodePart>();

        /// <summary>
        /// Head of the sequence nested inside this node. Further children hang off it through
        /// BeneathNodeWidget, and SetAsFirstChildNode sets its Parent to this node.
        /// </summary>
        public BaseNodeWidget FirstChildNodeWidget { get; private set; }
        /// <summary>
        /// Next node in the same sequence. SetAsNodeBeneath makes this node its Parent, so
        /// following Parent upward from any node visits each earlier node of its sequence and then
        /// the enclosing container.
        /// </summary>
        public BaseNodeWidget BeneathNodeWidget { get; private set; }

        /// <summary>
        /// Offset from a dragged node's top-left corner to the point probed for a drop target. A
        /// node whose top-left is at (100, 200) probes (123, 196).
        /// </summary>
        public readonly Point NodePlugOffset = new Point(23, -4);

        /// <summary>
        /// Inset applied on every side of each hit box, so the node hit box is 8 pixels narrower
        /// and shorter than the frame drawn by DrawNodeBox.
        /// </summary>
        public const int NodeBorderSize = 4;
        /// <summary>
        /// Space left of the first part and right of the last; it counts twice in the node width.
        /// </summary>
        public const int NodeHorizontalPadding = 12;
        /// <summary>
        /// Gap between neighbouring parts; DrawPartsWithOffset centres a separator line in it.
        /// </summary>
        public const int NodePartSeparatorWidth = 12;
        /// <summary>
        /// The separator line is 2 pixels wide and starts 6 + 1 = 7 pixels left of the part that
        /// follows it.
        /// </summary>
        public const int NodePartSeparatorLineWidth = 2;
        /// <summary>
        /// Separator height, centred vertically on each part after the first.
        /// </summary>
        public const int NodePartSeparatorHeight = 16;

        /// <summary>
        /// Minimum node height, because UpdateContentSize takes at least 42 - 6 before adding 6
        /// back. It is also the height of the node box region at the top of each frame texture and
        /// the row where the gutter sample begins.
        /// </summary>
        public const int NodeBaseHeight = 42;
        /// <summary>
        /// Negative offset that makes linked nodes overlap. Each child or beneath node starts 9
        /// pixels above the bottom of the node before it, and the gutter height subtracts the same
        /// 9 per child.
        /// </summary>
        public const int LinkedNodeVerticalOffset = -9;

        /// <summary>
        /// Width of the closing piece drawn below a container's gutter, taken from the bottom rows
        /// of the frame texture.
        /// </summary>
        public const int NodeContainerEndWidth = 42;
        /// <summary>
        /// Height of the closing piece. It is added to a container's ContentHeight and is the depth
        /// of mContainerEndHitBox before insetting.
        /// </summary>
        public const int NodeContainerEndHeight = 20;

        /// <summary>
        /// Width of the gutter strip, which is drawn NodeGutterOffset + NodeGutterWidth = 20 pixels
        /// wide.
        /// </summary>
        public const int NodeGutterWidth = 14;
        /// <summary>
        /// Horizontal indent of nested children relative to the container's left edge. It is also
        /// the width of mGutterHitBox and the shift of the insertion mark when inserting as a
        /// child.
        /// </summary>
        public const int NodeGutterOffset = 6;
        /// <summary>
        /// Smallest gutter height. An empty container still reserves 9 pixels, and
        /// DrawFrameWithOffset draws the strip only once the gutter is taller than this.
        /// </summary>
        public const int NodeGutterMinimumHeight = 9;

        /// <summary>
        /// Gutter height from the last UpdateContentSize: 0 for nodes that are not containers,
        /// otherwise the overlapped height of the nested sequence with a floor of 9.
        /// </summary>
        protected int miGutterHeight { get; private set; }

        /// <summary>
        /// SetupNodeType picks these textures once, by node kind. The plain frame is always drawn,
        /// and the focused and hovered frames are overlaid on it.
        /// </summary>
        protected Texture2D mNodeFrame;
        protected Texture2D mFocusedNodeFrame;
        protected Texture2D mHoveredNodeFrame;

        /// <summary>
        /// Splits a label template into runs of text, each followed by an optional brace-wrapped
        /// index. On "Set {0} to {1}" it yields "Set " with 0, " to " with 1, and then an empty
        /// match at the end of the string.
        /// </summary>
        private System.Text.RegularExpressions.Regex partsRegex = new System.Text.RegularExpressions.Regex(@"([^{]*)(?:{([0-9]+)})?");

        /// <summary>
        /// True for event, block and comment nodes. Only these reserve a gutter and a closing
        /// piece, and a drop on their node box attaches as a child rather than beneath.
        /// </summary>
        protected bool mbIsContainer;

        /// <summary>
        /// Maps each hole index to the part that edits it. SetupParts fills it, and
        /// OnHoleValueUpdated and SetNodeAsHoleValue read it; both throw for an index that has no
        /// part.
        /// </summary>
        private Dictionary<byte, NodePart> maPartsByHoleIndex;

        /// <summary>
        /// Width of the node box alone (padding, parts and separators), excluding nested children;
        /// set by UpdateNodeWidth.
        /// </summary>
        protected int miNodeWidth { get; private set; }
        /// <summary>
        /// Height of the node box alone, at least NodeBaseHeight; for containers, ContentHeight
        /// adds the gutter and the closing piece on top of it.
        /// </summary>
        protected int miNodeHeight { get; private set; }

        /// <summary>
        /// The three hit boxes are rebuilt on every DoLayout from LayoutRect and the measured
        /// sizes, and are read by HitTest and CanAttach.
        /// </summary>
        private Rectangle mNodeHitBox;
        private Rectangle mGutterHitBox;
        private Rectangle mContainerEndHitBox;

        /// <summary>
        /// Names that GetVariableScope checks for this node. A name also matches when the text
        /// before its first dot is in the list, so "pos" covers "pos.x".
        /// </summary>
        public List<string> mlLocalVariables = new List<string>();

        /// <summary>
        /// Construction order matters: frames and the container flag first, then the parts for the
        /// node type, then the hole index map and parent links, then measurement, which reads both
        /// the parts and the container flag.
        /// </summary>
        public BaseNodeWidget(VisualScriptEditor _editor, ScriptNodeData _nodeData)
            : base(_editor.Screen)
        {
            Editor = _editor;
            NodeData = _nodeData;

            // Runs before any part is built. It throws NotSupportedException for a type usable
            // both as piece and as statement, so no parts are ever created for such a node.
            SetupNodeType(_nodeData.NodeType);

            // Each case unpacks HoleValues by fixed position and casts to the type its setup
            // method expects. A value of another runtime type at that position throws
            // InvalidCastException here.
            switch (_nodeData.NodeType)
            {
                case ScriptNodeType.Event:
                    // Event nodes keep the event kind at position 0 and the message name at
                    // position 1; GetVariableScope relies on the same position 0.
                    SetupEvent((ScriptNodeEventType)_nodeData.HoleValues[0], (string)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.If:
                    SetupIf((ScriptNodeHoleBoolean)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.Else:
                    SetupElse();
                    break;
                case ScriptNodeType.ElseIf:
                    SetupElseIf((ScriptNodeHoleBoolean)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.While:
                    SetupWhile((ScriptNodeHoleBoolean)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.For:
                    // For: position 0 is the loop variable name, and positions 1 and 2 are the
                    // start and end numbers. SetupFor reuses the same indices as the parts' hole
                    // indices.
                    SetupFor((string)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.ForEach:
                    // ForEach stores the key-or-index flag first, then the two variable names,
                    // then the table expression.
                    SetupForEach((bool)_nodeData.HoleValues[0], (string)_nodeData.HoleValues[1], (string)_nodeData.HoleValues[2], (ScriptNodeHolePluggable)_nodeData.HoleValues[3]);
                    break;
                case ScriptNodeType.Comment:
                    SetupComment((string)_nodeData.HoleValues[0]); 
                    break;
                case ScriptNodeType.Compare:
                    // Compare keeps the operator token at position 0 and the two operands at
                    // positions 1 and 2.
                    SetupCompare((string)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1], (ScriptNodeHolePluggable)_nodeData.HoleValues[2]); 
                    break;
                case ScriptNodeType.BooleanNot:
                    SetupBooleanNot((ScriptNodeHoleBoolean)_nodeData.HoleValues[0]); 
                    break;
                case ScriptNodeType.BooleanOp:
                    SetupBooleanOp((string)_nodeData.HoleValues[0], (ScriptNodeHoleBoolean)_nodeData.HoleValues[1], (ScriptNodeHoleBoolean)_nodeData.HoleValues[2]); 
                    break;
                case ScriptNodeType.DefineLocalVariable:
                    SetupDefineLocalVariable((string)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.SetValue:
                    SetupSetValue((string)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetValue:
                    SetupGetValue((string)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SelfGameObject:
                    SetupSelfGameObject();
                    break;
                case ScriptNodeType.StringValue:
                    SetupStringValue((string)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.NumberValue:
                    // Unboxing with (double) succeeds only when the stored object is a boxed
                    // double; a boxed float or int throws here. SetupGenericNode, by contrast,
                    // accepts both double and float.
                    SetupNumberValue((double)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.BooleanValue:
                    SetupBooleanValue((bool)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.NilValue:
                    SetupNilValue();
                    break;
                case ScriptNodeType.BigFourOp:
                    SetupBigFourOp((string)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1], (ScriptNodeHolePluggable)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.Concatenate:
                    SetupConcatenate((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.MathAbs:
                    SetupMathAbs((ScriptNodeHoleNumber)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.MathRoundFloorCeil:
                    SetupMathRoundFloorCeil((string)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.MathMinMax:
                    SetupMathMinMax((bool)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.MathClamp:
                    SetupMathClamp((ScriptNodeHoleNumber)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.MathRandomFloat:
                    SetupMathRandomFloat((ScriptNodeHoleNumber)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.MathRandomInt:
                    SetupMathRandomInt((ScriptNodeHoleNumber)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.MathCosSinTan:
                    SetupMathCosSinTan((string)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.MathAtan2:
                    SetupMathAtan2((ScriptNodeHoleNumber)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.MathDegreesRadians:
                    SetupMathDegreesRadians((string)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.Vector3New:
                    SetupVector3New((ScriptNodeHoleNumber)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.Vector3NewSingle:
                    SetupVector3NewSingle((ScriptNodeHoleNumber)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.Vector3Length:
                    SetupVector3Length((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (bool)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.Vector3Normalize:
                    SetupVector3Normalize((ScriptNodeHoleVector3)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.Vector3Normalized:
                    SetupVector3Normalized((ScriptNodeHoleVector3)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.Vector3Distance:
                    SetupVector3Distance((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.Vector3Interpolation:
                    SetupVector3Interpolation((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2], (string)_nodeData.HoleValues[3]);
                    break;
                case ScriptNodeType.Vector3Cross:
                    SetupVector3Cross((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.Vector3Dot:
                    SetupVector3Dot((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.Vector3Angle:
                    SetupVector3Angle((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.Vector3Rotate:
                    SetupVector3Rotate((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (ScriptNodeHoleQuaternion)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.RayNew:
                    SetupRayNew((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.RayIntersects:
                    // RayIntersects stores the ray, the distance-or-info flag, the target kind
                    // string and the target expression, in that order.
                    SetupRayIntersects((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (bool)_nodeData.HoleValues[1], (string)_nodeData.HoleValues[2], (ScriptNodeHolePluggable)_nodeData.HoleValues[3]);
                    break;
                case ScriptNodeType.PlaneNew:
                    SetupPlaneNew((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.QuaternionFromAxisAngle:
                    SetupQuaternionFromAxisAngle((ScriptNodeHoleVector3)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.QuaternionSlerp:
                    SetupQuaternionSlerp((ScriptNodeHoleQuaternion)_nodeData.HoleValues[0], (ScriptNodeHoleQuaternion)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.FindAsset:
                    SetupFindAsset((ScriptNodeHoleString)_nodeData.HoleValues[0], (ScriptNodeHoleString)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.FindGameObject:
                    SetupFindGameObject((ScriptNodeHoleString)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.CreateGameObject:
                    SetupCreateGameObject((ScriptNodeHoleString)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.LoadScene:
                    SetupLoadScene((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.AppendScene:
                    SetupAppendScene((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.AppendScenePiece:
                    SetupAppendScenePiece((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.Instantiate:
                    SetupInstantiate((ScriptNodeHoleString)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1], (ScriptNodeHolePluggable)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.Destroy:
                    SetupDestroy((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.Exit:
                    SetupExit();
                    break;
                case ScriptNodeType.Print:
                    SetupPrint((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.PhysicsSetGravity:
                    SetupPhysicsSetGravity((ScriptNodeHoleVector3)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.ScreenGetSize:
                    SetupScreenGetSize();
                    break;
                case ScriptNodeType.ScreenSetSize:
                    SetupScreenSetSize((ScriptNodeHoleNumber)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.ScreenSetResizable:
                    SetupScreenSetResizable((ScriptNodeHoleBoolean)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.AudioSetMasterVolume:
                    SetupAudioSetMasterVolume((ScriptNodeHoleNumber)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.InputGetAxisValue:
                    SetupInputGetAxisValue((ScriptNodeHoleString)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.InputIsButtonDown:
                    SetupInputIsButtonDown((ScriptNodeHoleString)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.InputWasButtonJustPressed:
                    SetupInputWasButtonJustPressed((ScriptNodeHoleString)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.InputWasButtonJustReleased:
                    SetupInputWasButtonJustReleased((ScriptNodeHoleString)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.InputSetMouseVisible:
                    SetupInputSetMouseVisible((ScriptNodeHoleBoolean)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.InputLockOrUnlockMouse:
                    SetupInputLockOrUnlockMouse((bool)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.InputGetMousePositionOrDelta:
                    SetupInputGetMousePositionOrDelta((bool)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.GameObjectGetName:
                    SetupGameObjectGetName((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.GameObjectSetName:
                    SetupGameObjectSetName((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleString)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GameObjectGetParent:
                    SetupGameObjectGetParent((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.GameObjectSetParent:
                    SetupGameObjectSetParent((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GameObjectGetChildren:
                    SetupGameObjectGetChildren((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.GameObjectGetComponent:
                    SetupGameObjectGetComponent((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleString)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GameObjectCreateComponent:
                    SetupGameObjectCreateComponent((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleString)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GameObjectGetScriptedBehavior:
                    SetupGameObjectGetScriptedBehavior((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GameObjectCreateScriptedBehavior:
                    SetupGameObjectCreateScriptedBehavior((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GameObjectSendMessage:
                    SetupGameObjectSendMessage((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (string)_nodeData.HoleValues[1], (ScriptNodeHolePluggable)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.TransformSetPosition:
                    SetupTransformSetPosition((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1], (bool)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.TransformSetOrientation:
                    SetupTransformSetOrientation((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleQuaternion)_nodeData.HoleValues[1], (bool)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.TransformSetEulerAngles:
                    SetupTransformSetEulerAngles((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1], (bool)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.TransformSetLocalScale:
                    SetupTransformSetLocalScale((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.TransformGetPosition:
                    SetupTransformGetPosition((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (bool)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.TransformGetOrientation:
                    SetupTransformGetOrientation((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (bool)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.TransformGetEulerAngles:
                    SetupTransformGetEulerAngles((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (bool)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.TransformGetLocalScale:
                    SetupTransformGetLocalScale((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.TransformMove:
                    SetupTransformMove((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1], (string)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.TransformRotate:
                    SetupTransformRotate((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleQuaternion)_nodeData.HoleValues[1], (bool)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.TransformRotateEulerAngles:
                    SetupTransformRotateEulerAngles((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1], (bool)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.TransformLookAt:
                    SetupTransformLookAt((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.CameraSetProjectionMode:
                    SetupCameraSetProjectionMode((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleCameraProjectionMode)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.CameraProjectionMode:
                    SetupCameraProjectionMode((string)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.CameraSetFOV:
                    SetupCameraSetFOV((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.CameraSetOrthographicScale:
                    SetupCameraSetOrthographicScale((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.CameraGetFOVOrthographicScale:
                    SetupCameraGetFOVOrthographicScale((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (string)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.CameraSetRenderViewportPosition:
                    SetupCameraSetRenderViewportPosition((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.CameraSetRenderViewportSize:
                    SetupCameraSetRenderViewportSize((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.CameraCreateRay:
                    SetupCameraCreateRay((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.SetOpacity:
                    SetupSetOpacity((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetOpacity:
                    SetupGetOpacity((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SetModel:
                    SetupSetModel((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetModel:
                    SetupGetModel((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SetAnimation:
                    SetupSetAnimation((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetAnimation:
                    SetupGetAnimation((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.StartAnimationPlayback:
                    SetupStartAnimationPlayback((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleBoolean)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.StopAnimationPlayback:
                    SetupStopAnimationPlayback((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.IsAnimationPlaying:
                    SetupIsAnimationPlaying((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SetAnimationTime:
                    SetupSetAnimationTime((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetBlockTransform:
                    SetupGetBlockTransform((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleString)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.SetMap:
                    SetupSetMap((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetMap:
                    SetupGetMap((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SetTileSet:
                    SetupSetTileSet((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetTileSet:
                    SetupGetTileSet((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SetFont:
                    SetupSetFont((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetFont:
                    SetupGetFont((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SetText:
                    SetupSetText((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleString)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetText:
                    SetupGetText((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SetAlignment:
                    SetupSetAlignment((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleTextAlignment)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetAlignment:
                    SetupGetAlignment((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.TextAlignment:
                    SetupTextAlignment((string)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.GetTextWidth:
                    SetupGetTextWidth((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleString)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsSetBodyType:
                    SetupPhysicsSetBodyType((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePhysicsBodyType)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsBodyType:
                    SetupPhysicsBodyType((string)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.PhysicsSetMass:
                    SetupPhysicsSetMass((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsSetFreezePositionOrRotation:
                    // Five values: the body, the rotation flag, then one boolean wrapper per axis.
                    SetupPhysicsSetFreezePositionOrRotation((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (bool)_nodeData.HoleValues[1], (ScriptNodeHoleBoolean)_nodeData.HoleValues[2], (ScriptNodeHoleBoolean)_nodeData.HoleValues[3], (ScriptNodeHoleBoolean)_nodeData.HoleValues[4]);
                    break;
                case ScriptNodeType.PhysicsSetupAsBox:
                    SetupPhysicsSetupAsBox((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsSetupAsSphere:
                    SetupPhysicsSetupAsSphere((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsSetupAsCapsule:
                    SetupPhysicsSetupAsCapsule((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.PhysicsSetupAsMap:
                    SetupPhysicsSetupAsMap((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHolePluggable)_nodeData.HoleValues[1], (ScriptNodeHolePluggable)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.PhysicsWarpPosition:
                    SetupPhysicsWarpPosition((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsOffsetPosition:
                    SetupPhysicsOffsetPosition((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (bool)_nodeData.HoleValues[1], (ScriptNodeHoleVector3)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.PhysicsWarpEulerAngles:
                    SetupPhysicsWarpEulerAngles((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsWarpOrientation:
                    SetupPhysicsWarpOrientation((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleQuaternion)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsOffsetEulerAngles:
                    SetupPhysicsOffsetEulerAngles((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsOffsetOrientation:
                    SetupPhysicsOffsetOrientation((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleQuaternion)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsGetLinearVelocity:
                    SetupPhysicsGetLinearVelocity((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.PhysicsSetLinearVelocity:
                    SetupPhysicsSetLinearVelocity((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsGetAngularVelocity:
                    SetupPhysicsGetAngularVelocity((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.PhysicsSetAngularVelocity:
                    SetupPhysicsSetAngularVelocity((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsApplyForceOrImpulse:
                    SetupPhysicsApplyForceOrImpulse((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (bool)_nodeData.HoleValues[1], (ScriptNodeHoleVector3)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.PhysicsApplyTorqueOrAngularImpulse:
                    SetupPhysicsApplyTorqueOrAngularImpulse((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (bool)_nodeData.HoleValues[1], (ScriptNodeHoleVector3)_nodeData.HoleValues[2]);
                    break;
                case ScriptNodeType.PhysicsGetFriction:
                    SetupPhysicsGetFriction((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.PhysicsSetFriction:
                    SetupPhysicsSetFriction((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.PhysicsGetAnisotropicFriction:
                    SetupPhysicsGetAnisotropicFriction((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.PhysicsSetAnisotropicFriction:
                    SetupPhysicsSetAnisotropicFriction((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleVector3)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.GetBlockTypeShape:
                    SetupGetBlockTypeShape((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.MapGetBlockIDAt:
                    SetupMapGetBlockIDAt((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2], (ScriptNodeHoleNumber)_nodeData.HoleValues[3]);
                    break;
                case ScriptNodeType.MapGetBlockOrientationAt:
                    SetupMapGetBlockOrientationAt((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2], (ScriptNodeHoleNumber)_nodeData.HoleValues[3]);
                    break;
                case ScriptNodeType.MapSetBlockAt:
                    // MapSetBlockAt is the widest case here, with six positions that end in an
                    // orientation wrapper.
                    SetupMapSetBlockAt((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1], (ScriptNodeHoleNumber)_nodeData.HoleValues[2], (ScriptNodeHoleNumber)_nodeData.HoleValues[3], (ScriptNodeHoleNumber)_nodeData.HoleValues[4], (ScriptNodeHoleMapBlockOrientation)_nodeData.HoleValues[5]);
                    break;
                case ScriptNodeType.MapBlockOrientation:
                    // Unlike MapSetBlockAt, which casts its position 5 to
                    // ScriptNodeHoleMapBlockOrientation, this type stores a bare BlockOrientation
                    // at position 0.
                    SetupMapBlockOrientation((BlockOrientation)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundPlay:
                    SetupSoundPlay((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundCreateInstance:
                    SetupSoundCreateInstance((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundInstancePlay:
                    SetupSoundInstancePlay((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundInstanceStop:
                    SetupSoundInstanceStop((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundInstancePause:
                    SetupSoundInstancePause((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundInstanceResume:
                    SetupSoundInstanceResume((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundInstanceGetState:
                    SetupSoundInstanceGetState((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundInstanceSetLoop:
                    SetupSoundInstanceSetLoop((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleBoolean)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.SoundInstanceGetLoop:
                    SetupSoundInstanceGetLoop((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundInstanceSetVolume:
                    SetupSoundInstanceSetVolume((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.SoundInstanceGetVolume:
                    SetupSoundInstanceGetVolume((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundInstanceSetPitch:
                    SetupSoundInstanceSetPitch((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.SoundInstanceGetPitch:
                    SetupSoundInstanceGetPitch((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
                case ScriptNodeType.SoundInstanceSetPan:
                    SetupSoundInstanceSetPan((ScriptNodeHolePluggable)_nodeData.HoleValues[0], (ScriptNodeHoleNumber)_nodeData.HoleValues[1]);
                    break;
                case ScriptNodeType.SoundInstanceGetPan:
                    SetupSoundInstanceGetPan((ScriptNodeHolePluggable)_nodeData.HoleValues[0]);
                    break;
            }
            // Node types this widget has no layout for (159 of the toolbox's 165) get one part per hole
            if (Parts.Count == 0)
                SetupGenericNode();

            // Must follow the switch and any generic fallback. It records the final Parts in
            // maPartsByHoleIndex and links each part to this widget.
            SetupParts();

            // Measures the new node. The Parts.Max call inside throws on an empty list, and the
            // generic fallback rules that out by always adding a label.
            UpdateContentSize();
        }

        /// <summary>
        /// Fallback layout. The node type's enum name becomes a label, followed by one editor part
        /// per hole value. Each part's type is chosen from the value's runtime type, and its hole
        /// index equals the value's position.
        /// </summary>
        private void SetupGenericNode()
        {
            // Replaces any partial list; the constructor calls this only when Parts is empty.
            Parts = new List<NodePart> { new NodePartLabel(Editor, NodeData.NodeType.ToString(), true) };
            for (int i = 0; i < NodeData.HoleValues.Count; i++)
            {
                object value = NodeData.HoleValues[i];
                // SetupParts treats byte 255 as "no hole", so only positions 0 to 254 can be
                // reached through the hole index map.
                byte uiHoleIndex = (byte)i;
                // Tests run top to bottom and the first match wins. A value matching none of them
                // (null, an enum or any other type) gets no part, and its position is then absent
                // from maPartsByHoleIndex.
                if (value is ScriptNodeHoleNumber)
                    Parts.Add(new NodePartNumber(Editor, uiHoleIndex, (ScriptNodeHoleNumber)value));
                else if (value is ScriptNodeHoleBoolean)
                    Parts.Add(new NodePartBoolean(Editor, uiHoleIndex, (ScriptNodeHoleBoolean)value));
                else if (value is ScriptNodeHoleString)
                    Parts.Add(new NodePartString(Editor, uiHoleIndex, (ScriptNodeHoleString)value, ""));
                else if (value is ScriptNodeHoleVector3)
                    Parts.Add(new NodePartVector3(Editor, uiHoleIndex, (ScriptNodeHoleVector3)value));
                else if (value is ScriptNodeHoleQuaternion)
                    Parts.Add(new NodePartQuaternion(Editor, uiHoleIndex, (ScriptNodeHoleQuaternion)value));
                else if (value is ScriptNodeHolePluggable)
                    Parts.Add(new NodePartExpression(Editor, uiHoleIndex, (ScriptNodeHolePluggable)value));
                else if (value is string)
                    Parts.Add(new NodePartStringValue(Editor, uiHoleIndex, (string)value, ""));
                else if (value is double || value is float)
                    Parts.Add(new NodePartNumberValue(Editor, uiHoleIndex, Convert.ToDouble(value)));
                else if (value is bool)
                    Parts.Add(new NodePartBooleanValue(Editor, uiHoleIndex, (bool)value));
            }
        }

        /// <summary>
        /// Forwards a changed hole value to the part that displays it, passing _bUpdatedByMe
        /// through unchanged. The dictionary indexer throws KeyNotFoundException when no part was
        /// registered for the index.
        /// </summary>
        internal void OnHoleValueUpdated(byte _uiHoleIndex, object value, bool _bUpdatedByMe)
        {
            maPartsByHoleIndex[_uiHoleIndex].OnValueUpdated(value, _bUpdatedByMe);
        }

        /// <summary>
        /// Chooses the three frame textures and whether the node is a container. Piece types get
        /// the piece frames and are never containers; statement types are sorted by the switch
        /// below.
        /// </summary>
        protected void SetupNodeType(ScriptNodeType _nodeType)
        {
            // Reset first so that only the container cases below turn it on.
            mbIsContainer = false;

            // Piece status takes precedence: a type marked usable as a piece is handled in this
            // branch whatever its statement flag, and the combination throws just below.
            if (ScriptNodeData.sNodeTypeInfos[_nodeType].CanBeUsedAsPiece)
            {
                mNodeFrame = Editor.PieceNodeFrame;
                mFocusedNodeFrame = Editor.FocusedPieceNodeFrame;
                mHoveredNodeFrame = Editor.HoveredPieceNodeFrame;

                if (ScriptNodeData.sNodeTypeInfos[_nodeType].CanBeUsedAsStatement)
                {
                    // Nodes used as piece and statement are not supported at the moment
                    throw new NotSupportedException();
                }
            }
            else
            {
                // Non-piece types: the event, the control-flow blocks and the comment are
                // containers with their own frames, and everything else is a plain statement.
                switch (_nodeType)
                {
                    case ScriptNodeType.Event:
                        mNodeFrame = Editor.EventNodeFrame;
                        mFocusedNodeFrame = Editor.FocusedEventNodeFrame;
                        mHoveredNodeFrame = Editor.HoveredEventNodeFrame;
                        mbIsContainer = true;
                        break;
                    case ScriptNodeType.If:
                    case ScriptNodeType.Else:
                    case ScriptNodeType.ElseIf:
                    case ScriptNodeType.While:
                    case ScriptNodeType.For:
                    case ScriptNodeType.ForEach:
                        mNodeFrame = Editor.BlockNodeFrame;
                        mFocusedNodeFrame = Editor.FocusedBlockNodeFrame;
                        mHoveredNodeFrame = Editor.HoveredBlockNodeFrame;
                        mbIsContainer = true;
                        break;
                    case ScriptNodeType.Comment:
                        // Comments get their own base frame but share the block focus and hover
                        // overlays.
                        mNodeFrame = Editor.CommentBlockNodeFrame;
                        mFocusedNodeFrame = Editor.FocusedBlockNodeFrame;
                        mHoveredNodeFrame = Editor.HoveredBlockNodeFrame;
                        mbIsContainer = true;
                        break;
                    // Any other statement type gets the statement frames, with no gutter and no
                    // closing piece.
                    default:
                        mNodeFrame = Editor.StatementNodeFrame;
                        mFocusedNodeFrame = Editor.FocusedStatementNodeFrame;
                        mHoveredNodeFrame = Editor.HoveredStatementNodeFrame;
                        break;
                }
            }
        }

        #region Setup methods

        /// <summary>
        /// Builds Parts from a label template and positional parts. Text runs are split on '|' into
        /// separate trimmed labels, and each {n} inserts _parts[n] at that point, so the template
        /// decides screen order, not the argument order. Example: "Set {0} | to {1}" gives label
        /// "Set", part 0, label "to", part 1; the lone space between the bars is dropped.
        /// </summary>
        private void CreateParts(string _strLabel, params NodePart[] _parts)
        {
            // Starts from an empty list so that a repeated call never mixes two layouts.
            Parts = new List<NodePart>();

            // The pattern can match the empty string, so the match sequence ends with an empty
            // match, and its empty groups add nothing.
            foreach (System.Text.RegularExpressions.Match match in partsRegex.Matches(_strLabel))
            {
                // This pattern always has three groups, so both Count checks pass. The effective
                // filters are the trimmed-length test and the group 2 length test.
                if (match.Groups.Count > 1)
                {
                    string strTextPart = match.Groups[1].Value;
                    // Each '|' starts a new label, and pieces that trim to nothing are dropped, so
                    // "a | | b" yields just "a" and "b".
                    string[] strParts = strTextPart.Split('|');
                    foreach (string part in strParts)
                    {
                        string strTrimmedPart = part.Trim();
                        if (strTrimmedPart.Length > 0)
                        {
                            Parts.Add(new NodePartLabel(Editor, strTrimmedPart, false));
                        }
                    }
                }

                if (match.Groups.Count > 2 && match.Groups[2].Value.Length > 0)
                {
                    // The index selects from the params array. An index past its end throws
                    // IndexOutOfRangeException, and an index used twice adds the same part twice.
                    // A part never referenced is left out of Parts and so gets no hole mapping.
                    int i = Convert.ToInt32(match.Groups[2].Value);
                    Parts.Add(_parts[i]);
                }
            }
        }

        /// <summary>
        /// Gives every part its owning widget and indexes the parts bound to a hole. Parts whose
        /// HoleIndex equals byte.MaxValue are parented but not indexed.
        /// </summary>
        private void SetupParts()
        {
            maPartsByHoleIndex = new Dictionary<byte, NodePart>();

            foreach (NodePart part in Parts)
            {
                // Every part, bound or not, is told its widget; GetVariableScope reads a part's
                // ParentNodeWidget when climbing from a piece plugged into that part.
                part.SetParentNodeWidget(this);
                if (part.HoleIndex != byte.MaxValue)
                {
                    // Assignment rather than Add: if two parts report the same hole index, the
                    // later one in display order takes the mapping without error.
                    maPartsByHoleIndex[part.HoleIndex] = part;
                }
            }
        }

        /// <summary>
        /// Event header. For every kind but OnMessage, the template key is "OnEvent" followed by
        /// the enum member name, looked up in the VisualScripting culture, with a single "self"
        /// label as part 0. OnMessage adds an editable message name and a "data" label.
        /// </summary>
        private void SetupEvent(ScriptNodeEventType _eventType, string _strMessageName)
        {
            if (_eventType != ScriptNodeEventType.OnMessage)
            {
                // ResourceManager.GetString returns null for a missing key, and partsRegex.Matches
                // then throws ArgumentNullException, so every event kind other than OnMessage
                // needs its own resource entry.
                CreateParts(
                    CraftStudio.i18n.VisualScripting.ResourceManager.GetString("OnEvent" + _eventType.ToString(), CraftStudio.i18n.VisualScripting.Culture),
                    new NodePartLabel(Editor, "self", true)
                );
            }
            else
            {
                // The message name edits hole 1, since position 0 of HoleValues holds the event
                // kind.
                CreateParts(
                    CraftStudio.i18n.VisualScripting.OnMessage,
                    new NodePartStringValue(Editor, 1, _strMessageName, "name"),
                    new NodePartLabel(Editor, "self", true),
                    new NodePartLabel(Editor, "data", true)
                );
            }
        }

        /// <summary>
        /// Hole 0 is the name being introduced, as a NodePartNewVariable, and hole 1 is the initial
        /// value expression, which gets no placeholder text.
        /// </summary>
        private void SetupDefineLocalVariable(string _strVariableName, ScriptNodeHolePluggable _value)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.CreateLocalVariable,
                new NodePartNewVariable(Editor, 0, _strVariableName, "name"),
                new NodePartExpression(Editor, 1, _value, null)
            );
        }

        /// <summary>
        /// Same holes as SetupDefineLocalVariable, but hole 0 uses NodePartVariable rather than
        /// NodePartNewVariable.
        /// </summary>
        private void SetupSetValue(string _strVariableName, ScriptNodeHolePluggable _value)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.SetValueOf,
                new NodePartVariable(Editor, 0, _strVariableName),
                new NodePartExpression(Editor, 1, _value, null)
            );
        }

        /// <summary>
        /// Reads a variable: a single NodePartVariable on hole 0 inside the localized template.
        /// </summary>
        private void SetupGetValue(string _strVariableName)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.ValueOf,
                new NodePartVariable(Editor, 0, _strVariableName)
            );
        }

        /// <summary>
        /// No parts are passed, so the template must contain no {n}, or CreateParts would index an
        /// empty array.
        /// </summary>
        private void SetupSelfGameObject()
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.SelfGameObject
            );
        }

        /// <summary>
        /// If, ElseIf and While share one shape: the template plus a boolean part on hole 0. They
        /// differ only in template text; frames and container status come from SetupNodeType.
        /// </summary>
        private void SetupIf(ScriptNodeHoleBoolean _booleanValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.If,
                new NodePartBoolean(Editor, 0, _booleanValue)
            );
        }

        /// <summary>
        /// Else has no holes; all of its parts come from the template text.
        /// </summary>
        private void SetupElse()
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Else
            );
        }

        private void SetupElseIf(ScriptNodeHoleBoolean _booleanValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.ElseIf,
                new NodePartBoolean(Editor, 0, _booleanValue)
            );
        }

        private void SetupWhile(ScriptNodeHoleBoolean _booleanValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.While,
                new NodePartBoolean(Editor, 0, _booleanValue)
            );
        }

        /// <summary>
        /// The loop variable is introduced with NodePartNewVariable, and start and end are number
        /// parts at holes 1 and 2.
        /// </summary>
        private void SetupFor(string _strIndexVariableName, ScriptNodeHoleNumber _startNumberValue, ScriptNodeHoleNumber _endNumberValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.For,
                new NodePartNewVariable(Editor, 0, _strIndexVariableName, "variable"),
                new NodePartNumber(Editor, 1, _startNumberValue),
                new NodePartNumber(Editor, 2, _endNumberValue)
            );
        }

        /// <summary>
        /// Four holes: the key-or-index flag as a two-choice drop-down, the key and value variable
        /// names, and the table expression with a localized placeholder.
        /// </summary>
        private void SetupForEach(bool _bUseIndices, string _strKeyVariableName, string _strValueVariableName, ScriptNodeHolePluggable _dictionaryValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.ForEach,
                new NodePartBooleanDropDownBox(Editor, 0, _bUseIndices, CraftStudio.i18n.VisualScripting.ForEachKey, CraftStudio.i18n.VisualScripting.ForEachIndex),
                new NodePartNewVariable(Editor, 1, _strKeyVariableName, "variable"),
                new NodePartNewVariable(Editor, 2, _strValueVariableName, "variable"),
                new NodePartExpression(Editor, 3, _dictionaryValue, CraftStudio.i18n.VisualScripting.TablePlaceholder)
            );
        }

        /// <summary>
        /// Built as a literal list: an em dash label followed by the comment text on hole 0. No
        /// template is involved, so the dash is not localized.
        /// </summary>
        private void SetupComment(string _strValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "—"),
                new NodePartStringValue(Editor, 0, _strValue, CraftStudio.i18n.VisualScripting.CommentPlaceholder)
            };
        }
        
        /// <summary>
        /// Infix layout: left operand (hole 1), operator (hole 0), right operand (hole 2), so
        /// display order differs from storage order. The drop-down pairs each symbol with an
        /// operator token, for example ≠ with "~=".
        /// </summary>
        private void SetupCompare(string _strCompareType, ScriptNodeHolePluggable _leftValue, ScriptNodeHolePluggable _rightValue)
        {
            Parts = new List<NodePart>{
                new NodePartExpression(Editor, 1, _leftValue, null),
                new NodePartStringDropDownBox(Editor, 0, _strCompareType, new KeyValuePair<string, string>("=", @"=="), new KeyValuePair<string, string>("≠", @"~="), new KeyValuePair<string, string>("<", @"<"), new KeyValuePair<string, string>("≤", @"<="), new KeyValuePair<string, string>(">", @">"), new KeyValuePair<string, string>("≥", @">=")),
                new NodePartExpression(Editor, 2, _rightValue, null)
            };
        }

        /// <summary>
        /// Negation: one boolean part on hole 0 inside the localized template.
        /// </summary>
        private void SetupBooleanNot(ScriptNodeHoleBoolean _booleanValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Not,
                new NodePartBoolean(Editor, 0, _booleanValue)
            );
        }

        /// <summary>
        /// Same infix arrangement as comparisons: booleans at holes 1 and 2 around an operator part
        /// stored at hole 0.
        /// </summary>
        private void SetupBooleanOp(string _strOpType, ScriptNodeHoleBoolean _leftValue, ScriptNodeHoleBoolean _rightValue)
        {
            Parts = new List<NodePart>{
                new NodePartBoolean(Editor, 1, _leftValue),
                new NodePartBooleanOp(Editor, 0, _strOpType),
                new NodePartBoolean(Editor, 2, _rightValue)
            };
        }

        /// <summary>
        /// The literal value nodes (text, number, boolean) bind a raw value part to hole 0 instead
        /// of a hole wrapper, matching the unwrapped types cast in the constructor.
        /// </summary>
        private void SetupStringValue(string _strValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Text,
                new NodePartStringValue(Editor, 0, _strValue, "")
            );
        }

        private void SetupNumberValue(double _fValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Number,
                new NodePartNumberValue(Editor, 0, _fValue)
            );
        }

        private void SetupBooleanValue(bool _bValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Boolean,
                new NodePartBooleanValue(Editor, 0, _bValue)
            );
        }

        /// <summary>
        /// Nil has no holes; the template alone is shown.
        /// </summary>
        private void SetupNilValue()
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Nothing
            );
        }

        /// <summary>
        /// Arithmetic node with the same storage layout as comparisons: operator token at hole 0,
        /// operands at holes 1 and 2, shown as operand, operator, operand.
        /// </summary>
        private void SetupBigFourOp(string _strOpType, ScriptNodeHolePluggable _leftExpression, ScriptNodeHolePluggable _rightExpression)
        {
            Parts = new List<NodePart>{
                new NodePartExpression(Editor, 1, _leftExpression, null),
                new NodePartBigFourOp(Editor, 0, _strOpType),
                new NodePartExpression(Editor, 2, _rightExpression, null)
            };
        }

        /// <summary>
        /// Both operands use the localized text placeholder. Their screen order follows where the
        /// JoinedTo template puts {0} and {1}.
        /// </summary>
        private void SetupConcatenate(ScriptNodeHolePluggable _leftExpression, ScriptNodeHolePluggable _rightExpression)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.JoinedTo,
                new NodePartExpression(Editor, 0, _leftExpression, CraftStudio.i18n.VisualScripting.TextPlaceholder),
                new NodePartExpression(Editor, 1, _rightExpression, CraftStudio.i18n.VisualScripting.TextPlaceholder)
            );
        }

        private void SetupMathAbs(ScriptNodeHoleNumber _numberValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Absolute,
                new NodePartNumber(Editor, 0, _numberValue)
            );
        }

        /// <summary>
        /// The number (hole 1) is shown before the function choice (hole 0). The choice stores
        /// "round", "floor" or "ceil", each paired with localized wording.
        /// </summary>
        private void SetupMathRoundFloorCeil(string _strFunction, ScriptNodeHoleNumber _numberValue)
        {
            Parts = new List<NodePart>{
                new NodePartNumber(Editor, 1, _numberValue),
                new NodePartStringDropDownBox(Editor, 0, _strFunction, new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.MathRound, "round"), new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.MathFloor, "floor"), new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.MathCeil, "ceil"))
            };
        }

        /// <summary>
        /// The flag _bIsMax gets the min text first and the max text second; every boolean
        /// drop-down in this file lists the text for the flag's false case first in the same way.
        /// </summary>
        private void SetupMathMinMax(bool _bIsMax, ScriptNodeHoleNumber _leftNumberValue, ScriptNodeHoleNumber _rightNumberValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.MinMax,
                new NodePartBooleanDropDownBox(Editor, 0, _bIsMax, CraftStudio.i18n.VisualScripting.MinMaxModeMin, CraftStudio.i18n.VisualScripting.MinMaxModeMax),
                new NodePartNumber(Editor, 1, _leftNumberValue),
                new NodePartNumber(Editor, 2, _rightNumberValue)
            );
        }

        /// <summary>
        /// Uses fixed English labels instead of a template, so this layout is not localized. The
        /// value, lower bound and upper bound map to holes 0, 1 and 2 in display order.
        /// </summary>
        private void SetupMathClamp(ScriptNodeHoleNumber _numberValue, ScriptNodeHoleNumber _lowerBoundValue, ScriptNodeHoleNumber _upperBoundValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Clamped"),
                new NodePartNumber(Editor, 0, _numberValue),
                new NodePartLabel(Editor, "min"),
                new NodePartNumber(Editor, 1, _lowerBoundValue),
                new NodePartLabel(Editor, "max"),
                new NodePartNumber(Editor, 2, _upperBoundValue)
            };
        }

        private void SetupMathRandomFloat(ScriptNodeHoleNumber _lowerNumberValue, ScriptNodeHoleNumber _upperNumberValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.RandomNumberBetween,
                new NodePartNumber(Editor, 0, _lowerNumberValue),
                new NodePartNumber(Editor, 1, _upperNumberValue)
            );
        }

        private void SetupMathRandomInt(ScriptNodeHoleNumber _lowerNumberValue, ScriptNodeHoleNumber _upperNumberValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.RandomIntegerBetween,
                new NodePartNumber(Editor, 0, _lowerNumberValue),
                new NodePartNumber(Editor, 1, _upperNumberValue)
            );
        }

        /// <summary>
        /// The trigonometric choice (hole 0) comes first and stores "cos", "sin" or "tan"; the
        /// argument is hole 1.
        /// </summary>
        private void SetupMathCosSinTan(string _strTrigoOp, ScriptNodeHoleNumber _numberValue)
        {
            Parts = new List<NodePart>{
                new NodePartStringDropDownBox(Editor, 0, _strTrigoOp, new KeyValuePair<string, string>("Cosinus", "cos"), new KeyValuePair<string, string>("Sinus", "sin"), new KeyValuePair<string, string>("Tangent", "tan")),
                new NodePartLabel(Editor, "of"),
                new NodePartNumber(Editor, 1, _numberValue)
            };
        }

        /// <summary>
        /// Argument order is y then x: y at hole 0, x at hole 1, each placed wherever the template
        /// puts {0} and {1}.
        /// </summary>
        private void SetupMathAtan2(ScriptNodeHoleNumber _yValue, ScriptNodeHoleNumber _xValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.MathAtan2,
                new NodePartNumber(Editor, 0, _yValue),
                new NodePartNumber(Editor, 1, _xValue)
            );
        }

        /// <summary>
        /// The angle at hole 1 is shown before the conversion choice at hole 0. "deg" is paired
        /// with the radians-to-degrees wording and "rad" with degrees-to-radians.
        /// </summary>
        private void SetupMathDegreesRadians(string _strConversionType, ScriptNodeHoleNumber _angleValue)
        {
            Parts = new List<NodePart>{
                new NodePartNumber(Editor, 1, _angleValue),
                new NodePartStringDropDownBox(Editor, 0, _strConversionType, new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.RadiansToDegrees, "deg"), new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.DegreesToRadians, "rad"))
            };
        }

        /// <summary>
        /// Each component label precedes its number part; X, Y and Z map to holes 0, 1 and 2.
        /// </summary>
        private void SetupVector3New(ScriptNodeHoleNumber _xValue, ScriptNodeHoleNumber _yValue, ScriptNodeHoleNumber _zValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "X"),
                new NodePartNumber(Editor, 0, _xValue),
                
                new NodePartLabel(Editor, "Y"),
                new NodePartNumber(Editor, 1, _yValue),

                new NodePartLabel(Editor, "Z"),
                new NodePartNumber(Editor, 2, _zValue)
            };
        }

        /// <summary>
        /// One number at hole 0, labelled as feeding all three components.
        /// </summary>
        private void SetupVector3NewSingle(ScriptNodeHoleNumber _xyzValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "X Y Z"),
                new NodePartNumber(Editor, 0, _xyzValue)
            };
        }

        /// <summary>
        /// The vector comes first at hole 0 and the squared flag second at hole 1, matching the
        /// constructor's cast order.
        /// </summary>
        private void SetupVector3Length(ScriptNodeHoleVector3 _vectorValue, bool _bSquared)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Vector3Length,
                new NodePartVector3(Editor, 0, _vectorValue),
                new NodePartBooleanDropDownBox(Editor, 1, _bSquared, CraftStudio.i18n.VisualScripting.Length, CraftStudio.i18n.VisualScripting.SquaredLength)
            );
        }

        /// <summary>
        /// Normalize and Normalized share this one-vector layout on hole 0 and differ only in
        /// template.
        /// </summary>
        private void SetupVector3Normalize(ScriptNodeHoleVector3 _vectorValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Vector3Normalize,
                new NodePartVector3(Editor, 0, _vectorValue)
            );
        }

        private void SetupVector3Normalized(ScriptNodeHoleVector3 _vectorValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Vector3Normalized,
                new NodePartVector3(Editor, 0, _vectorValue)
            );
        }

        private void SetupVector3Distance(ScriptNodeHoleVector3 _firstVectorValue, ScriptNodeHoleVector3 _secondVectorValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.DistanceFromTo,
                new NodePartVector3(Editor, 0, _firstVectorValue),
                new NodePartVector3(Editor, 1, _secondVectorValue)
            );
        }

        /// <summary>
        /// Hole 3 is the mode and stores "Lerp" or "Slerp"; holes 0 to 2 are the two vectors and
        /// the amount.
        /// </summary>
        private void SetupVector3Interpolation(ScriptNodeHoleVector3 _firstVectorValue, ScriptNodeHoleVector3 _secondVectorValue, ScriptNodeHoleNumber _amountValue, string _strInterpolationMode)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Vector3Interpolation,
                new NodePartVector3(Editor, 0, _firstVectorValue),
                new NodePartVector3(Editor, 1, _secondVectorValue),
                new NodePartNumber(Editor, 2, _amountValue),
                new NodePartStringDropDownBox(Editor, 3, _strInterpolationMode, new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.InterpolationModeLinear, "Lerp"), new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.InterpolationModeSpherical, "Slerp"))
            );
        }

        /// <summary>
        /// Cross, dot, angle and distance all take two vectors at holes 0 and 1 and differ only in
        /// template.
        /// </summary>
        private void SetupVector3Cross(ScriptNodeHoleVector3 _firstVectorValue, ScriptNodeHoleVector3 _secondVectorValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.CrossProduct,
                new NodePartVector3(Editor, 0, _firstVectorValue),
                new NodePartVector3(Editor, 1, _secondVectorValue)
            );
        }

        private void SetupVector3Dot(ScriptNodeHoleVector3 _firstVectorValue, ScriptNodeHoleVector3 _secondVectorValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.DotProduct,
                new NodePartVector3(Editor, 0, _firstVectorValue),
                new NodePartVector3(Editor, 1, _secondVectorValue)
            );
        }

        private void SetupVector3Angle(ScriptNodeHoleVector3 _firstVectorValue, ScriptNodeHoleVector3 _secondVectorValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.AngleBetween,
                new NodePartVector3(Editor, 0, _firstVectorValue),
                new NodePartVector3(Editor, 1, _secondVectorValue)
            );
        }

        /// <summary>
        /// Vector at hole 0, quaternion at hole 1.
        /// </summary>
        private void SetupVector3Rotate(ScriptNodeHoleVector3 _vectorValue, ScriptNodeHoleQuaternion _quaternionValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Vector3Rotate,
                new NodePartVector3(Editor, 0, _vectorValue),
                new NodePartQuaternion(Editor, 1, _quaternionValue)
            );
        }

        /// <summary>
        /// Literal English layout: the position vector at hole 0 and the direction at hole 1, each
        /// after its label.
        /// </summary>
        private void SetupRayNew(ScriptNodeHoleVector3 _positionValue, ScriptNodeHoleVector3 _directionValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "New ray"),

                new NodePartLabel(Editor, "position"),
                new NodePartVector3(Editor, 0, _positionValue),

                new NodePartLabel(Editor, "direction"),
                new NodePartVector3(Editor, 1, _directionValue)
            };
        }

        /// <summary>
        /// Storage and screen order differ. The result flag (hole 1, distance or info) is shown
        /// first, then the ray (hole 0), the target kind (hole 2) and the target expression (hole
        /// 3). The target kind stores a renderer type name or "Plane".
        /// </summary>
        private void SetupRayIntersects(ScriptNodeHolePluggable _rayValue, bool _bFullInfo, string _strTargetType, ScriptNodeHolePluggable _targetValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Hit"),

                new NodePartBooleanDropDownBox(Editor, 1, _bFullInfo, "distance", "info"),

                new NodePartLabel(Editor, "of"),
                new NodePartExpression(Editor, 0, _rayValue, "ray"),

                new NodePartLabel(Editor, "through"),
                new NodePartStringDropDownBox(Editor, 2, _strTargetType, new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.ComponentModelRenderer, "ModelRenderer"), new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.ComponentMapRenderer, "MapRenderer"), new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.ComponentTextRenderer, "TextRenderer"), new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.Plane, "Plane")),
                new NodePartExpression(Editor, 3, _targetValue, "target")
            };
        }

        /// <summary>
        /// Normal vector at hole 0 and distance number at hole 1, after fixed English labels.
        /// </summary>
        private void SetupPlaneNew(ScriptNodeHoleVector3 _normalValue, ScriptNodeHoleNumber _distanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "New plane"),

                new NodePartLabel(Editor, "Normal"),
                new NodePartVector3(Editor, 0, _normalValue),

                new NodePartLabel(Editor, "Distance"),
                new NodePartNumber(Editor, 1, _distanceValue)
            };
        }

        /// <summary>
        /// The angle (hole 1) is shown before the axis (hole 0), the reverse of storage order.
        /// </summary>
        private void SetupQuaternionFromAxisAngle(ScriptNodeHoleVector3 _axisValue, ScriptNodeHoleNumber _angleValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Quaternion from angle"),

                new NodePartNumber(Editor, 1, _angleValue),

                new NodePartLabel(Editor, "around axis"),
                new NodePartVector3(Editor, 0, _axisValue)
            };
        }

        /// <summary>
        /// Two quaternions at holes 0 and 1, and the interpolation amount at hole 2.
        /// </summary>
        private void SetupQuaternionSlerp(ScriptNodeHoleQuaternion _firstQuaternionValue, ScriptNodeHoleQuaternion _secondQuaternionvalue, ScriptNodeHoleNumber _amountValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.QuaternionSlerp,
                new NodePartQuaternion(Editor, 0, _firstQuaternionValue),
                new NodePartQuaternion(Editor, 1, _secondQuaternionvalue),
                new NodePartNumber(Editor, 2, _amountValue)
            );
        }

        /// <summary>
        /// The asset name is a string part with a path placeholder at hole 0, and the asset type
        /// uses a dedicated part at hole 1.
        /// </summary>
        private void SetupFindAsset(ScriptNodeHoleString _assetNameValue, ScriptNodeHoleString _assetTypeValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.FindAsset,
                new NodePartString(Editor, 0, _assetNameValue, CraftStudio.i18n.VisualScripting.AssetPathPlaceholder),
                new NodePartAssetType(Editor, 1, _assetTypeValue)
            );
        }

        private void SetupFindGameObject(ScriptNodeHoleString _gameObjectNameValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GameObjectNamed,
                new NodePartString(Editor, 0, _gameObjectNameValue, CraftStudio.i18n.VisualScripting.NamePlaceholder)
            );
        }

        /// <summary>
        /// Name at hole 0, parent game object at hole 1.
        /// </summary>
        private void SetupCreateGameObject(ScriptNodeHoleString _gameObjectNameValue, ScriptNodeHolePluggable _parentGameObjectValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.CreateGameObject,
                new NodePartString(Editor, 0, _gameObjectNameValue, CraftStudio.i18n.VisualScripting.NamePlaceholder),
                new NodePartGameObject(Editor, 1, _parentGameObjectValue)
            );
        }

        /// <summary>
        /// The scene is an untyped expression slot with no placeholder text.
        /// </summary>
        private void SetupLoadScene(ScriptNodeHolePluggable _sceneValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.SwitchToScene,
                new NodePartExpression(Editor, 0, _sceneValue, null)
            );
        }

        /// <summary>
        /// Scene at hole 0 and parent at hole 1, under fixed English labels.
        /// </summary>
        private void SetupAppendScene(ScriptNodeHolePluggable _sceneValue, ScriptNodeHolePluggable _parentValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Append scene"),

                new NodePartExpression(Editor, 0, _sceneValue, null),

                new NodePartLabel(Editor, "as child of"),
                new NodePartGameObject(Editor, 1, _parentValue)
            };
        }

        /// <summary>
        /// Produces the same labels and hole bindings as SetupAppendScene.
        /// </summary>
        private void SetupAppendScenePiece(ScriptNodeHolePluggable _sceneValue, ScriptNodeHolePluggable _parentValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Append scene"),

                new NodePartExpression(Editor, 0, _sceneValue, null),

                new NodePartLabel(Editor, "as child of"),
                new NodePartGameObject(Editor, 1, _parentValue)
            };
        }

        /// <summary>
        /// Three holes in display order: name (0), scene expression (1), parent (2).
        /// </summary>
        private void SetupInstantiate(ScriptNodeHoleString _nameValue, ScriptNodeHolePluggable _sceneValue, ScriptNodeHolePluggable _parentValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "New game object named"),

                new NodePartString(Editor, 0, _nameValue, "name"),

                new NodePartLabel(Editor, "containing instance of"),
                new NodePartExpression(Editor, 1, _sceneValue, "scene"),

                new NodePartLabel(Editor, "as child of"),
                new NodePartGameObject(Editor, 2, _parentValue)
            };
        }

        /// <summary>
        /// A single expression slot whose placeholder covers both game objects and components.
        /// </summary>
        private void SetupDestroy(ScriptNodeHolePluggable _destroyableValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Destroy,
                new NodePartExpression(Editor, 0, _destroyableValue, CraftStudio.i18n.VisualScripting.GameObjectOrComponentPlaceholder)
            );
        }

        /// <summary>
        /// No holes; template only, so it must contain no {n}.
        /// </summary>
        private void SetupExit()
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Exit
            );
        }

        private void SetupPrint(ScriptNodeHolePluggable _value)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.Print,
                new NodePartExpression(Editor, 0, _value, null)
            );
        }

        /// <summary>
        /// Gravity vector at hole 0 after a fixed English label.
        /// </summary>
        private void SetupPhysicsSetGravity(ScriptNodeHoleVector3 _gravity)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set gravity"),

                new NodePartVector3(Editor, 0, _gravity)
            };
        }

        /// <summary>
        /// Width at hole 0 and height at hole 1.
        /// </summary>
        private void SetupScreenSetSize(ScriptNodeHoleNumber _x, ScriptNodeHoleNumber _y)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set screen"),

                new NodePartLabel(Editor, "width"),
                new NodePartNumber(Editor, 0, _x),

                new NodePartLabel(Editor, "height"),
                new NodePartNumber(Editor, 1, _y)
            };
        }

        /// <summary>
        /// A single label and no holes, so nothing is added to maPartsByHoleIndex.
        /// </summary>
        private void SetupScreenGetSize()
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Get screen size"),
            };
        }

        /// <summary>
        /// One boolean part at hole 0.
        /// </summary>
        private void SetupScreenSetResizable(ScriptNodeHoleBoolean _resizable)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set screen resizable"),

                new NodePartBoolean(Editor, 0, _resizable)
            };
        }

        /// <summary>
        /// Volume number at hole 0 inside the localized template.
        /// </summary>
        private void SetupAudioSetMasterVolume(ScriptNodeHoleNumber _volume)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.SetMasterVolume,
                new NodePartNumber(Editor, 0, _volume)
            );
        }

        /// <summary>
        /// The four input queries share one shape: a string part at hole 0 with the name
        /// placeholder, differing only in template.
        /// </summary>
        private void SetupInputGetAxisValue(ScriptNodeHoleString _axisNameValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GetAxisValue,
                new NodePartString(Editor, 0, _axisNameValue, CraftStudio.i18n.VisualScripting.NamePlaceholder)
            );
        }

        private void SetupInputIsButtonDown(ScriptNodeHoleString _buttonNameValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.IsButtonDown,
                new NodePartString(Editor, 0, _buttonNameValue, CraftStudio.i18n.VisualScripting.NamePlaceholder)
            );
        }

        private void SetupInputWasButtonJustPressed(ScriptNodeHoleString _buttonNameValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.WasButtonJustPressed,
                new NodePartString(Editor, 0, _buttonNameValue, CraftStudio.i18n.VisualScripting.NamePlaceholder)
            );
        }

        private void SetupInputWasButtonJustReleased(ScriptNodeHoleString _buttonNameValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.WasButtonJustReleased,
                new NodePartString(Editor, 0, _buttonNameValue, CraftStudio.i18n.VisualScripting.NamePlaceholder)
            );
        }

        /// <summary>
        /// Unlike the other boolean drop-downs here, this one receives a ScriptNodeHoleBoolean
        /// value rather than a bool, with the invisible text before the visible text.
        /// </summary>
        private void SetupInputSetMouseVisible(ScriptNodeHoleBoolean _visibleValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.SetMouseVisible,
                new NodePartBooleanDropDownBox(Editor, 0, _visibleValue, CraftStudio.i18n.VisualScripting.Invisible, CraftStudio.i18n.VisualScripting.Visible)
            );
        }

        /// <summary>
        /// Raw bool at hole 0, with the lock text first and the unlock text second, following the
        /// _bUnlockValue name.
        /// </summary>
        private void SetupInputLockOrUnlockMouse(bool _bUnlockValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.LockOrUnlockMouse,
                new NodePartBooleanDropDownBox(Editor, 0, _bUnlockValue, CraftStudio.i18n.VisualScripting.Lock, CraftStudio.i18n.VisualScripting.Unlock)
            );
        }

        /// <summary>
        /// Raw bool at hole 0 choosing between position and delta.
        /// </summary>
        private void SetupInputGetMousePositionOrDelta(bool _bDeltaValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GetMousePositionOrDelta,
                new NodePartBooleanDropDownBox(Editor, 0, _bDeltaValue, CraftStudio.i18n.VisualScripting.MousePosition, CraftStudio.i18n.VisualScripting.MouseDelta)
            );
        }

        /// <summary>
        /// The game object getters and setters put the game object part at hole 0 and any value at
        /// hole 1.
        /// </summary>
        private void SetupGameObjectGetName(ScriptNodeHolePluggable _gameObjectValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GameObjectGetName,
                new NodePartGameObject(Editor, 0, _gameObjectValue)
            );
        }

        private void SetupGameObjectSetName(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleString _nameValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GameObjectSetName,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartString(Editor, 1, _nameValue, CraftStudio.i18n.VisualScripting.NewNamePlaceholder)
            );
        }

        private void SetupGameObjectGetParent(ScriptNodeHolePluggable _gameObjectValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GameObjectGetParent,
                new NodePartGameObject(Editor, 0, _gameObjectValue)
            );
        }

        private void SetupGameObjectSetParent(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHolePluggable _parentGameObjectValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GameObjectSetParent,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartGameObject(Editor, 1, _parentGameObjectValue)
            );
        }

        private void SetupGameObjectGetChildren(ScriptNodeHolePluggable _gameObjectValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GameObjectGetChildren,
                new NodePartGameObject(Editor, 0, _gameObjectValue)
            );
        }

        /// <summary>
        /// The component type uses a dedicated part at hole 1. The create variant below builds the
        /// same arrangement with another template.
        /// </summary>
        private void SetupGameObjectGetComponent(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleString _componentTypeValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GameObjectGetComponent,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartComponentType(Editor, 1, _componentTypeValue)
            );
        }

        private void SetupGameObjectCreateComponent(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleString _componentTypeValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GameObjectCreateComponent,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartComponentType(Editor, 1, _componentTypeValue)
            );
        }

        /// <summary>
        /// The script (hole 1) is shown before the game object (hole 0), reversing storage order;
        /// the create variant below does the same.
        /// </summary>
        private void SetupGameObjectGetScriptedBehavior(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHolePluggable _scriptValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Scripted behavior"),

                new NodePartExpression(Editor, 1, _scriptValue, "script"),

                new NodePartLabel(Editor, "of"),
                new NodePartGameObject(Editor, 0, _gameObjectValue),
            };
        }

        private void SetupGameObjectCreateScriptedBehavior(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHolePluggable _scriptValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "New behavior"),

                new NodePartExpression(Editor, 1, _scriptValue, "script"),

                new NodePartLabel(Editor, "on"),
                new NodePartGameObject(Editor, 0, _gameObjectValue),
            };
        }

        /// <summary>
        /// Target game object at hole 0, message name as a raw string at hole 1, and an argument
        /// expression at hole 2.
        /// </summary>
        private void SetupGameObjectSendMessage(ScriptNodeHolePluggable _targetGameObjectValue, string _strMessageName, ScriptNodeHolePluggable _argsValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GameObjectSendMessage,
                new NodePartGameObject(Editor, 0, _targetGameObjectValue),
                new NodePartStringValue(Editor, 1, _strMessageName, CraftStudio.i18n.VisualScripting.NamePlaceholder),
                new NodePartExpression(Editor, 2, _argsValue, null)
            );
        }

        /// <summary>
        /// The transform setters share one layout: game object (0), value (1), and, where present,
        /// a global-or-local flag (2). Only the templates differ.
        /// </summary>
        private void SetupTransformSetPosition(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleVector3 _positionValue, bool _bLocal)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformSetPosition,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartVector3(Editor, 1, _positionValue),
                new NodePartBooleanDropDownBox(Editor, 2, _bLocal, CraftStudio.i18n.VisualScripting.PositionModeGlobal, CraftStudio.i18n.VisualScripting.PositionModeLocal)
            );
        }

        private void SetupTransformSetOrientation(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleQuaternion _orientationValue, bool _bLocal)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformSetOrientation,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartQuaternion(Editor, 1, _orientationValue),
                new NodePartBooleanDropDownBox(Editor, 2, _bLocal, CraftStudio.i18n.VisualScripting.OrientationModeGlobal, CraftStudio.i18n.VisualScripting.OrientationModeLocal)
            );
        }

        /// <summary>
        /// Same shape as the position setter, but the flag's choices use the fixed English texts
        /// "Global" and "Local" instead of resources.
        /// </summary>
        private void SetupTransformSetEulerAngles(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleVector3 _eulerAnglesValue, bool _bLocal)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformSetEulerAngles,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartVector3(Editor, 1, _eulerAnglesValue),
                new NodePartBooleanDropDownBox(Editor, 2, _bLocal, "Global", "Local")
            );
        }

        private void SetupTransformSetLocalScale(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleVector3 _scaleValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformSetLocalScale,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartVector3(Editor, 1, _scaleValue)
            );
        }

        /// <summary>
        /// The getters take the game object at hole 0 and the global-or-local flag at hole 1.
        /// </summary>
        private void SetupTransformGetPosition(ScriptNodeHolePluggable _gameObjectValue, bool _bLocal)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformGetPosition,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartBooleanDropDownBox(Editor, 1, _bLocal, CraftStudio.i18n.VisualScripting.PositionModeGlobal, CraftStudio.i18n.VisualScripting.PositionModeLocal)
            );
        }

        private void SetupTransformGetOrientation(ScriptNodeHolePluggable _gameObjectValue, bool _bLocal)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformGetOrientation,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartBooleanDropDownBox(Editor, 1, _bLocal, CraftStudio.i18n.VisualScripting.OrientationModeGlobal, CraftStudio.i18n.VisualScripting.OrientationModeLocal)
            );
        }

        private void SetupTransformGetEulerAngles(ScriptNodeHolePluggable _gameObjectValue, bool _bLocal)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformGetEulerAngles,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartBooleanDropDownBox(Editor, 1, _bLocal, CraftStudio.i18n.VisualScripting.EulerAnglesModeGlobal, CraftStudio.i18n.VisualScripting.EulerAnglesModeLocal)
            );
        }

        private void SetupTransformGetLocalScale(ScriptNodeHolePluggable _gameObjectValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformGetLocalScale,
                new NodePartGameObject(Editor, 0, _gameObjectValue)
            );
        }

        /// <summary>
        /// The space at hole 2 is a string storing "Global", "Local" or "Oriented", not a boolean
        /// flag.
        /// </summary>
        private void SetupTransformMove(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleVector3 _offsetValue, string _strSpace)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformMove,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartVector3(Editor, 1, _offsetValue),
                new NodePartStringDropDownBox(Editor, 2, _strSpace, new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.OffsetModeGlobal, "Global"), new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.OffsetModeLocal, "Local"), new KeyValuePair<string, string>(CraftStudio.i18n.VisualScripting.OffsetModeOriented, "Oriented"))
            );
        }

        private void SetupTransformRotate(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleQuaternion _offsetValue, bool _bLocal)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformRotate,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartQuaternion(Editor, 1, _offsetValue),
                new NodePartBooleanDropDownBox(Editor, 2, _bLocal, CraftStudio.i18n.VisualScripting.OrientationModeGlobal, CraftStudio.i18n.VisualScripting.OrientationModeLocal)
            );
        }

        private void SetupTransformRotateEulerAngles(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleVector3 _offsetValue, bool _bLocal)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformRotateEulerAngles,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartVector3(Editor, 1, _offsetValue),
                new NodePartBooleanDropDownBox(Editor, 2, _bLocal, CraftStudio.i18n.VisualScripting.EulerAnglesModeGlobal, CraftStudio.i18n.VisualScripting.EulerAnglesModeLocal)
            );
        }

        private void SetupTransformLookAt(ScriptNodeHolePluggable _gameObjectValue, ScriptNodeHoleVector3 _targetValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.TransformLookAt,
                new NodePartGameObject(Editor, 0, _gameObjectValue),
                new NodePartVector3(Editor, 1, _targetValue)
            );
        }

        /// <summary>
        /// Camera at hole 0 and projection mode at hole 1; the mode drop-down stores "Perspective"
        /// or "Orthographic".
        /// </summary>
        public void SetupCameraSetProjectionMode(ScriptNodeHolePluggable _cameraValue, ScriptNodeHoleCameraProjectionMode _projectionModeValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set projection mode of"),
                new NodePartExpression(Editor, 0, _cameraValue, "camera"),

                new NodePartLabel(Editor, "to"),
                new NodePartStringDropDownBox(Editor, 1, _projectionModeValue, new KeyValuePair<string, string>("Perspective", "Perspective"), new KeyValuePair<string, string>("Orthographic", "Orthographic"))
            };
        }

        /// <summary>
        /// Stand-alone mode value: the drop-down at hole 0 comes before its label.
        /// </summary>
        public void SetupCameraProjectionMode(string _strProjectionMode)
        {
            Parts = new List<NodePart>{
                new NodePartStringDropDownBox(Editor, 0, _strProjectionMode, new KeyValuePair<string, string>("Perspective", "Perspective"), new KeyValuePair<string, string>("Orthographic", "Orthographic")),
                new NodePartLabel(Editor, "projection")
            };
        }

        /// <summary>
        /// Field-of-view number at hole 1, followed by a trailing "degrees" label.
        /// </summary>
        public void SetupCameraSetFOV(ScriptNodeHolePluggable _cameraValue, ScriptNodeHoleNumber _fovValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set field of view of"),
                new NodePartExpression(Editor, 0, _cameraValue, "camera"),

                new NodePartLabel(Editor, "to"),
                new NodePartNumber(Editor, 1, _fovValue),
                new NodePartLabel(Editor, "degrees")
            };
        }

        public void SetupCameraSetOrthographicScale(ScriptNodeHolePluggable _cameraValue, ScriptNodeHoleNumber _scaleValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set orthographic scale of"),
                new NodePartExpression(Editor, 0, _cameraValue, "camera"),

                new NodePartLabel(Editor, "to"),
                new NodePartNumber(Editor, 1, _scaleValue)
            };
        }

        /// <summary>
        /// The choice (hole 1) between "FOV" and "OrthographicScale" is shown before the camera
        /// (hole 0).
        /// </summary>
        public void SetupCameraGetFOVOrthographicScale(ScriptNodeHolePluggable _cameraValue, string _strFunctionName)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Get"),
                new NodePartStringDropDownBox(Editor, 1, _strFunctionName, new KeyValuePair<string, string>("field of view", @"FOV"), new KeyValuePair<string, string>("orthographic scale", "OrthographicScale")),
                new NodePartLabel(Editor, "of"),
                new NodePartExpression(Editor, 0, _cameraValue, "camera")
            };
        }

        /// <summary>
        /// Camera at hole 0; X and Y of the normalized position at holes 1 and 2.
        /// </summary>
        public void SetupCameraSetRenderViewportPosition(ScriptNodeHolePluggable _cameraValue, ScriptNodeHoleNumber _xValue, ScriptNodeHoleNumber _yValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set normalized viewport position of"),
                new NodePartExpression(Editor, 0, _cameraValue, "camera"),

                new NodePartLabel(Editor, "to"),
                new NodePartLabel(Editor, "X"),
                new NodePartNumber(Editor, 1, _xValue),
                new NodePartLabel(Editor, "Y"),
                new NodePartNumber(Editor, 2, _yValue)
            };
        }

        /// <summary>
        /// Same arrangement as the position setter, with width and height at holes 1 and 2.
        /// </summary>
        public void SetupCameraSetRenderViewportSize(ScriptNodeHolePluggable _cameraValue, ScriptNodeHoleNumber _wValue, ScriptNodeHoleNumber _hValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set normalized viewport size of"),
                new NodePartExpression(Editor, 0, _cameraValue, "camera"),

                new NodePartLabel(Editor, "to"),
                new NodePartLabel(Editor, "width"),
                new NodePartNumber(Editor, 1, _wValue),
                new NodePartLabel(Editor, "height"),
                new NodePartNumber(Editor, 2, _hValue)
            };
        }

        /// <summary>
        /// Two untyped expressions: the camera at hole 0 and the screen position at hole 1, the
        /// latter with no placeholder text.
        /// </summary>
        public void SetupCameraCreateRay(ScriptNodeHolePluggable _cameraValue, ScriptNodeHolePluggable _positionValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Forward ray from"),
                new NodePartExpression(Editor, 0, _cameraValue, "camera"),

                new NodePartLabel(Editor, "at screen position"),
                new NodePartExpression(Editor, 1, _positionValue, null)
            };
        }

        /// <summary>
        /// Body at hole 0 and type choice at hole 1, storing "Dynamic", "Static" or "Kinematic".
        /// </summary>
        public void SetupPhysicsSetBodyType(ScriptNodeHolePluggable _physicsValue, ScriptNodeHolePhysicsBodyType _bodyTypeValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set type of"),
                new NodePartExpression(Editor, 0, _physicsValue, "physics body"),

                new NodePartLabel(Editor, "to"),
                new NodePartStringDropDownBox(Editor, 1, _bodyTypeValue, new KeyValuePair<string, string>("Dynamic", "Dynamic"), new KeyValuePair<string, string>("Static", "Static"), new KeyValuePair<string, string>("Kinematic", "Kinematic"))
            };
        }

        /// <summary>
        /// Stand-alone body type value at hole 0, before its label.
        /// </summary>
        public void SetupPhysicsBodyType(string _strBodyTypeValue)
        {
            Parts = new List<NodePart>{
                new NodePartStringDropDownBox(Editor, 0, _strBodyTypeValue, new KeyValuePair<string, string>("Dynamic", "Dynamic"), new KeyValuePair<string, string>("Static", "Static"), new KeyValuePair<string, string>("Kinematic", "Kinematic")),
                new NodePartLabel(Editor, "body type"),
            };
        }

        public void SetupPhysicsSetMass(ScriptNodeHolePluggable _physicsValue, ScriptNodeHoleNumber _massValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set mass of"),
                new NodePartExpression(Editor, 0, _physicsValue, "physics body"),

                new NodePartLabel(Editor, "to"),
                new NodePartNumber(Editor, 1, _massValue)
            };
        }

        /// <summary>
        /// Five holes: body (0); the position-or-rotation flag (1), shown first; then one boolean
        /// per axis at holes 2 to 4. These labels bypass CreateParts, so the spaces in "Freeze "
        /// and " of" reach NodePartLabel as written.
        /// </summary>
        public void SetupPhysicsSetFreezePositionOrRotation(ScriptNodeHolePluggable _physicsValue, bool _bRotation, ScriptNodeHoleBoolean _xValue, ScriptNodeHoleBoolean _yValue, ScriptNodeHoleBoolean _zValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Freeze "),
                new NodePartBooleanDropDownBox(Editor, 1, _bRotation, "Position", "Rotation"),

                new NodePartLabel(Editor, " of"),
                new NodePartExpression(Editor, 0, _physicsValue, "physics body"),

                new NodePartLabel(Editor, "on axes"),
                new NodePartLabel(Editor, "X"),
                new NodePartBoolean(Editor, 2, _xValue),

                new NodePartLabel(Editor, "Y"),
                new NodePartBoolean(Editor, 3, _yValue),

                new NodePartLabel(Editor, "Z"),
                new NodePartBoolean(Editor, 4, _zValue)
            };
        }

        /// <summary>
        /// The three shape setups put the body at hole 0 and the shape dimensions after it.
        /// </summary>
        public void SetupPhysicsSetupAsBox(ScriptNodeHolePluggable _physicsValue, ScriptNodeHoleVector3 _sizeValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Setup"),
                new NodePartExpression(Editor, 0, _physicsValue, "physics body"),
                new NodePartLabel(Editor, "as box"),

                new NodePartLabel(Editor, "size"),
                new NodePartVector3(Editor, 1, _sizeValue)
            };
        }

        public void SetupPhysicsSetupAsSphere(ScriptNodeHolePluggable _physicsValue, ScriptNodeHoleNumber _radiusValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Setup"),
                new NodePartExpression(Editor, 0, _physicsValue, "physics body"),
                new NodePartLabel(Editor, "as sphere"),

                new NodePartLabel(Editor, "radius"),
                new NodePartNumber(Editor, 1, _radiusValue)
            };
        }

        public void SetupPhysicsSetupAsCapsule(ScriptNodeHolePluggable _physicsValue, ScriptNodeHoleNumber _radiusValue, ScriptNodeHoleNumber _heightValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Setup"),
                new NodePartExpression(Editor, 0, _physicsValue, "physics body"),
                new NodePartLabel(Editor, "as capsule"),

                new NodePartLabel(Editor, "radius"),
                new NodePartNumber(Editor, 1, _radiusValue),

                new NodePartLabel(Editor, "height"),
                new NodePartNumber(Editor, 2, _heightValue)
            };
        }

        /// <summary>
        /// Body at hole 0, map at hole 1 and tile set at hole 2; the resource placeholder strings
        /// serve here as label text.
        /// </summary>
        public void SetupPhysicsSetupAsMap(ScriptNodeHolePluggable _physicsValue, ScriptNodeHolePluggable _mapValue, ScriptNodeHolePluggable _tileSetValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Setup"),
                new NodePartExpression(Editor, 0, _physicsValue, "physics body"),
                new NodePartLabel(Editor, "as map collider"),

                new NodePartLabel(Editor, CraftStudio.i18n.VisualScripting.MapPlaceholder),
                new NodePartExpression(Editor, 1, _mapValue, null),

                new NodePartLabel(Editor, CraftStudio.i18n.VisualScripting.TileSetPlaceholder),
                new NodePartExpression(Editor, 2, _tileSetValue, null)
            };
        }

        /// <summary>
        /// The warp and offset setups take the body at hole 0 and the target value at hole 1.
        /// </summary>
        public void SetupPhysicsWarpPosition(ScriptNodeHolePluggable _physics, ScriptNodeHoleVector3 _vectorValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Warp position of"),
                new NodePartExpression(Editor, 0, _physics, "physics body"),

                new NodePartLabel(Editor, "to"),
                new NodePartVector3(Editor, 1, _vectorValue)
            };
        }

        /// <summary>
        /// The flag (hole 1) and the offset vector (hole 2) are shown before the body (hole 0).
        /// </summary>
        public void SetupPhysicsOffsetPosition(ScriptNodeHolePluggable _physics, bool _bOriented, ScriptNodeHoleVector3 _vectorValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Apply"),
                new NodePartBooleanDropDownBox(Editor, 1, _bOriented, "Global", "Oriented"),
                new NodePartLabel(Editor, "offset"),
                new NodePartVector3(Editor, 2, _vectorValue),

                new NodePartLabel(Editor, "to"),
                new NodePartExpression(Editor, 0, _physics, "physics body"),
            };
        }

        public void SetupPhysicsWarpEulerAngles(ScriptNodeHolePluggable _physics, ScriptNodeHoleVector3 _vectorValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Warp Euler angles of"),
                new NodePartExpression(Editor, 0, _physics, "physics body"),

                new NodePartLabel(Editor, "to"),
                new NodePartVector3(Editor, 1, _vectorValue)
            };
        }

        public void SetupPhysicsWarpOrientation(ScriptNodeHolePluggable _physics, ScriptNodeHoleQuaternion _quaternionValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Warp orientation of"),
                new NodePartExpression(Editor, 0, _physics, "physics body"),

                new NodePartLabel(Editor, "to"),
                new NodePartQuaternion(Editor, 1, _quaternionValue)
            };
        }

        public void SetupPhysicsOffsetEulerAngles(ScriptNodeHolePluggable _physics, ScriptNodeHoleVector3 _vectorValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Offset Euler Angles of"),
                new NodePartExpression(Editor, 0, _physics, "physics body"),

                new NodePartLabel(Editor, "by"),
                new NodePartVector3(Editor, 1, _vectorValue)
            };
        }

        public void SetupPhysicsOffsetOrientation(ScriptNodeHolePluggable _physics, ScriptNodeHoleQuaternion _quaternionValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Offset orientation of"),
                new NodePartExpression(Editor, 0, _physics, "physics body"),

                new NodePartLabel(Editor, "by"),
                new NodePartQuaternion(Editor, 1, _quaternionValue)
            };
        }

        /// <summary>
        /// The velocity and friction accessors all use the "dynamic body" placeholder for the body
        /// at hole 0, with any value at hole 1.
        /// </summary>
        public void SetupPhysicsGetLinearVelocity(ScriptNodeHolePluggable _physicsValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Get linear velocity of"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body")
            };
        }

        public void SetupPhysicsSetLinearVelocity(ScriptNodeHolePluggable _physicsValue, ScriptNodeHoleVector3 _velocityValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set linear velocity of"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body"),

                new NodePartLabel(Editor, "to"),
                new NodePartVector3(Editor, 1, _velocityValue)
            };
        }

        public void SetupPhysicsGetAngularVelocity(ScriptNodeHolePluggable _physicsValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Get angular velocity of"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body")
            };
        }

        public void SetupPhysicsSetAngularVelocity(ScriptNodeHolePluggable _physicsValue, ScriptNodeHoleVector3 _velocityValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set angular velocity of"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body"),

                new NodePartLabel(Editor, "to"),
                new NodePartVector3(Editor, 1, _velocityValue)
            };
        }

        /// <summary>
        /// The flag at hole 1 chooses force or impulse. The vector is hole 2, and the body is hole
        /// 0, shown last.
        /// </summary>
        public void SetupPhysicsApplyForceOrImpulse(ScriptNodeHolePluggable _physicsValue, bool _bImpulse, ScriptNodeHoleVector3 _vectorValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Apply"),
                new NodePartBooleanDropDownBox(Editor, 1, _bImpulse, "Force", "Impulse"),
                new NodePartVector3(Editor, 2, _vectorValue),

                new NodePartLabel(Editor, "on"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body")
            };
        }

        /// <summary>
        /// Same layout as the force node, with torque and angular impulse as the two choices.
        /// </summary>
        public void SetupPhysicsApplyTorqueOrAngularImpulse(ScriptNodeHolePluggable _physicsValue, bool _bImpulse, ScriptNodeHoleVector3 _vectorValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Apply"),
                new NodePartBooleanDropDownBox(Editor, 1, _bImpulse, "Torque", "Angular Impulse"),
                new NodePartVector3(Editor, 2, _vectorValue),

                new NodePartLabel(Editor, "on"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body")
            };
        }

        public void SetupPhysicsGetFriction(ScriptNodeHolePluggable _physicsValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Get friction of"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body")
            };
        }

        public void SetupPhysicsSetFriction(ScriptNodeHolePluggable _physicsValue, ScriptNodeHoleNumber _frictionValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set friction of"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body"),

                new NodePartLabel(Editor, "to"),
                new NodePartNumber(Editor, 1, _frictionValue)
            };
        }

        public void SetupPhysicsGetAnisotropicFriction(ScriptNodeHolePluggable _physicsValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Get anisotropic friction of"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body")
            };
        }

        public void SetupPhysicsSetAnisotropicFriction(ScriptNodeHolePluggable _physicsValue, ScriptNodeHoleVector3 _frictionValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set anisotropic friction of"),
                new NodePartExpression(Editor, 0, _physicsValue, "dynamic body"),

                new NodePartLabel(Editor, "to"),
                new NodePartVector3(Editor, 1, _frictionValue)
            };
        }

        /// <summary>
        /// Renderer expression at hole 0 and opacity at hole 1, inside the localized template.
        /// </summary>
        private void SetupSetOpacity(ScriptNodeHolePluggable _rndrValue, ScriptNodeHoleNumber _opacityValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.SetOpacity,
                new NodePartExpression(Editor, 0, _rndrValue, CraftStudio.i18n.VisualScripting.RendererPlaceholder),
                new NodePartNumber(Editor, 1, _opacityValue)
            );
        }

        private void SetupGetOpacity(ScriptNodeHolePluggable _rndrValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GetOpacity,
                new NodePartExpression(Editor, 0, _rndrValue, CraftStudio.i18n.VisualScripting.RendererPlaceholder)
            );
        }

        /// <summary>
        /// Model renderer at hole 0 and model at hole 1, each with its own placeholder.
        /// </summary>
        private void SetupSetModel(ScriptNodeHolePluggable _modelRndrValue, ScriptNodeHolePluggable _modelValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.SetModel,
                new NodePartExpression(Editor, 0, _modelRndrValue, CraftStudio.i18n.VisualScripting.ModelRendererPlaceholder),
                new NodePartExpression(Editor, 1, _modelValue, CraftStudio.i18n.VisualScripting.ModelPlaceholder)
            );
        }

        private void SetupGetModel(ScriptNodeHolePluggable _modelRndrValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GetModel,
                new NodePartExpression(Editor, 0, _modelRndrValue, CraftStudio.i18n.VisualScripting.ModelRendererPlaceholder)
            );
        }

        private void SetupSetAnimation(ScriptNodeHolePluggable _modelRndrValue, ScriptNodeHolePluggable _animationValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.SetAnimation,
                new NodePartExpression(Editor, 0, _modelRndrValue, CraftStudio.i18n.VisualScripting.ModelRendererPlaceholder),
                new NodePartExpression(Editor, 1, _animationValue, CraftStudio.i18n.VisualScripting.ModelAnimationPlaceholder)
            );
        }

        private void SetupGetAnimation(ScriptNodeHolePluggable _modelRndrValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GetAnimation,
                new NodePartExpression(Editor, 0, _modelRndrValue, CraftStudio.i18n.VisualScripting.ModelRendererPlaceholder)
            );
        }

        /// <summary>
        /// Renderer at hole 0 and loop flag at hole 1. The label "Start playback on " is passed
        /// with its trailing space since it bypasses CreateParts.
        /// </summary>
        private void SetupStartAnimationPlayback(ScriptNodeHolePluggable _modelRndrValue, ScriptNodeHoleBoolean _loopValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Start playback on "),
                new NodePartExpression(Editor, 0, _modelRndrValue, CraftStudio.i18n.VisualScripting.ModelRendererPlaceholder),
                new NodePartLabel(Editor, "looping"),
                new NodePartBoolean(Editor, 1, _loopValue)
            };
        }

        private void SetupStopAnimationPlayback(ScriptNodeHolePluggable _modelRndrValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Stop playback on "),
                new NodePartExpression(Editor, 0, _modelRndrValue, CraftStudio.i18n.VisualScripting.ModelRendererPlaceholder)
            };
        }

        private void SetupIsAnimationPlaying(ScriptNodeHolePluggable _modelRndrValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.IsAnimationPlaying,
                new NodePartExpression(Editor, 0, _modelRndrValue, CraftStudio.i18n.VisualScripting.ModelRendererPlaceholder)
            );
        }

        private void SetupSetAnimationTime(ScriptNodeHolePluggable _modelRndrValue, ScriptNodeHoleNumber _timeValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set animation time of"),
                new NodePartExpression(Editor, 0, _modelRndrValue, CraftStudio.i18n.VisualScripting.ModelRendererPlaceholder),

                new NodePartLabel(Editor, "to"),
                new NodePartNumber(Editor, 1, _timeValue)
            };
        }

        /// <summary>
        /// The block name (hole 1) is shown before the model renderer (hole 0).
        /// </summary>
        private void SetupGetBlockTransform(ScriptNodeHolePluggable _modelRndrValue, ScriptNodeHoleString _blockNameValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Transform of block"),
                new NodePartString(Editor, 1, _blockNameValue, "name"),
                new NodePartLabel(Editor, "in"),
                new NodePartExpression(Editor, 0, _modelRndrValue, CraftStudio.i18n.VisualScripting.ModelRendererPlaceholder)
            };
        }

        /// <summary>
        /// The map renderer accessors put the renderer at hole 0 and the map or tile set at hole 1.
        /// </summary>
        private void SetupSetMap(ScriptNodeHolePluggable _mapRndrValue, ScriptNodeHolePluggable _mapValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set"),
                new NodePartExpression(Editor, 0, _mapRndrValue, CraftStudio.i18n.VisualScripting.MapRendererPlaceholder),

                new NodePartLabel(Editor, "to display"),
                new NodePartExpression(Editor, 1, _mapValue, "map")
            };
        }

        private void SetupGetMap(ScriptNodeHolePluggable _mapRndrValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Map displayed by"),
                new NodePartExpression(Editor, 0, _mapRndrValue, CraftStudio.i18n.VisualScripting.MapRendererPlaceholder)
            };
        }

        private void SetupSetTileSet(ScriptNodeHolePluggable _mapRndrValue, ScriptNodeHolePluggable _tileSetValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set"),
                new NodePartExpression(Editor, 0, _mapRndrValue, CraftStudio.i18n.VisualScripting.MapRendererPlaceholder),

                new NodePartLabel(Editor, "to use"),
                new NodePartExpression(Editor, 1, _tileSetValue, CraftStudio.i18n.VisualScripting.TileSetPlaceholder)
            };
        }

        private void SetupGetTileSet(ScriptNodeHolePluggable _mapRndrValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Tile set used by"),
                new NodePartExpression(Editor, 0, _mapRndrValue, CraftStudio.i18n.VisualScripting.MapRendererPlaceholder)
            };
        }

        /// <summary>
        /// Tile set at hole 0 and block type number at hole 1.
        /// </summary>
        private void SetupGetBlockTypeShape(ScriptNodeHolePluggable _tileSetValue, ScriptNodeHoleNumber _blockTypeValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Block shape in"),
                new NodePartExpression(Editor, 0, _tileSetValue, CraftStudio.i18n.VisualScripting.TileSetPlaceholder),

                new NodePartLabel(Editor, "for ID"),
                new NodePartNumber(Editor, 1, _blockTypeValue)
            };
        }

        /// <summary>
        /// Map at hole 0 and the X, Y, Z coordinates at holes 1 to 3; the orientation query below
        /// uses the same arrangement.
        /// </summary>
        private void SetupMapGetBlockIDAt(ScriptNodeHolePluggable _mapValue, ScriptNodeHoleNumber _xValue, ScriptNodeHoleNumber _yValue, ScriptNodeHoleNumber _zValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Block ID in"),
                new NodePartExpression(Editor, 0, _mapValue, "map"),

                new NodePartLabel(Editor, "at coordinates"),
                new NodePartLabel(Editor, "X"),
                new NodePartNumber(Editor, 1, _xValue),
                new NodePartLabel(Editor, "Y"),
                new NodePartNumber(Editor, 2, _yValue),
                new NodePartLabel(Editor, "Z"),
                new NodePartNumber(Editor, 3, _zValue)
            };
        }

        private void SetupMapGetBlockOrientationAt(ScriptNodeHolePluggable _mapValue, ScriptNodeHoleNumber _xValue, ScriptNodeHoleNumber _yValue, ScriptNodeHoleNumber _zValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Block orientation in"),
                new NodePartExpression(Editor, 0, _mapValue, "map"),

                new NodePartLabel(Editor, "at coordinates"),
                new NodePartLabel(Editor, "X"),
                new NodePartNumber(Editor, 1, _xValue),
                new NodePartLabel(Editor, "Y"),
                new NodePartNumber(Editor, 2, _yValue),
                new NodePartLabel(Editor, "Z"),
                new NodePartNumber(Editor, 3, _zValue)
            };
        }

        /// <summary>
        /// Six holes in display order: map, X, Y, Z, block ID, and the orientation part at hole 5.
        /// </summary>
        private void SetupMapSetBlockAt(ScriptNodeHolePluggable _mapValue, ScriptNodeHoleNumber _xValue, ScriptNodeHoleNumber _yValue, ScriptNodeHoleNumber _zValue, ScriptNodeHoleNumber _blockIdValue, ScriptNodeHoleMapBlockOrientation _blockOrientationValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set block in"),
                new NodePartExpression(Editor, 0, _mapValue, "map"),

                new NodePartLabel(Editor, "at coordinates"),
                new NodePartLabel(Editor, "X"),
                new NodePartNumber(Editor, 1, _xValue),
                new NodePartLabel(Editor, "Y"),
                new NodePartNumber(Editor, 2, _yValue),
                new NodePartLabel(Editor, "Z"),
                new NodePartNumber(Editor, 3, _zValue),

                new NodePartLabel(Editor, "with ID"),
                new NodePartNumber(Editor, 4, _blockIdValue),

                new NodePartLabel(Editor, "oriented"),
                new NodePartMapBlockOrientation(Editor, 5, _blockOrientationValue)
            };
        }

        /// <summary>
        /// Receives the bare BlockOrientation value from the constructor and binds it to hole 0.
        /// </summary>
        private void SetupMapBlockOrientation(BlockOrientation _orientation)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Block orientation"),
                new NodePartMapBlockOrientation(Editor, 0, _orientation)
            };
        }

        /// <summary>
        /// Text renderer at hole 0 and font at hole 1.
        /// </summary>
        private void SetupSetFont(ScriptNodeHolePluggable _textRndrValue, ScriptNodeHolePluggable _fontValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set"),
                new NodePartExpression(Editor, 0, _textRndrValue, CraftStudio.i18n.VisualScripting.TextRendererPlaceholder),

                new NodePartLabel(Editor, "to use"),
                new NodePartExpression(Editor, 1, _fontValue, "font")
            };
        }

        private void SetupGetFont(ScriptNodeHolePluggable _textRndrValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Font used by"),
                new NodePartExpression(Editor, 0, _textRndrValue, CraftStudio.i18n.VisualScripting.TextRendererPlaceholder)
            };
        }

        /// <summary>
        /// Both holes use NodePartExpression, with the text at hole 1 under the text placeholder.
        /// </summary>
        private void SetupSetText(ScriptNodeHolePluggable _textRndrValue, ScriptNodeHoleString _textValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.SetText,
                new NodePartExpression(Editor, 0, _textRndrValue, CraftStudio.i18n.VisualScripting.TextRendererPlaceholder),
                new NodePartExpression(Editor, 1, _textValue, CraftStudio.i18n.VisualScripting.TextPlaceholder)
            );
        }

        private void SetupGetText(ScriptNodeHolePluggable _textRndrValue)
        {
            CreateParts(
                CraftStudio.i18n.VisualScripting.GetText,
                new NodePartExpression(Editor, 0, _textRndrValue, CraftStudio.i18n.VisualScripting.TextRendererPlaceholder)
            );
        }

        /// <summary>
        /// Alignment choice at hole 1, storing "Left", "Center" or "Right"; the stand-alone
        /// alignment value below uses the same choices at hole 0.
        /// </summary>
        private void SetupSetAlignment(ScriptNodeHolePluggable _textRndrValue, ScriptNodeHoleTextAlignment _alignmentValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set"),
                new NodePartExpression(Editor, 0, _textRndrValue, CraftStudio.i18n.VisualScripting.TextRendererPlaceholder),

                new NodePartLabel(Editor, "alignment"),
                new NodePartStringDropDownBox(Editor, 1, _alignmentValue, new KeyValuePair<string, string>("Left", "Left"), new KeyValuePair<string, string>("Center", "Center"), new KeyValuePair<string, string>("Right", "Right"))
            };
        }

        private void SetupGetAlignment(ScriptNodeHolePluggable _textRndrValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Alignment of"),
                new NodePartExpression(Editor, 0, _textRndrValue, CraftStudio.i18n.VisualScripting.TextRendererPlaceholder)
            };
        }

        private void SetupTextAlignment(string _strValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Text alignment"),
                new NodePartStringDropDownBox(Editor, 0, _strValue, new KeyValuePair<string, string>("Left", "Left"), new KeyValuePair<string, string>("Center", "Center"), new KeyValuePair<string, string>("Right", "Right"))
            };
        }

        /// <summary>
        /// Renderer at hole 0 and a custom text expression at hole 1, with no label between them.
        /// </summary>
        private void SetupGetTextWidth(ScriptNodeHolePluggable _textRndrValue, ScriptNodeHolePluggable _textValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Text width of"),
                new NodePartExpression(Editor, 0, _textRndrValue, CraftStudio.i18n.VisualScripting.TextRendererPlaceholder),

                new NodePartExpression(Editor, 1, _textValue, "custom text")
            };
        }

        /// <summary>
        /// The sound and sound-instance nodes share one shape: a fixed English verb label and the
        /// sound expression at hole 0, plus a value at hole 1 for setters.
        /// </summary>
        private void SetupSoundPlay(ScriptNodeHolePluggable _soundValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Play"),
                new NodePartExpression(Editor, 0, _soundValue, "sound")
            };
        }

        private void SetupSoundCreateInstance(ScriptNodeHolePluggable _soundValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Sound instance from"),
                new NodePartExpression(Editor, 0, _soundValue, "sound")
            };
        }

        private void SetupSoundInstancePlay(ScriptNodeHolePluggable _soundInstanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Play"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance")
            };
        }

        private void SetupSoundInstanceStop(ScriptNodeHolePluggable _soundInstanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Stop"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance")
            };
        }

        private void SetupSoundInstancePause(ScriptNodeHolePluggable _soundInstanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Pause"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance")
            };
        }

        private void SetupSoundInstanceResume(ScriptNodeHolePluggable _soundInstanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Resume"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance")
            };
        }

        private void SetupSoundInstanceGetState(ScriptNodeHolePluggable _soundInstanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Playing state of"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance")
            };
        }

        private void SetupSoundInstanceSetLoop(ScriptNodeHolePluggable _soundInstanceValue, ScriptNodeHoleBoolean _booleanValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance"),

                new NodePartLabel(Editor, "to loop"),
                new NodePartBoolean(Editor, 1, _booleanValue)
            };
        }

        /// <summary>
        /// The trailing "looping" label follows the expression, so the question reads around the
        /// instance.
        /// </summary>
        private void SetupSoundInstanceGetLoop(ScriptNodeHolePluggable _soundInstanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Is"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance"),

                new NodePartLabel(Editor, "looping")
            };
        }

        private void SetupSoundInstanceSetVolume(ScriptNodeHolePluggable _soundInstanceValue, ScriptNodeHoleNumber _numberValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set volume of"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance"),

                new NodePartLabel(Editor, "to"),
                new NodePartNumber(Editor, 1, _numberValue)
            };
        }

        private void SetupSoundInstanceGetVolume(ScriptNodeHolePluggable _soundInstanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Volume of"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance")
            };
        }

        private void SetupSoundInstanceSetPitch(ScriptNodeHolePluggable _soundInstanceValue, ScriptNodeHoleNumber _numberValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set pitch of"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance"),

                new NodePartLabel(Editor, "to"),
                new NodePartNumber(Editor, 1, _numberValue)
            };
        }

        private void SetupSoundInstanceGetPitch(ScriptNodeHolePluggable _soundInstanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Pitch of"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance")
            };
        }

        private void SetupSoundInstanceSetPan(ScriptNodeHolePluggable _soundInstanceValue, ScriptNodeHoleNumber _numberValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Set pan of"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance"),

                new NodePartLabel(Editor, "to"),
                new NodePartNumber(Editor, 1, _numberValue)
            };
        }

        /// <summary>
        /// Instance expression at hole 0 only.
        /// </summary>
        private void SetupSoundInstanceGetPan(ScriptNodeHolePluggable _soundInstanceValue)
        {
            Parts = new List<NodePart>{
                new NodePartLabel(Editor, "Pan of"),
                new NodePartExpression(Editor, 0, _soundInstanceValue, "sound instance")
            };
        }

        #endregion Setup methods

        #region Link management

        /// <summary>
        /// Inserts _nodeWidget at the head of this container's sequence. The old head is detached
        /// and re-linked beneath the new node, so children A→B become N→A→B when N has no node
        /// beneath it.
        /// </summary>
        internal void SetAsFirstChildNode(BaseNodeWidget _nodeWidget)
        {
            if (FirstChildNodeWidget != null)
            {
                // Clears the old head's Parent before re-linking; SetAsNodeBeneath then sets it to
                // the new node.
                FirstChildNodeWidget.Parent = null;
                _nodeWidget.SetAsNodeBeneath(FirstChildNodeWidget);
            }

            // Set after the re-link and before measuring, so the new head's Parent is this
            // container.
            _nodeWidget.Parent = this;
            FirstChildNodeWidget = _nodeWidget;

            // When an old head was re-linked, _nodeWidget has already measured itself inside
            // SetAsNodeBeneath; this call measures the container.
            UpdateContentSize();
        }

        /// <summary>
        /// Puts _nodeWidget directly below this node and re-links the displaced node beneath
        /// _nodeWidget, recursively. For a single node N, A→B becomes A→N→B. If N already had M
        /// beneath it, the recursion interleaves the two chains, giving A→N→B→M. Passing null
        /// unlinks the node below and leaves it detached.
        /// </summary>
        internal void SetAsNodeBeneath(BaseNodeWidget _nodeWidget)
        {
            // Parent is set first, so the inserted node points back to this node even when nothing
            // is displaced.
            if (_nodeWidget != null)
            {
                _nodeWidget.Parent = this;
            }

            if (BeneathNodeWidget != null)
            {
                // Detaches the displaced node. With a null argument it stays detached, and the
                // chain below this node ends here.
                BeneathNodeWidget.Parent = null;
                if (_nodeWidget != null)
                {
                    // The recursive call repeats the same displacement one level down, which is
                    // what interleaves two chains.
                    _nodeWidget.SetAsNodeBeneath(BeneathNodeWidget);
                }
            }

            BeneathNodeWidget = _nodeWidget;

            // Measures this node only; the nodes further down were measured by their own calls.
            UpdateContentSize();
        }

        /// <summary>
        /// Plugs a piece node into the part bound to _uiHoleIndex; throws KeyNotFoundException if
        /// no part has that index.
        /// </summary>
        internal void SetNodeAsHoleValue(BaseNodeWidget _nodeWidget, byte _uiHoleIndex)
        {
            NodePart part = maPartsByHoleIndex[_uiHoleIndex];
            part.SetNodePieceWidget(_nodeWidget);
        }
        
        /// <summary>
        /// Removes the run of nodes from _startNodeWidget to _endNodeWidget out of one of this
        /// node's links and closes the gap. _startNodeWidget must be this node's first child or the
        /// node beneath it; any other start is handled as the node beneath. The detached run keeps
        /// its internal links.
        /// </summary>
        internal void DetachNodeString(NodeWidget _startNodeWidget, NodeWidget _endNodeWidget)
        {
            // The run's head no longer has a parent; placing it is left to the caller.
            _startNodeWidget.Parent = null;

            // Whatever followed the run moves up into the run's place, with this node as its new
            // Parent.
            BaseNodeWidget oldNext = _endNodeWidget.BeneathNodeWidget;
            if (oldNext != null)
            {
                _endNodeWidget.BeneathNodeWidget = null;
                oldNext.Parent = this;
            }

            // Re-points whichever link held the run's head; a null oldNext empties that link.
            if (FirstChildNodeWidget == _startNodeWidget)
            {
                FirstChildNodeWidget = oldNext;
            }
            else
            {
                BeneathNodeWidget = oldNext;
            }

            UpdateContentSize();
        }

        #endregion Link management

        #region Updated layout

        /// <summary>
        /// Order matters: node width first, then content width (which also reads the children's
        /// ContentWidth), then node height, then the container additions.
        /// </summary>
        protected override void UpdateContentSize()
        {
            UpdateNodeWidth();
            ContentWidth = ComputeContentWidth();

            // Tallest part, floored at 36, plus 6 for the top and bottom margins: a tallest part
            // of 20 gives 42, one of 50 gives 56. Parts.Max throws on an empty list.
            miNodeHeight = Math.Max(Parts.Max(x => x.ContentHeight), NodeBaseHeight - 6) + 6;

            miGutterHeight = 0;
            if (mbIsContainer)
            {
                miGutterHeight = ComputeGutterHeight();
                // Node height, minus the 9-pixel overlap, plus gutter and closing piece. A 42-high
                // node with one 42-high child has a gutter of 33 and a total of 42 - 9 + 33 + 20 =
                // 86; an empty container gives 42 - 9 + 9 + 20 = 62.
                ContentHeight = miNodeHeight + LinkedNodeVerticalOffset + miGutterHeight + NodeContainerEndHeight;
            }
            else
            {
                ContentHeight = miNodeHeight;
            }

            // Called last so the base widget sees the final ContentWidth and ContentHeight.
            base.UpdateContentSize();
        }

        protected void UpdateNodeWidth()
        {
            // Padding on both sides, the part widths, and one separator gap between each
            // neighbouring pair: parts of 30, 40 and 50 give 24 + 120 + 24 = 168.
            miNodeWidth = 2 * NodeHorizontalPadding + Parts.Sum(x => x.ContentWidth) + (Parts.Count - 1) * NodePartSeparatorWidth;
        }

        /// <summary>
        /// Content width is the node box or the widest nested child shifted right by the gutter
        /// indent, whichever is larger; nodes beneath are not counted.
        /// </summary>
        protected int ComputeContentWidth()
        {
            int iMaxChildWidth = 0;

            // Child sequence
            for (BaseNodeWidget child = FirstChildNodeWidget; child != null; child = child.BeneathNodeWidget)
            {
                // Uses each child's stored ContentWidth, so the children must already have been
                // measured.
                iMaxChildWidth = Math.Max(iMaxChildWidth, child.ContentWidth);
            }

            // A 100-wide node with a 120-wide child gives max(100, 126) = 126.
            return Math.Max(miNodeWidth, iMaxChildWidth + NodeGutterOffset);
        }

        /// <summary>
        /// The gutter covers the nested sequence with its overlaps removed.
        /// </summary>
        protected int ComputeGutterHeight()
        {
            int iTotalChildrenHeight = 0;

            // Child sequence
            for (BaseNodeWidget child = FirstChildNodeWidget; child != null; child = child.BeneathNodeWidget)
            {
                // Each child contributes its height minus 9, because each next node starts 9
                // pixels into the previous one: children of 42 and 60 sum to 33 + 51 = 84.
                iTotalChildrenHeight += child.ContentHeight + LinkedNodeVerticalOffset;
            }

            // An empty or very short sequence still reserves 9 pixels.
            return Math.Max(iTotalChildrenHeight, NodeGutterMinimumHeight);
        }

        #endregion Updated layout

        #region HitTest

        /// <summary>
        /// Finds the widget under _point, trying in turn the nested sequence, the sequence beneath,
        /// this node's parts and this node's own hit boxes, and returns the first hit. Because
        /// linked nodes are tried first, they receive the hit wherever they overlap this node.
        /// </summary>
        public override Widget HitTest(Point _point)
        {
            // Holding either Control key restricts the part test to pieces plugged into parts.
            bool bIsControlKeyDown = Screen.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftControl) || Screen.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightControl);

            // First, check the child sequence
            if (FirstChildNodeWidget != null)
            {
                Widget hitChild = FirstChildNodeWidget.HitTest(_point);
                if (hitChild != null)
                {
                    return hitChild;
                }
            }

            // Then, check the next sequence
            if (BeneathNodeWidget != null)
            {
                Widget hitNext = BeneathNodeWidget.HitTest(_point);
                if (hitNext != null)
                {
                    return hitNext;
                }
            }
            
            if (!bIsControlKeyDown)     // test any part
            {
                foreach (NodePart part in Parts)
                {
                        // A part's own HitTest decides what is returned for it; the first part hit
                        // in display order wins.
                        Widget hitPart = part.HitTest(_point);
                        if (hitPart != null)
                        {
                            return hitPart; 
                        }
                }
            }   
            else // only tests nodepieces
            {
                foreach (NodePart part in Parts)
                {
                    // With Control held, parts without a plugged piece are skipped, so a click on
                    // them falls through to this node's hit boxes.
                    if (part.NodePieceWidget != null)
                    {
                        Widget hitPart = part.NodePieceWidget.HitTest(_point);
                        if (hitPart != null)
                        {
                            return hitPart;
                        }
                    }                  
                }
            }

            // Outside the node box, the gutter strip and the closing piece, nothing of this node
            // is hit; the area where children sit is answered by the children above.
            if (!mNodeHitBox.Contains(_point) && !mGutterHitBox.Contains(_point) && !mContainerEndHitBox.Contains(_point))
            {
                return null;
            }

            return this;
        }

        #endregion HitTest

        #region DoLayout

        /// <summary>
        /// Lays out in dependency order. The base call comes first because everything after reads
        /// LayoutRect, and the hit boxes are rebuilt last from that rectangle and the sizes
        /// measured by UpdateContentSize.
        /// </summary>
        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);

            LayoutParts();
            LayoutAttachedNodes();

            SetupHitBoxes();
        }

        protected void LayoutParts()
        {
            // Parts start 12 pixels in and 3 pixels down, so their row, 6 pixels shorter than the
            // node, sits centred in the node box.
            Point pOffset = new Point(LayoutRect.X + NodeHorizontalPadding, LayoutRect.Y + 3);
            foreach (NodePart part in Parts)
            {
                // Each part gets its measured width and the shared row height. x then advances by
                // that width plus the 12-pixel gap, mirroring UpdateNodeWidth.
                part.DoLayout(new Rectangle(pOffset.X, pOffset.Y, part.ContentWidth, miNodeHeight - 6));
                pOffset.X += part.ContentWidth + NodePartSeparatorWidth;
            }
        }

        protected void LayoutAttachedNodes()
        {
            // Linked nodes start 9 pixels above the bottom of the node box.
            int iLinkedBaseControlsOffset = miNodeHeight + LinkedNodeVerticalOffset;
            if (FirstChildNodeWidget != null)
            {
                // The nested sequence is indented by NodeGutterOffset. It is given a width of 0
                // and its own ContentHeight.
                FirstChildNodeWidget.DoLayout(new Rectangle(LayoutRect.X + NodeGutterOffset, LayoutRect.Y + iLinkedBaseControlsOffset, 0, FirstChildNodeWidget.ContentHeight));
            }
            if (BeneathNodeWidget != null)
            {
                // The node beneath starts 9 pixels above this node's LayoutRect bottom; for a
                // container laid out at its ContentHeight, that bottom already includes the gutter
                // and the closing piece.
                BeneathNodeWidget.DoLayout(new Rectangle(LayoutRect.X, LayoutRect.Bottom + LinkedNodeVerticalOffset, 0, BeneathNodeWidget.ContentHeight));
            }
        }

        #endregion DoLayout

        #region Update

        /// <summary>
        /// Updates the parts, then the nested sequence, then the sequence beneath, so updating one
        /// root node updates its whole tree before the base update.
        /// </summary>
        public override void Update(float _fElapsedTime)
        {
            foreach (NodePart part in Parts)
            {
                part.Update(_fElapsedTime);
            }

            if (FirstChildNodeWidget != null)
            {
                FirstChildNodeWidget.Update(_fElapsedTime);
            }

            if (BeneathNodeWidget != null)
            {
                BeneathNodeWidget.Update(_fElapsedTime);
            }

            base.Update(_fElapsedTime);
        }

        #endregion Update

        /// <summary>
        /// Rebuilds the three hit boxes from LayoutRect and the last measurement, each inset by
        /// NodeBorderSize.
        /// </summary>
        protected void SetupHitBoxes()
        {
            // Node box: the frame minus 4 pixels on each side, so a 168 by 42 node gives a 160 by
            // 34 box.
            mNodeHitBox = new Rectangle(LayoutRect.Left + NodeBorderSize, LayoutRect.Top + NodeBorderSize, miNodeWidth - 2 * NodeBorderSize, miNodeHeight - 2 * NodeBorderSize);
            // Gutter strip: 6 wide, running from just above the node's bottom edge down the
            // gutter. For a node that is not a container, miGutterHeight is 0, the height comes to
            // -1, and the box contains no point.
            mGutterHitBox = new Rectangle(LayoutRect.Left + NodeBorderSize, LayoutRect.Top + miNodeHeight - NodeBorderSize, NodeGutterOffset, miGutterHeight + LinkedNodeVerticalOffset + 2 * NodeBorderSize);
            // Closing piece: 34 by 12, starting 16 above LayoutRect's bottom. It is computed for
            // every node; for a node that is not a container, laid out at its node height, it
            // overlaps the bottom of the node box.
            mContainerEndHitBox = new Rectangle(LayoutRect.Left + NodeBorderSize, LayoutRect.Bottom - NodeContainerEndHeight + NodeBorderSize, NodeContainerEndWidth - 2 * NodeBorderSize, NodeContainerEndHeight - 2 * NodeBorderSize);
        }

        #region Drawing

        /// <summary>
        /// Draws at the laid-out position, with no extra offset.
        /// </summary>
        public override void Draw()
        {
            DrawWithOffset(Point.Zero);
        }

        /// <summary>
        /// Draws this node and everything linked to it, shifted by _pOffset. The same offset is
        /// passed down, so a whole tree can be drawn displaced.
        /// </summary>
        internal void DrawWithOffset(Point _pOffset)
        {
            // Make sure the child sequence is drawn first, so it appears behind the parent node.
            if (FirstChildNodeWidget != null)
            {
                FirstChildNodeWidget.DrawWithOffset(_pOffset);
            }

            if (BeneathNodeWidget != null)
            {
                BeneathNodeWidget.DrawWithOffset(_pOffset);
            }

            // The base frame is always drawn; the focus and hover overlays only while the screen
            // is active.
            DrawFrameWithOffset(_pOffset, mNodeFrame);
            if (Screen.IsActive)
            {
                if (HasFocus)
                {
                    // The focused frame is drawn at half opacity on top of the base frame.
                    DrawFrameWithOffset(_pOffset, mFocusedNodeFrame, 0.5f);
                }

                if (IsHovered)
                {
                    DrawFrameWithOffset(_pOffset, mHoveredNodeFrame);
                }
            }

            // Parts are drawn after all frames, so they stay on top of them.
            DrawPartsWithOffset(_pOffset);
        }

        /// <summary>
        /// Draws the node box, then for containers the gutter strip and the closing piece, all from
        /// the same texture at the same opacity.
        /// </summary>
        protected void DrawFrameWithOffset(Point _pOffset, Texture2D _texFrame, float _fOpacity = 1.0f)
        {
            DrawNodeBox(new Rectangle(LayoutRect.X + _pOffset.X, LayoutRect.Y + _pOffset.Y, miNodeWidth, miNodeHeight), _texFrame, _fOpacity);

            if (mbIsContainer)
            {
                // The gutter strip is skipped at the 9-pixel minimum, so an empty container shows
                // only the node box and the closing piece.
                if (miGutterHeight > NodeGutterMinimumHeight)
                {
                    // The strip starts at the node's bottom edge and is 9 shorter than the gutter,
                    // ending where the closing piece begins.
                    DrawNodeGutter(new Rectangle(LayoutRect.X + _pOffset.X, LayoutRect.Y + miNodeHeight + _pOffset.Y, NodeGutterOffset + NodeGutterWidth, miGutterHeight + LinkedNodeVerticalOffset), _texFrame, _fOpacity);
                }

                // The closing piece's top is node height - 9 + gutter height. For a 42-high node
                // with a 33 gutter that is 66 pixels down, and the piece ends at 86, the
                // container's ContentHeight.
                DrawNodeContainerEnd(new Point(LayoutRect.X + _pOffset.X, LayoutRect.Y + miNodeHeight + LinkedNodeVerticalOffset + miGutterHeight + _pOffset.Y), _texFrame, _fOpacity);
            }
        }

        /// <summary>
        /// Draws each part and, before every part after the first, a faint vertical separator
        /// centred in the 12-pixel gap to its left.
        /// </summary>
        protected void DrawPartsWithOffset(Point _pOffset)
        {
            int iPartIndex = 0;
            foreach (NodePart part in Parts)
            {
                part.DrawWithOffset(_pOffset);
                if (iPartIndex > 0)
                {
                    // The line's left edge is part left - 6 - 1, so the 2-pixel line is centred on
                    // the gap, and its top is 8 above the part's vertical centre. Its colour is
                    // the style's default text colour scaled by 0.2.
                    Screen.Game.SpriteBatch.Draw(Screen.Game.WhitePixelTex, new Rectangle(part.LayoutRect.Left - NodePartSeparatorWidth / 2 - NodePartSeparatorLineWidth / 2 + _pOffset.X, part.LayoutRect.Center.Y - NodePartSeparatorHeight / 2 + _pOffset.Y, NodePartSeparatorLineWidth, NodePartSeparatorHeight), Screen.Style.DefaultTextColor * 0.2f);
                }
                ++iPartIndex;
            }
        }

        /// <summary>
        /// Stretches the top 42 rows of the frame texture over _extents: fixed-size corners,
        /// stretched edges and a stretched centre. The left corners are 36 wide and the right ones
        /// 10, so the stretched pieces keep non-negative sizes only when the box is at least 46
        /// wide and 20 high.
        /// </summary>
        public void DrawNodeBox(Rectangle _extents, Texture2D _tex, float _fOpacity = 1.0f)
        {
            // Corner and edge thickness, in both screen and texture pixels.
            int kiTileSize = 10;
            // Width of the wide left corner pieces, copied unscaled.
            int kiTextureTileSize = 36;            
            // Only the first 42 rows form the node box; the lower rows hold the gutter sample and
            // the closing piece.
            int kiTextureHeight = 42;
            Color frameColor = Color.White * _fOpacity;

            // Top-left corner, 36 by 10, copied 1:1.
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_extents.Left, _extents.Top, kiTextureTileSize, kiTileSize), new Rectangle(0, 0, kiTextureTileSize, kiTileSize), frameColor);
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_extents.Right - kiTileSize, _extents.Top, kiTileSize, kiTileSize), new Rectangle(_tex.Width - kiTileSize, 0, kiTileSize, kiTileSize), frameColor);
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_extents.Left, _extents.Bottom - kiTileSize, kiTextureTileSize, kiTileSize), new Rectangle(0, kiTextureHeight - kiTileSize, kiTextureTileSize, kiTileSize), frameColor);
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_extents.Right - kiTileSize, _extents.Bottom - kiTileSize, kiTileSize, kiTileSize), new Rectangle(_tex.Width - kiTileSize, kiTextureHeight - kiTileSize, kiTileSize, kiTileSize), frameColor);
            // Centre: the texture interior (texture width - 20 by 22) is stretched to extents
            // width - 20 by height - 20, so a 168 by 42 node fills 148 by 22.
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_extents.Left + kiTileSize, _extents.Top + kiTileSize, _extents.Width - 2 * kiTileSize, _extents.Height - 2 * kiTileSize), new Rectangle(kiTileSize, kiTileSize, _tex.Width - 2 * kiTileSize, kiTextureHeight - 2 * kiTileSize), frameColor);
            // Top edge between the wide left corner and the right corner: 168 - 46 = 122 pixels
            // for a 168-wide node.
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_extents.Left + kiTextureTileSize, _extents.Top, _extents.Width - kiTileSize - kiTextureTileSize, kiTileSize), new Rectangle(kiTextureTileSize, 0, _tex.Width - kiTileSize - kiTextureTileSize, kiTileSize), frameColor);
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_extents.Left + kiTextureTileSize, _extents.Bottom - kiTileSize, _extents.Width - kiTileSize - kiTextureTileSize, kiTileSize), new Rectangle(kiTextureTileSize, kiTextureHeight - kiTileSize, _tex.Width - kiTileSize - kiTextureTileSize, kiTileSize), frameColor);
            // The left and right edges stretch the texture's 22 middle rows to the box height
            // minus 20.
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_extents.Left, _extents.Top + kiTileSize, kiTileSize, _extents.Height - 2 * kiTileSize), new Rectangle(0, kiTileSize, kiTileSize, kiTextureHeight - 2 * kiTileSize), frameColor);
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_extents.Right - kiTileSize, _extents.Top + kiTileSize, kiTileSize, _extents.Height - 2 * kiTileSize), new Rectangle(_tex.Width - kiTileSize, kiTileSize, kiTileSize, kiTextureHeight - 2 * kiTileSize), frameColor);
        }

        /// <summary>
        /// Stretches the 20 by 20 texture square starting at row 42 over the gutter rectangle.
        /// </summary>
        public void DrawNodeGutter(Rectangle _extents, Texture2D _tex, float _fOpacity)
        {
            Screen.Game.SpriteBatch.Draw(_tex, _extents, new Rectangle(0, NodeBaseHeight, NodeGutterOffset + NodeGutterWidth, NodeGutterOffset + NodeGutterWidth), Color.White * _fOpacity);
        }

        /// <summary>
        /// Copies the bottom 20 rows of the texture, 42 wide, at natural size.
        /// </summary>
        public void DrawNodeContainerEnd(Point _pPosition, Texture2D _tex, float _fOpacity)
        {
            Screen.Game.SpriteBatch.Draw(_tex, new Rectangle(_pPosition.X, _pPosition.Y, NodeContainerEndWidth, NodeContainerEndHeight), new Rectangle(0, _tex.Height - NodeContainerEndHeight, NodeContainerEndWidth, NodeContainerEndHeight), Color.White * _fOpacity);
        }

        #endregion Drawing

        #region Node Dnd

        /// <summary>
        /// Decides whether a dragged node probing _point can attach to this node. Inside the node
        /// box it attaches, as a child exactly when this node is a container. Inside the
        /// closing-piece box it attaches beneath, but only when this node's type can be used as a
        /// statement.
        /// </summary>
        protected bool CanAttach(Point _point, out bool _bAsChild)
        {
            _bAsChild = false;

            if (mNodeHitBox.Contains(_point))
            {
                // So a container never takes a node beneath through its node box; that needs the
                // closing-piece box.
                _bAsChild = mbIsContainer;
                return true;
            }
            else if (NodeData.NodeTypeInfo.CanBeUsedAsStatement && mContainerEndHitBox.Contains(_point))
            {
                // Reached only outside the node box, with _bAsChild still false.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Depth-first search of one tree: the node itself, then its nested sequence, then the
        /// sequence beneath. When the search reaches this node it stops without descending, so
        /// neither this node nor anything linked below it is ever returned.
        /// </summary>
        private NodeWidget FindAttachableNodeWidget(Point _point, NodeWidget _widget, out bool _bAsChild)
        {
            _bAsChild = false;

            if (_widget == this)
            {
                return null;
            }

            // Every test rewrites the out flag. On a null result it still ends false, because
            // CanAttach clears the flag before failing.
            if (_widget.CanAttach(_point, out _bAsChild))
            {
                return _widget;
            }

            if (_widget.FirstChildNodeWidget != null)
            {
                // Linked nodes are cast to NodeWidget; the cast throws for any other widget type.
                NodeWidget widget = FindAttachableNodeWidget(_point, (NodeWidget)_widget.FirstChildNodeWidget, out _bAsChild);
                if (widget != null)
                {
                    return widget;
                }
            }

            if (_widget.BeneathNodeWidget != null)
            {
                NodeWidget widget = FindAttachableNodeWidget(_point, (NodeWidget)_widget.BeneathNodeWidget, out _bAsChild);
                if (widget != null)
                {
                    return widget;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches all root trees from a probe point 23 pixels right of and 4 above the given
        /// top-left corner; the first root tree that offers a target wins.
        /// </summary>
        protected NodeWidget FindAttachableNodeWidget(Point _topLeftPoint, out bool _bAsChild)
        {
            _bAsChild = false;

            Point p = new Point(_topLeftPoint.X + NodePlugOffset.X, _topLeftPoint.Y + NodePlugOffset.Y);

            NodeWidget widget = null;
            // Roots are tried in the editor's list order, and the search stops at the first hit.
            // _bAsChild comes from that hit, or stays false when nothing is found.
            foreach (NodeWidget cover in Editor.RootNodeWidgets)
            {
                widget = FindAttachableNodeWidget(p, cover, out _bAsChild);
                if (widget != null)
                {
                    break;
                }
            }
            
            return widget;
        }

        /// <summary>
        /// Same traversal and self-exclusion as FindAttachableNodeWidget, but each part of each
        /// node is asked for a slot at _point. A node's parts are tried before its nested and
        /// beneath sequences.
        /// </summary>
        private NodePart FindAttachableNodePart(Point _point, NodeWidget _widget)
        {
            if (_widget == this)
            {
                return null;
            }

            foreach (NodePart part in _widget.Parts)
            {
                // The part's own FindAttachableNodePart decides, and the first non-null answer
                // ends the search.
                NodePart attachablePart = part.FindAttachableNodePart(_point);
                if (null != attachablePart)
                    return attachablePart;
            }

            if (_widget.FirstChildNodeWidget != null)
            {
                NodePart widget = FindAttachableNodePart(_point, (NodeWidget)_widget.FirstChildNodeWidget);
                if (widget != null)
                {
                    return widget;
                }
            }

            if (_widget.BeneathNodeWidget != null)
            {
                NodePart widget = FindAttachableNodePart(_point, (NodeWidget)_widget.BeneathNodeWidget);
                if (widget != null)
                {
                    return widget;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike the node search, the point is used as given, without NodePlugOffset.
        /// </summary>
        protected NodePart FindAttachableNodePart(Point _point)
        {
            NodePart attachablePart = null;
            foreach (NodeWidget widget in Editor.RootNodeWidgets)
            {
                attachablePart = FindAttachableNodePart(_point, widget);
                
                if (attachablePart != null)
                    break;
            }

            return attachablePart;
        }

        /// <summary>
        /// Returns where the insertion mark goes: level with the node box's bottom offset 42
        /// upward, shifted 6 right when inserting as a child, or 42 above LayoutRect's bottom when
        /// dropping beneath a container.
        /// </summary>
        public Vector2 GetInsertionMarkPosition(bool _bAsChild)
        {
            Vector2 vMarkPosition;
            {
                Rectangle layoutRect = LayoutRect;
                // Top - 42 + node height: Top itself for a 42-high node, Top + 14 for a 56-high
                // one.
                vMarkPosition = new Vector2(layoutRect.Left, LayoutRect.Top - NodeBaseHeight + miNodeHeight);
            }
            // Inserting as a child indents the mark by the gutter offset.
            if (_bAsChild)
            {
                vMarkPosition.X += NodeGutterOffset;
            }
            else if (mbIsContainer)
            {
                // Beneath a container the mark moves to 42 above LayoutRect's bottom, below the
                // gutter; for an 86-high layout rectangle that is Top + 44.
                vMarkPosition.Y = LayoutRect.Bottom - NodeBaseHeight;
            }

            return vMarkPosition;
        }

        #endregion Node Dnd

        #region Variables

        /// <summary>
        /// Result kinds of GetVariableScope.
        /// </summary>
        public enum VariableScope
        {
            Unknown,
            Global,
            Local,
            PropertyOfLocal
        }

        /// <summary>
        /// Resolves where _strVariableName is visible from this node. It checks this node's own
        /// list (the exact name, or the part before the first dot), then the implicit names of
        /// event nodes, then asks the node this one hangs from. Because the Parent of a node
        /// beneath is the node above it, the walk visits each earlier node in the sequence, then
        /// the container, up to the root.
        /// </summary>
        public VariableScope GetVariableScope(string _strVariableName)
        {
            if (mlLocalVariables.Contains(_strVariableName))
            {
                return VariableScope.Local;
            }
            else
            {
                // Only the text before the first dot is tested, so "pos.x.y" is PropertyOfLocal
                // when "pos" is listed.
                int iDotIndex = _strVariableName.IndexOf('.');
                if (iDotIndex != -1 && mlLocalVariables.Contains(_strVariableName.Substring(0, iDotIndex)))
                {
                    return VariableScope.PropertyOfLocal;
                }
            }

            // Event nodes provide self implicitly, and OnMessage events also provide data. Names
            // match exactly, or by the literal prefix followed by a dot.
            if (NodeData.NodeType == ScriptNodeType.Event)
            {
                if (_strVariableName == "self")
                {
                    return VariableScope.Local;
                }
                else if (_strVariableName.StartsWith("self."))
                {
                    return VariableScope.PropertyOfLocal;
                }

                // Position 0 of an event's HoleValues holds the event kind, as in the constructor.
                if ((ScriptNodeEventType)(NodeData.HoleValues)[0] == ScriptNodeEventType.OnMessage)
                {
                    if (_strVariableName == "data")
                    {
                        return VariableScope.Local;
                    }
                    else if (_strVariableName.StartsWith("data."))
                    {
                        return VariableScope.PropertyOfLocal;
                    }
                }
            }

            // The upward step: the widget parent if it is a node; otherwise, for a piece plugged
            // into a part, the node that owns that part.
            BaseNodeWidget parent = Parent as BaseNodeWidget;
            if (parent == null)
            {
                NodePart parentPart = Parent as NodePart;
                if (parentPart != null)
                {
                    parent = parentPart.ParentNodeWidget;
                }
            }

            if (parent != null)
            {
                // The recursion ends at a node with neither a node parent nor a part parent.
                return parent.GetVariableScope(_strVariableName);
            }

            // Nothing matched along the whole path.
            return VariableScope.Unknown;
        }

        #endregion Variables
    }
}
