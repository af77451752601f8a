/*
 * Stores a model animation as a length in frames, a hold flag and per-node keyframe sets keyed by
 * node name, and writes and reads them in a fixed binary order. ModelNodeAnimation keeps one
 * sorted dictionary per animated property, mapping frame to delta, so keyframes enumerate in frame
 * order for playback and for saving. Its setters replace any keyframe already at that frame, and
 * its query methods merge or test frames across the five sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CraftStudioCommon.Serialization;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // .csmodelanim: u16 duration (frames), bool holdLastKeyframe, i32 n, n x (string nodeName, node animation)
    public class ModelAnimation : Asset
    {
        public const ushort MinimumDuration = 1;
        /// <summary>
        /// Frames convert to seconds at this rate, so the default Duration of 30 frames is one
        /// second.
        /// </summary>
        public const float FramesPerSecond = 30f;

        public ushort Duration = 30;
        public bool HoldLastKeyframe;
        /// <summary>
        /// Playback matches these by the source block's name, not by node id.
        /// </summary>
        public Dictionary<string, ModelNodeAnimation> NodeAnimationByNodeNames = new Dictionary<string, ModelNodeAnimation>();

        public ModelAnimation(ushort _uiId) : base(_uiId)
        {
        }

        public override ProjectEntryType Type { get { return ProjectEntryType.ModelAnimation; } }

        public static ModelAnimation Deserialize(ushort _uiId, BinaryReader _reader)
        {
            return (ModelAnimation)Asset.Deserialize(_uiId, _reader);
        }

        protected override void SerializeContent(BinaryWriter _writer)
        {
            _writer.Write(Duration);
            _writer.Write(HoldLastKeyframe);
            _writer.Write(NodeAnimationByNodeNames.Count);
            // Each node name is written just before its node animation, in the dictionary's
            // enumeration order.
            foreach (KeyValuePair<string, ModelNodeAnimation> pair in NodeAnimationByNodeNames)
            {
                _writer.Write(pair.Key);
                pair.Value.Serialize(_writer);
            }
        }

        protected override void DeserializeContent(BinaryReader _reader)
        {
            Duration = _reader.ReadUInt16();
            HoldLastKeyframe = _reader.ReadBoolean();
            int iCount = _reader.ReadInt32();
            for (int i = 0; i < iCount; i++)
            {
                string strNodeName = _reader.ReadString();
                // Because this assigns through the indexer, a name repeated in the data keeps the
                // later node animation instead of throwing.
                NodeAnimationByNodeNames[strNodeName] = ModelNodeAnimation.Deserialize(_reader);
            }
        }
    }

    //--------------------------------------------------------------------------
    // Keyframes hold deltas from the model's node: added for vectors, multiplied after the node's orientation
    public class ModelNodePositionKeyFrame { public Vector3 Delta; }
    public class ModelNodeOrientationKeyFrame { public Quaternion Delta; }
    /// <summary>
    /// Size deltas are whole texels; playback interpolates them as floats and then rounds.
    /// </summary>
    public class ModelNodeBlockSizeKeyFrame { public IntVector3 Delta; }
    public class ModelNodePivotOffsetKeyFrame { public Vector3 Delta; }
    /// <summary>
    /// The delta is added to the node's Scale, so a zero delta leaves the scale unchanged.
    /// </summary>
    public class ModelNodeScaleKeyFrame { public Vector3 Delta; }

    public class ModelNodeAnimation
    {
        /// <summary>
        /// Frames stay in ascending order, which lets Interpolate find the first, last and
        /// surrounding keyframes in one pass.
        /// </summary>
        public SortedDictionary<ushort, ModelNodePositionKeyFrame> PositionKeyFrames = new SortedDictionary<ushort, ModelNodePositionKeyFrame>();
        public SortedDictionary<ushort, ModelNodeOrientationKeyFrame> OrientationKeyFrames = new SortedDictionary<ushort, ModelNodeOrientationKeyFrame>();
        public SortedDictionary<ushort, ModelNodeBlockSizeKeyFrame> BlockSizeKeyFrames = new SortedDictionary<ushort, ModelNodeBlockSizeKeyFrame>();
        public SortedDictionary<ushort, ModelNodePivotOffsetKeyFrame> PivotOffsetKeyFrames = new SortedDictionary<ushort, ModelNodePivotOffsetKeyFrame>();
        public SortedDictionary<ushort, ModelNodeScaleKeyFrame> ScaleKeyFrames = new SortedDictionary<ushort, ModelNodeScaleKeyFrame>();

        public void SetPositionKeyFrame(ushort _uiFrame, Vector3 _vDelta) { PositionKeyFrames[_uiFrame] = new ModelNodePositionKeyFrame { Delta = _vDelta }; }
        public void SetOrientationKeyFrame(ushort _uiFrame, Quaternion _qDelta) { OrientationKeyFrames[_uiFrame] = new ModelNodeOrientationKeyFrame { Delta = _qDelta }; }
        public void SetBlockSizeKeyFrame(ushort _uiFrame, IntVector3 _vDelta) { BlockSizeKeyFrames[_uiFrame] = new ModelNodeBlockSizeKeyFrame { Delta = _vDelta }; }
        public void SetPivotOffsetKeyFrame(ushort _uiFrame, Vector3 _vDelta) { PivotOffsetKeyFrames[_uiFrame] = new ModelNodePivotOffsetKeyFrame { Delta = _vDelta }; }
        public void SetScaleKeyFrame(ushort _uiFrame, Vector3 _vDelta) { ScaleKeyFrames[_uiFrame] = new ModelNodeScaleKeyFrame { Delta = _vDelta }; }

        // Every frame holding a keyframe of any kind, in order
        public IEnumerable<ushort> GetJoinedKeyFrameIndices()
        {
            // Each set is sorted on its own but the concatenation isn't, hence Distinct and then
            // OrderBy. Position {0, 10} with orientation {10, 20} gives 0, 10, 20.
            return PositionKeyFrames.Keys.Concat(OrientationKeyFrames.Keys).Concat(BlockSizeKeyFrames.Keys)
                .Concat(PivotOffsetKeyFrames.Keys).Concat(ScaleKeyFrames.Keys).Distinct().OrderBy(x => x);
        }

        public bool HasKeyFrameAtIndex(ushort _uiFrame)
        {
            return PositionKeyFrames.ContainsKey(_uiFrame) || OrientationKeyFrames.ContainsKey(_uiFrame) || BlockSizeKeyFrames.ContainsKey(_uiFrame)
                || PivotOffsetKeyFrames.ContainsKey(_uiFrame) || ScaleKeyFrames.ContainsKey(_uiFrame);
        }

        public bool HasKeyFrameAtIndex(ushort _uiFrame, TransformMode _mode)
        {
            switch (_mode)
            {
                case TransformMode.Position: return PositionKeyFrames.ContainsKey(_uiFrame);
                case TransformMode.Orientation: return OrientationKeyFrames.ContainsKey(_uiFrame);
                case TransformMode.Size: return BlockSizeKeyFrames.ContainsKey(_uiFrame);
                case TransformMode.PivotOffset: return PivotOffsetKeyFrames.ContainsKey(_uiFrame);
                case TransformMode.Scale: return ScaleKeyFrames.ContainsKey(_uiFrame);
                // Modes without a keyframe set here report no keyframe.
                default: return false;
            }
        }

        //----------------------------------------------------------------------
        internal void Serialize(BinaryWriter _writer)
        {
            // Writes five sections in a fixed order, each an int count followed by (ushort frame,
            // delta) pairs in ascending frame order.
            _writer.Write(PositionKeyFrames.Count);
            foreach (var pair in PositionKeyFrames) { _writer.Write(pair.Key); _writer.Write(pair.Value.Delta); }
            _writer.Write(OrientationKeyFrames.Count);
            foreach (var pair in OrientationKeyFrames) { _writer.Write(pair.Key); Asset.WriteQuaternion(_writer, pair.Value.Delta); }
            _writer.Write(BlockSizeKeyFrames.Count);
            foreach (var pair in BlockSizeKeyFrames) { _writer.Write(pair.Key); Asset.WriteIntVector3(_writer, pair.Value.Delta); }
            _writer.Write(PivotOffsetKeyFrames.Count);
            foreach (var pair in PivotOffsetKeyFrames) { _writer.Write(pair.Key); _writer.Write(pair.Value.Delta); }
            _writer.Write(ScaleKeyFrames.Count);
            foreach (var pair in ScaleKeyFrames) { _writer.Write(pair.Key); _writer.Write(pair.Value.Delta); }
        }

        internal static ModelNodeAnimation Deserialize(BinaryReader _reader)
        {
            ModelNodeAnimation anim = new ModelNodeAnimation();
            // Each loop reads its count and then counts down, so a count of zero or less reads
            // nothing for that section.
            for (int i = _reader.ReadInt32(); i > 0; i--) anim.SetPositionKeyFrame(_reader.ReadUInt16(), _reader.ReadVector3());
            for (int i = _reader.ReadInt32(); i > 0; i--) anim.SetOrientationKeyFrame(_reader.ReadUInt16(), Asset.ReadQuaternion(_reader));
            for (int i = _reader.ReadInt32(); i > 0; i--) anim.SetBlockSizeKeyFrame(_reader.ReadUInt16(), Asset.ReadIntVector3(_reader));
            for (int i = _reader.ReadInt32(); i > 0; i--) anim.SetPivotOffsetKeyFrame(_reader.ReadUInt16(), _reader.ReadVector3());
            for (int i = _reader.ReadInt32(); i > 0; i--) anim.SetScaleKeyFrame(_reader.ReadUInt16(), _reader.ReadVector3());
            return anim;
        }
    }
}
