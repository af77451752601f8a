/*
 * Defines the parts of a visual script node and the wire form that stores them: node types, hole
 * types, event types, hole value classes and per-type hole layouts. ScriptNodeData pairs a node
 * type with a mixed list of hole values. Serialize writes the type, a one-byte count and each
 * value preceded by a kind tag. Deserialize rebuilds each value from its tag alone, without the
 * node type's hole list. Pluggable hole objects carry the id of the node plugged into the hole,
 * and the typed subclasses also keep the value typed in when nothing is plugged. Clone is a
 * write-then-read round trip through this same form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData
{
    /// <summary>
    /// Values are implicit positions starting at 0, and the u16 written for a node is that
    /// position. Inserting or reordering members changes what stored scripts mean.
    /// </summary>
    public enum ScriptNodeType : ushort
    {
        Add, AddComponent, AddForce, AppendScene, AppendScenePiece, AppendTextRendererString, ApplyAngularImpulse, ApplyBouncinessAndFriction,
        ApplyImpulse, ApplyTorque, Arithmetic, Assert, AstarSearchPath, Atan2, AudioSetMasterVolume, Axis, BigFourOp, Boolean,
        BooleanLiteral, BooleanNot, BooleanOp, BooleanValue, ButtonDown, ButtonJustDown, ButtonJustUp, CameraCreateRay,
        CameraGetFOVOrthographicScale, CameraProjectionMode, CameraSetFOV, CameraSetOrthographicScale, CameraSetProjectionMode,
        CameraSetRenderViewportPosition, CameraSetRenderViewportSize, ChangeBodyType, Clamp, ClearColor, ClearForceFrames,
        ClearMap, ClearMapEx, CloneComponent, CloneMap, Comment, CommitModelTransformationChanges, Compare, Comparison,
        Components, Concatenate, Condition, Cos, CreateBody, CreateGameObject, CurrentAnimation, DefineLocalVariable, Depth,
        Destroy, Distance, Else, ElseIf, Euler, Event, Exit, FOV, FindAsset, FindGameObject, For, ForEach, Function, FunctionReturn,
        GameObjectCreateComponent, GameObjectCreateScriptedBehavior, GameObjectGetChildren, GameObjectGetComponent, GameObjectGetName,
        GameObjectGetParent, GameObjectGetScriptedBehavior, GameObjectSendMessage, GameObjectSetName, GameObjectSetParent,
        GetAlignment, GetAnimation, GetAnimationRate, GetBlockTransform, GetBlockTypeShape, GetBodyType, GetChildren, GetComponent,
        GetCurrentSceneGameObject, GetFont, GetGameAspectRatio, GetGameObjectFromAsset, GetHierarchyGameObject, GetHierarchyGameObjectInScene,
        GetMap, GetModel, GetModelRendererAnimsQueueLength, GetOpacity, GetPlaneFromPoint, GetSceneFog, GetText, GetTextRendererString,
        GetTextWidth, GetTileSet, GetValue, If, InputGetAxisValue, InputGetMousePositionOrDelta, InputIsButtonDown, InputLockOrUnlockMouse,
        InputSetMouseVisible, InputWasButtonJustPressed, InputWasButtonJustReleased, Instantiate, InstantiateInScene, IsAnimationPlaying,
        IsConsoleOpened, IsInSceneView, IsModelRendererAnimated, IsMouseVisible, IsMusicAssetPaused, IsMusicAssetPlaying,
        IsRendererVisible, LayerMask, Length, LengthSquared, Lerp, LoadScene, LookTowards, MapBlockOrientation, MapGetBlockIDAt,
        MapGetBlockOrientationAt, MapSetBlockAt, MathAbs, MathAtan2, MathClamp, MathCosSinTan, MathDegreesRadians, MathMinMax,
        MathRandomFloat, MathRandomInt, MathRoundFloorCeil, Max, Min, MouseSensitivity, MouseVisible, MoveBody, MoveBodyTo,
        Multiply, MusicAssetLength, MusicAssetLoop, MusicAssetPitch, MusicAssetPlayPosition, MusicAssetVolume, Negative,
        NilValue, NormalizeMass, Not, NullLiteral, NumberValue, NumericLiteral, OneShotSound, ParseTextRendererToNumber,
        PauseMusic, PhysicsApplyForceOrImpulse, PhysicsApplyTorqueOrAngularImpulse, PhysicsBodyType, PhysicsGetAngularVelocity,
        PhysicsGetAnisotropicFriction, PhysicsGetFriction, PhysicsGetLinearVelocity, PhysicsOffsetEulerAngles, PhysicsOffsetOrientation,
        PhysicsOffsetPosition, PhysicsSetAngularVelocity, PhysicsSetAnisotropicFriction, PhysicsSetBodyType, PhysicsSetFreezePositionOrRotation,
        PhysicsSetFriction, PhysicsSetGravity, PhysicsSetLinearVelocity, PhysicsSetMass, PhysicsSetupAsBox, PhysicsSetupAsCapsule,
        PhysicsSetupAsMap, PhysicsSetupAsSphere, PhysicsWarpEulerAngles, PhysicsWarpOrientation, PhysicsWarpPosition, PlaneNew,
        PlayAnimation, PlayAnimationBlend, PlayLayeredSoundAsset, PlaySoundAsset, Print, ProjectionMode, QuaternionFromAxisAngle,
        QuaternionSlerp, RandomInteger, RayIntersects, RayNew, Raycast, RaycastClosestPosition, ReassignMap, RemoveGameObject,
        ReplaceComponent, ResetGameObjectScale, ResumeMusic, RotateArroundAxisBy, RotateArroundAxisTowards, RotateBody,
        RotateBodyTo, RotateBy, RotateEulerAnglesBy, RotationAroundAxisBy, RoundInt, RoundPrecision, ScreenGetSize, ScreenResolution,
        ScreenSetResizable, ScreenSetSize, SelfGameObject, SendGameObjectMessage, SetActiveSceneFog, SetAlignment, SetAngularVelocity,
        SetAnimation, SetAnimationRate, SetAnimationTime, SetBodyOffset, SetBodyPosition, SetBodyType, SetFont, SetForceFrameParameters,
        SetForceFramesLength, SetGameObjectPosition, SetGameObjectPositionXZ, SetGameObjectRotation, SetGameObjectRotationAnYZ,
        SetGameObjectScale, SetLinearFactor, SetLinearVelocity, SetMap, SetMapBlock, SetMapBlockEx, SetMapSize, SetMass,
        SetModel, SetMusicAssetPitch, SetMusicAssetPlayPosition, SetMusicAssetVolume, SetOpacity, SetParent, SetSceneFog,
        SetTargetProjectionMode, SetText, SetTextFromLocalisation, SetTextRendererAlphaReferenceValue, SetTextRendererSpriteFont,
        SetTextRendererString, SetTextRendererTextAlignment, SetTile, SetTileSet, SetValue, SetVariableDeclaration, SetVariableSet,
        Slerp, SoundCreateInstance, SoundInstanceGetLoop, SoundInstanceGetPan, SoundInstanceGetPitch, SoundInstanceGetState,
        SoundInstanceGetVolume, SoundInstancePause, SoundInstancePlay, SoundInstanceResume, SoundInstanceSetLoop, SoundInstanceSetPan,
        SoundInstanceSetPitch, SoundInstanceSetVolume, SoundInstanceStop, SoundPlay, StartAnimationPlayback, StartScene,
        StartSceneProgressive, StopAnimation, StopAnimationPlayback, StopMusic, StringLiteral, StringValue, Subtract, TextAlignment,
        ToDeg, TransformGetEulerAngles, TransformGetLocalScale, TransformGetOrientation, TransformGetPosition, TransformLookAt,
        TransformMove, TransformRotate, TransformRotateEulerAngles, TransformSetEulerAngles, TransformSetLocalScale, TransformSetOrientation,
        TransformSetPosition, Until, VariableRead, VariableSet, Vector2, Vector3, Vector3Angle, Vector3Cross, Vector3Distance,
        Vector3Dot, Vector3Interpolation, Vector3Length, Vector3New, Vector3NewSingle, Vector3Normalize, Vector3Normalized,
        Vector3Rotate, VectorConstant, ViewportSize, WakeUpBody, While, WorldToScreen,
    }

    /// <summary>
    /// The byte values are likewise declaration positions.
    /// </summary>
    public enum ScriptNodeHoleType : byte
    {
        NodePiece, Number, Boolean, Raw_Boolean, BooleanOp, BooleanSimpleValue, String, FormattedText, VariableName, NewVariableName,
        MapBlockOrientation,
    }

    public enum ScriptNodeEventType : byte
    {
        /// <summary>
        /// OnGameObjectMessage is an alias with the same value as OnMessage.
        /// </summary>
        OnEditorStart, OnMessage, OnPlayerJoined, OnPlayerLeft, OnGameObjectMessage = OnMessage,
    }

    //--------------------------------------------------------------------------
    // Hole values: a hole that takes a node piece holds the plugged node's id (none = uint.MaxValue);
    // the typed holes also hold the value typed in the hole when nothing is plugged
    public class ScriptNodeHolePluggable
    {
        /// <summary>
        /// A new hole starts with nothing plugged in.
        /// </summary>
        public uint NodeId = Script.NoNodeId;
    }

    public class ScriptNodeHoleNumber : ScriptNodeHolePluggable { public double RawValue; }
    public class ScriptNodeHoleBoolean : ScriptNodeHolePluggable { public bool RawValue; }
    public class ScriptNodeHoleString : ScriptNodeHolePluggable { public string RawValue = ""; }
    /// <summary>
    /// These subclasses differ from ScriptNodeHoleString only by class; their own kind tags keep
    /// that class through serialization.
    /// </summary>
    public class ScriptNodeHoleCameraProjectionMode : ScriptNodeHoleString { }
    public class ScriptNodeHolePhysicsBodyType : ScriptNodeHoleString { }
    public class ScriptNodeHoleTextAlignment : ScriptNodeHoleString { }
    public class ScriptNodeHoleVector3 : ScriptNodeHolePluggable { public Vector3 RawValue; }
    /// <summary>
    /// The default is the identity rotation rather than an all-zero quaternion.
    /// </summary>
    public class ScriptNodeHoleQuaternion : ScriptNodeHolePluggable { public Quaternion RawValue = Quaternion.Identity; }
    public class ScriptNodeHoleMapBlockOrientation : ScriptNodeHolePluggable { public BlockOrientation RawValue; }

    //--------------------------------------------------------------------------
    public class ScriptNodeTypeInfo
    {
        public ScriptNodeHoleType[] HoleTypes;
        public bool CanBeUsedAsStatement;
        public bool CanBeUsedAsPiece;

        /// <summary>
        /// Through this constructor a type is either a piece or a statement, never both.
        /// </summary>
        public ScriptNodeTypeInfo(bool _bIsPiece, params ScriptNodeHoleType[] _holeTypes)
        {
            CanBeUsedAsPiece = _bIsPiece;
            CanBeUsedAsStatement = !_bIsPiece;
            HoleTypes = _holeTypes;
        }
    }

    //--------------------------------------------------------------------------
    // A visual script node's type and hole values (bool, double, string, BlockOrientation, ScriptNodeEventType or a
    // ScriptNodeHole* object). Wire form: u16 type, u8 count, each value tagged with its kind (SerializeHoleValue).
    public partial class ScriptNodeData
    {
        /// <summary>
        /// Clone and ScriptNode.Deserialize pass this version to the readers.
        /// </summary>
        public const int FormatVersion = 12;

        public ScriptNodeType NodeType;
        public List<object> HoleValues;

        public ScriptNodeData()
        {
            HoleValues = new List<object>();
        }

        public ScriptNodeData(ScriptNodeType _type, List<object> _holeValues)
        {
            NodeType = _type;
            HoleValues = _holeValues;
        }

        /// <summary>
        /// Serialize uses this to know the hole types declared for the node's type.
        /// </summary>
        public ScriptNodeTypeInfo NodeTypeInfo { get { return sNodeTypeInfos[NodeType]; } }

        public void Serialize(NetBuffer _msg)
        {
            _msg.Write((ushort)NodeType);
            // The count is a single byte, so the form carries 0 to 255 hole values.
            _msg.Write((byte)HoleValues.Count);
            ScriptNodeTypeInfo info = NodeTypeInfo;
            for (int i = 0; i < HoleValues.Count; i++)
            {
                // Values past the type's declared holes are given NodePiece. The encoding itself
                // is chosen from the value's runtime type, not from the hole type.
                SerializeHoleValue(_msg, i < info.HoleTypes.Length ? info.HoleTypes[i] : ScriptNodeHoleType.NodePiece, HoleValues[i]);
            }
        }

        public void Deserialize(NetBuffer _msg, int _iFormatVersion)
        {
            NodeType = (ScriptNodeType)_msg.ReadUInt16();
            int iCount = _msg.ReadByte();
            HoleValues = new List<object>(iCount);
            for (int i = 0; i < iCount; i++)
            {
                // The kind tag alone decides what is built, so NodePiece is passed for every
                // value.
                HoleValues.Add(DeserializeHoleValue(_msg, ScriptNodeHoleType.NodePiece, _iFormatVersion));
            }
        }

        /// <summary>
        /// The round trip yields new hole objects, so editing the copy's holes leaves the source
        /// untouched.
        /// </summary>
        internal ScriptNodeData Clone()
        {
            NetBuffer buffer = new NetBuffer();
            Serialize(buffer);
            buffer.Position = 0;
            ScriptNodeData data = new ScriptNodeData();
            data.Deserialize(buffer, FormatVersion);
            return data;
        }

        //----------------------------------------------------------------------
        enum HoleValueKind : byte
        {
            Null, Boolean, Number, String, BlockOrientation, EventType,
            Pluggable, HoleNumber, HoleBoolean, HoleString, HoleCameraProjectionMode, HolePhysicsBodyType, HoleTextAlignment,
            HoleVector3, HoleQuaternion, HoleMapBlockOrientation,
        }

        // The value is written with its kind, so it reads back as the same object whatever the hole type
        public static void SerializeHoleValue(NetBuffer _msg, ScriptNodeHoleType _holeType, object _value)
        {
            // Null and plain values are checked before the pluggable cast. An int or float is
            // stored as Number and reads back as a double; for example, an int 3 returns as 3.0.
            if (_value == null) { _msg.Write((byte)HoleValueKind.Null); return; }
            if (_value is bool) { _msg.Write((byte)HoleValueKind.Boolean); _msg.Write((bool)_value); return; }
            if (_value is double || _value is float || _value is int)
            {
                _msg.Write((byte)HoleValueKind.Number);
                _msg.Write(Convert.ToDouble(_value));
                return;
            }
            if (_value is string) { _msg.Write((byte)HoleValueKind.String); _msg.Write((string)_value); return; }
            if (_value is BlockOrientation) { _msg.Write((byte)HoleValueKind.BlockOrientation); _msg.Write((byte)(BlockOrientation)_value); return; }
            if (_value is ScriptNodeEventType) { _msg.Write((byte)HoleValueKind.EventType); _msg.Write((byte)(ScriptNodeEventType)_value); return; }

            // Any other value must be a ScriptNodeHolePluggable, or this cast throws
            // InvalidCastException.
            ScriptNodeHolePluggable pluggable = (ScriptNodeHolePluggable)_value;
            // The three string-derived subclasses are tested before ScriptNodeHoleString.
            // Otherwise they would be tagged HoleString and read back as plain string holes.
            HoleValueKind kind = pluggable is ScriptNodeHoleNumber ? HoleValueKind.HoleNumber
                : pluggable is ScriptNodeHoleBoolean ? HoleValueKind.HoleBoolean
                : pluggable is ScriptNodeHoleCameraProjectionMode ? HoleValueKind.HoleCameraProjectionMode
                : pluggable is ScriptNodeHolePhysicsBodyType ? HoleValueKind.HolePhysicsBodyType
                : pluggable is ScriptNodeHoleTextAlignment ? HoleValueKind.HoleTextAlignment
                : pluggable is ScriptNodeHoleString ? HoleValueKind.HoleString
                : pluggable is ScriptNodeHoleVector3 ? HoleValueKind.HoleVector3
                : pluggable is ScriptNodeHoleQuaternion ? HoleValueKind.HoleQuaternion
                : pluggable is ScriptNodeHoleMapBlockOrientation ? HoleValueKind.HoleMapBlockOrientation
                : HoleValueKind.Pluggable;
            _msg.Write((byte)kind);
            // Every pluggable kind writes the plugged node id right after its tag, ahead of any
            // raw value.
            _msg.Write(pluggable.NodeId);
            switch (kind)
            {
                case HoleValueKind.HoleNumber: _msg.Write(((ScriptNodeHoleNumber)pluggable).RawValue); break;
                case HoleValueKind.HoleBoolean: _msg.Write(((ScriptNodeHoleBoolean)pluggable).RawValue); break;
                case HoleValueKind.HoleString:
                case HoleValueKind.HoleCameraProjectionMode:
                case HoleValueKind.HolePhysicsBodyType:
                case HoleValueKind.HoleTextAlignment:
                    // A null RawValue is written as an empty string and reads back as "".
                    _msg.Write(((ScriptNodeHoleString)pluggable).RawValue ?? ""); break;
                case HoleValueKind.HoleVector3:
                    {
                        Vector3 v = ((ScriptNodeHoleVector3)pluggable).RawValue;
                        // Components are written as floats in X, Y, Z order, and
                        // DeserializeHoleValue reads them back in the same order.
                        _msg.Write(v.X); _msg.Write(v.Y); _msg.Write(v.Z);
                        break;
                    }
                case HoleValueKind.HoleQuaternion:
                    {
                        Quaternion q = ((ScriptNodeHoleQuaternion)pluggable).RawValue;
                        _msg.Write(q.X); _msg.Write(q.Y); _msg.Write(q.Z); _msg.Write(q.W);
                        break;
                    }
                case HoleValueKind.HoleMapBlockOrientation: _msg.Write((byte)((ScriptNodeHoleMapBlockOrientation)pluggable).RawValue); break;
            }
        }

        public static object DeserializeHoleValue(NetBuffer _msg, ScriptNodeHoleType _holeType, int _iFormatVersion)
        {
            // Plain kinds return straight from the first switch; only pluggable kinds go on to
            // read a node id.
            HoleValueKind kind = (HoleValueKind)_msg.ReadByte();
            switch (kind)
            {
                case HoleValueKind.Null: return null;
                case HoleValueKind.Boolean: return _msg.ReadBoolean();
                case HoleValueKind.Number: return _msg.ReadDouble();
                case HoleValueKind.String: return _msg.ReadString();
                case HoleValueKind.BlockOrientation: return (BlockOrientation)_msg.ReadByte();
                case HoleValueKind.EventType: return (ScriptNodeEventType)_msg.ReadByte();
            }

            // Every pluggable kind stores its node id first, so it is read before the raw value.
            uint uiNodeId = _msg.ReadUInt32();
            ScriptNodeHolePluggable pluggable;
            switch (kind)
            {
                case HoleValueKind.HoleNumber: pluggable = new ScriptNodeHoleNumber { RawValue = _msg.ReadDouble() }; break;
                case HoleValueKind.HoleBoolean: pluggable = new ScriptNodeHoleBoolean { RawValue = _msg.ReadBoolean() }; break;
                case HoleValueKind.HoleString: pluggable = new ScriptNodeHoleString { RawValue = _msg.ReadString() }; break;
                case HoleValueKind.HoleCameraProjectionMode: pluggable = new ScriptNodeHoleCameraProjectionMode { RawValue = _msg.ReadString() }; break;
                case HoleValueKind.HolePhysicsBodyType: pluggable = new ScriptNodeHolePhysicsBodyType { RawValue = _msg.ReadString() }; break;
                case HoleValueKind.HoleTextAlignment: pluggable = new ScriptNodeHoleTextAlignment { RawValue = _msg.ReadString() }; break;
                case HoleValueKind.HoleVector3: pluggable = new ScriptNodeHoleVector3 { RawValue = new Vector3(_msg.ReadSingle(), _msg.ReadSingle(), _msg.ReadSingle()) }; break;
                case HoleValueKind.HoleQuaternion: pluggable = new ScriptNodeHoleQuaternion { RawValue = new Quaternion(_msg.ReadSingle(), _msg.ReadSingle(), _msg.ReadSingle(), _msg.ReadSingle()) }; break;
                case HoleValueKind.HoleMapBlockOrientation: pluggable = new ScriptNodeHoleMapBlockOrientation { RawValue = (BlockOrientation)_msg.ReadByte() }; break;
                // The Pluggable kind, and any tag not listed, gives a bare pluggable with no raw
                // value.
                default: pluggable = new ScriptNodeHolePluggable(); break;
            }
            pluggable.NodeId = uiNodeId;
            return pluggable;
        }
    }
}
