/*
 * Turns a time in seconds into a pose. SetTime clamps or wraps the time and tracks whether
 * playback has stopped. SetupNodeTree and SetupNode then reset each posed node from its source
 * node and add the keyframe deltas that Interpolate samples at the current frame. The posed tree
 * must hold nodes with the same ids as the source tree.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace CraftStudioCommon.ProjectData
{
    //--------------------------------------------------------------------------
    // Plays a model animation: poses the nodes of a copy of a model's tree from the model's nodes and the
    // keyframes interpolated at the current time (linear, spherical for orientations). Between the last keyframe
    // and the first one the animation goes back to the first one, unless it holds its last keyframe.
    public class ModelAnimationPlayback
    {
        public ModelAnimation Animation { get; private set; }
        public float Time { get; private set; }
        public bool Loop = true;
        public bool IsAnimationPlaying { get; private set; }

        /// <summary>
        /// Each SetTime sets this; when it is false, CurrentFrameTime is floored so poses land on
        /// whole frames.
        /// </summary>
        bool mbInterpolate = true;

        public ModelAnimationPlayback(ModelAnimation _animation)
        {
            Animation = _animation;
            IsAnimationPlaying = true;
        }

        float DurationTime { get { return Animation.Duration / ModelAnimation.FramesPerSecond; } }

        float CurrentFrameTime
        {
            get
            {
                float fFrame = Math.Min(Time * ModelAnimation.FramesPerSecond, Animation.Duration);
                return mbInterpolate ? fFrame : (float)Math.Floor(fFrame);
            }
        }

        public ushort CurrentFrame
        {
            // The small bias keeps a time set as frame / 30 from flooring one frame low when the
            // float product falls just under the whole number.
            get { return (ushort)Math.Min(Math.Floor(Time * ModelAnimation.FramesPerSecond + 0.0001f), Animation.Duration); }
            set { SetTime(value / ModelAnimation.FramesPerSecond, false); }
        }

        // _bInterpolate: false poses the nodes on whole frames only
        public void SetTime(float _fTime, bool _bInterpolate = true)
        {
            mbInterpolate = _bInterpolate;
            float fDuration = DurationTime;
            if (_fTime < 0f) _fTime = 0f;
            if (_fTime > fDuration)
            {
                // The fDuration > 0 test keeps the modulo off a zero duration. On a 30-frame (1 s)
                // animation, 2.5 s wraps to 0.5 s.
                if (Loop && fDuration > 0f)
                {
                    _fTime %= fDuration;
                }
                else
                {
                    _fTime = fDuration;
                    // Without looping, the time stays at the end until a later SetTime lands in
                    // range.
                    IsAnimationPlaying = false;
                    Time = _fTime;
                    return;
                }
            }
            IsAnimationPlaying = true;
            Time = _fTime;
        }

        public void UpdateDuration()
        {
            // After Duration shrinks, this wraps or clamps Time into the new range and keeps the
            // same interpolation mode.
            if (Time > DurationTime) SetTime(Time, mbInterpolate);
        }

        //----------------------------------------------------------------------
        public void SetupNodeTree(NodeTree<ModelNode> _posedTree, NodeTree<ModelNode> _sourceTree)
        {
            foreach (ModelNode sourceNode in _sourceTree.NodesById.Values)
            {
                ModelNode posedNode;
                // Nodes are paired by id. Source nodes missing from the posed tree are skipped,
                // and posed-only nodes keep their values.
                if (_posedTree.NodesById.TryGetValue(sourceNode.NodeId, out posedNode))
                {
                    SetupNode(posedNode, sourceNode);
                }
            }
        }

        public void SetupNode(ModelNode _posedNode, ModelNode _sourceNode)
        {
            // Restarting from the source each call keeps the deltas from piling up across frames.
            _posedNode.CopyFromNode(_sourceNode);
            ModelNodeAnimation nodeAnim;
            if (!Animation.NodeAnimationByNodeNames.TryGetValue(_sourceNode.Name, out nodeAnim)) return;

            float fFrame = CurrentFrameTime;
            _posedNode.Position += Interpolate(nodeAnim.PositionKeyFrames, fFrame, Vector3.Zero, k => k.Delta, Vector3.Lerp);
            _posedNode.Orientation = _sourceNode.Orientation * Interpolate(nodeAnim.OrientationKeyFrames, fFrame, Quaternion.Identity, k => k.Delta, Quaternion.Slerp);
            Vector3 vSizeDelta = Interpolate(nodeAnim.BlockSizeKeyFrames, fFrame, Vector3.Zero, k => k.Delta.ToVector3(), Vector3.Lerp);
            // Math.Round rounds halves to even, so a delta of 2.5 becomes 2 and 3.5 becomes 4.
            _posedNode.Size = _sourceNode.Size + new IntVector3((int)Math.Round(vSizeDelta.X), (int)Math.Round(vSizeDelta.Y), (int)Math.Round(vSizeDelta.Z));
            _posedNode.PivotOffset += Interpolate(nodeAnim.PivotOffsetKeyFrames, fFrame, Vector3.Zero, k => k.Delta, Vector3.Lerp);
            _posedNode.Scale += Interpolate(nodeAnim.ScaleKeyFrames, fFrame, Vector3.Zero, k => k.Delta, Vector3.Lerp);
        }

        // Value of the keyframes at a (fractional) frame
        internal T Interpolate<TKeyFrame, T>(SortedDictionary<ushort, TKeyFrame> _keyFrames, float _fFrame, T _default,
            Func<TKeyFrame, T> _getValue, Func<T, T, float, T> _lerp)
        {
            if (_keyFrames.Count == 0) return _default;

            bool bHasPrevious = false, bHasNext = false;
            KeyValuePair<ushort, TKeyFrame> first = default(KeyValuePair<ushort, TKeyFrame>), last = first, previous = first, next = first;
            foreach (KeyValuePair<ushort, TKeyFrame> pair in _keyFrames)
            {
                // Only the first pair sees both flags false, because every pair sets one of them.
                if (!bHasPrevious && !bHasNext) first = pair;
                last = pair;
                // A keyframe exactly at the frame counts as previous, which gives amount 0 and its
                // exact value.
                if (pair.Key <= _fFrame) { previous = pair; bHasPrevious = true; }
                else if (!bHasNext) { next = pair; bHasNext = true; }
            }
            if (_keyFrames.Count == 1) return _getValue(first.Value);

            float fPreviousFrame = previous.Key, fNextFrame = next.Key;
            if (!bHasNext)
            {
                // After the last keyframe
                if (Animation.HoldLastKeyframe) return _getValue(last.Value);
                next = first;
                // With keys 0 and 20, Duration 30 and frame 25, the next frame is 30 and the
                // amount is (25 - 20) / 10 = 0.5.
                fNextFrame = first.Key + Animation.Duration;
            }
            else if (!bHasPrevious)
            {
                // Before the first keyframe
                if (Animation.HoldLastKeyframe) return _getValue(first.Value);
                previous = last;
                // With keys 5 and 20, Duration 30 and frame 2, the previous frame is -10 and the
                // amount is (2 + 10) / 15 = 0.8.
                fPreviousFrame = last.Key - Animation.Duration;
            }

            // Keys 0 and 30 with Duration 30 at frame 30 put both ends at 30, so the amount is 0
            // and the value at frame 30 is used.
            float fAmount = fNextFrame > fPreviousFrame ? (_fFrame - fPreviousFrame) / (fNextFrame - fPreviousFrame) : 0f;
            return _lerp(_getValue(previous.Value), _getValue(next.Value), fAmount);
        }
    }
}
