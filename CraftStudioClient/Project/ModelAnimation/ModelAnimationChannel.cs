/*
 * Keeps a client-side copy of one model animation asset in step with the server and passes each
 * change on to every registered ModelTab. OnAssetDataReceived replaces the whole animation with
 * one deserialized from bytes. ApplyAssetMessage then patches that object in place: duration, the
 * hold-last-keyframe flag, and keyframes that are set, removed or moved for each node and
 * transform mode. Each handler updates ModelAnimation before it notifies the tabs, so tabs see
 * state that is already updated. Incremental messages need data to have arrived first, because
 * ModelAnimation stays null until OnAssetDataReceived sets it.
 */
using System.Collections.Generic;
using CraftStudio.Panes;
using CraftStudio.Project.Model;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.Serialization;
using Lidgren.Network;
using Lidgren.Network.Xna;
using System.Linq;

namespace CraftStudio.Project.ModelAnimation
{
    class ModelAnimationChannel : AssetChannel
    {
        /// <summary>
        /// Replaced by a freshly deserialized object on each OnAssetDataReceived. The message
        /// handlers mutate this object in place rather than replacing it.
        /// </summary>
        public CraftStudioCommon.ProjectData.ModelAnimation ModelAnimation { get; private set; }
        /// <summary>
        /// Tabs that get notified of every change, in list order. The list is public and starts
        /// empty, so a tab gets no callbacks until a caller adds it.
        /// </summary>
        public List<ModelTab> ModelTabs;

        public ModelAnimationChannel(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
            : base(_projectPane, _assetEntry)
        {
            ModelTabs = new List<ModelTab>();
        }

        /// <summary>
        /// Changes no local state and only forwards the new revision to each tab.
        /// </summary>
        public override void OnAssetRevisionCreated(ushort _uiRevisionId, string _strRevisionName)
        {
            foreach (ModelTab modelTab in ModelTabs)
            {
                modelTab.OnModelAnimationRevisionCreated(_uiRevisionId, _strRevisionName);
            }
        }

        public override void OnAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
        {
            // The cast throws InvalidCastException if the bytes deserialize to a different asset
            // type.
            ModelAnimation = (CraftStudioCommon.ProjectData.ModelAnimation)Asset.Deserialize(_uiAssetId, _data, true);
            foreach (ModelTab modelTab in ModelTabs)
            {
                modelTab.OnModelAnimationReceived(_uiAssetId, _uiRevisionId, ModelAnimation);
            }
            // The base handling runs only after every tab has been given the new animation.
            base.OnAssetDataReceived(_uiAssetId, _uiRevisionId, _data, _uiTicketId);
        }      

        public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
        {
            switch (_msgType)
            {
                case ServerMessageType.ModelAnimationDurationChanged:
                    {
                        // Each handler reads fields in the exact order the server wrote them.
                        // Reading out of order would shift every later field in the buffer.
                        ushort uiDuration = _msg.ReadUInt16();
                        ModelAnimation.Duration = uiDuration;
                        foreach (ModelTab modelTab in ModelTabs)
                        {
                            modelTab.OnModelAnimationDurationChanged(uiDuration);
                        }
                    }
                    break;

                case ServerMessageType.ModelAnimationSetHoldLastKeyframe:
                    {
                        // Any nonzero byte counts as true, so 0x01 and 0xFF both turn holding on.
                        var bHoldLastKeyframe = _msg.ReadByte() != 0x0;
                        ModelAnimation.HoldLastKeyframe = bHoldLastKeyframe;
                        foreach (ModelTab modelTab in ModelTabs)
                        {
                            modelTab.OnModelAnimationHoldLastKeyframeChanged(bHoldLastKeyframe);
                        }
                    }
                    break;

                case ServerMessageType.ModelAnimationKeyFrameSet:
                    {
                        string strNodeName = _msg.ReadString();
                        ushort uiKeyFrameIndex = _msg.ReadUInt16();
                        // The byte is cast straight to the enum. A value that matches no case
                        // stores nothing in the switch below, but the tabs are still notified.
                        var transformMode = (TransformMode)_msg.ReadByte();

                        ModelNodeAnimation modelNodeAnimation;
                        // A node gets its animation entry the first time any keyframe is set for
                        // it. Removal below drops the entry again once it is empty.
                        if (!ModelAnimation.NodeAnimationByNodeNames.TryGetValue(strNodeName, out modelNodeAnimation))
                        {
                            modelNodeAnimation = new ModelNodeAnimation();
                            ModelAnimation.NodeAnimationByNodeNames[strNodeName] = modelNodeAnimation;
                        }

                        switch (transformMode)
                        {
                            case TransformMode.Translation:
                                // The rest of the payload depends on the mode, so it must be read
                                // inside the matching branch. Translation, pivot and scale carry a
                                // Vector3, rotation carries a quaternion, and resize carries three
                                // Int32 values.
                                modelNodeAnimation.SetPositionKeyFrame(uiKeyFrameIndex, _msg.ReadVector3());
                                break;

                            case TransformMode.Rotation:
                                modelNodeAnimation.SetOrientationKeyFrame(uiKeyFrameIndex, _msg.ReadQuaternion());
                                break;

                            case TransformMode.Resize:
                                // C# evaluates arguments left to right, so the three Int32 values
                                // are read as X, Y, Z in wire order.
                                modelNodeAnimation.SetBlockSizeKeyFrame(uiKeyFrameIndex, new IntVector3(_msg.ReadInt32(), _msg.ReadInt32(), _msg.ReadInt32()));
                                break;

                            case TransformMode.Pivot:
                                modelNodeAnimation.SetPivotOffsetKeyFrame(uiKeyFrameIndex, _msg.ReadVector3());
                                break;

                            case TransformMode.Scale:
                                modelNodeAnimation.SetScaleKeyFrame(uiKeyFrameIndex, _msg.ReadVector3());
                                break;
                        }

                        foreach (ModelTab modelTab in ModelTabs)
                        {
                            modelTab.OnModelAnimationKeyFrameSet(strNodeName, uiKeyFrameIndex, transformMode);
                        }
                    }
                    break;

                case ServerMessageType.ModelAnimationKeyFrameRemoved:
                    {
                        string strNodeName = _msg.ReadString();
                        ushort uiKeyFrameIndex = _msg.ReadUInt16();
                        var transformMode = (TransformMode)_msg.ReadByte();

                        // Unlike the set case, this indexer lookup creates no entry. It throws
                        // KeyNotFoundException if the node has no animation.
                        ModelNodeAnimation modelNodeAnimation = ModelAnimation.NodeAnimationByNodeNames[strNodeName];
                        switch (transformMode)
                        {
                            case TransformMode.Translation:
                                modelNodeAnimation.PositionKeyFrames.Remove(uiKeyFrameIndex);
                                break;

                            case TransformMode.Rotation:
                                modelNodeAnimation.OrientationKeyFrames.Remove(uiKeyFrameIndex);
                                break;

                            case TransformMode.Resize:
                                modelNodeAnimation.BlockSizeKeyFrames.Remove(uiKeyFrameIndex);
                                break;

                            case TransformMode.Pivot:
                                modelNodeAnimation.PivotOffsetKeyFrames.Remove(uiKeyFrameIndex);
                                break;

                            case TransformMode.Scale:
                                modelNodeAnimation.ScaleKeyFrames.Remove(uiKeyFrameIndex);
                                break;
                        }

                        // The node entry is dropped once GetJoinedKeyFrameIndices yields nothing.
                        // For example, a node whose only keyframe is a translation at index 10
                        // loses its entry when that keyframe is removed. Tabs are notified after
                        // the map has been pruned.
                        if (modelNodeAnimation.GetJoinedKeyFrameIndices().Count() == 0)
                        {
                            ModelAnimation.NodeAnimationByNodeNames.Remove(strNodeName);
                        }

                        foreach (ModelTab modelTab in ModelTabs)
                        {
                            modelTab.OnModelAnimationKeyFrameRemoved(strNodeName, uiKeyFrameIndex, transformMode);
                        }
                    }
                    break;

                case ServerMessageType.ModelAnimationKeyFrameMoved:
                    {
                        string strNodeName = _msg.ReadString();
                        ushort uiSourceKeyFrameIndex = _msg.ReadUInt16();
                        var transformMode = (TransformMode)_msg.ReadByte();
                        // The wire order here is name, source index, mode byte, then destination
                        // index. The destination comes after the mode, not next to the source.
                        ushort uiDestKeyFrameIndex = _msg.ReadUInt16();

                        ModelNodeAnimation modelNodeAnimation = ModelAnimation.NodeAnimationByNodeNames[strNodeName];
                        switch (transformMode)
                        {
                            case TransformMode.Translation:
                                {
                                    // The value is read before the source key is removed so that
                                    // it survives the move. The read throws if no keyframe exists
                                    // at the source index. Assigning through the indexer replaces
                                    // any keyframe already at the destination. When source equals
                                    // destination, removing and re-adding leaves the track
                                    // unchanged.
                                    var positionKeyFrame = modelNodeAnimation.PositionKeyFrames[uiSourceKeyFrameIndex];
                                    modelNodeAnimation.PositionKeyFrames.Remove(uiSourceKeyFrameIndex);
                                    modelNodeAnimation.PositionKeyFrames[uiDestKeyFrameIndex] = positionKeyFrame;
                                }
                                break;

                            case TransformMode.Rotation:
                                {
                                    var orientationKeyFrame = modelNodeAnimation.OrientationKeyFrames[uiSourceKeyFrameIndex];
                                    modelNodeAnimation.OrientationKeyFrames.Remove(uiSourceKeyFrameIndex);
                                    modelNodeAnimation.OrientationKeyFrames[uiDestKeyFrameIndex] = orientationKeyFrame;
                                }
                                break;

                            case TransformMode.Resize:
                                {
                                    var blockSizeKeyFrame = modelNodeAnimation.BlockSizeKeyFrames[uiSourceKeyFrameIndex];
                                    modelNodeAnimation.BlockSizeKeyFrames.Remove(uiSourceKeyFrameIndex);
                                    modelNodeAnimation.BlockSizeKeyFrames[uiDestKeyFrameIndex] = blockSizeKeyFrame;
                                }
                                break;

                            case TransformMode.Pivot:
                                {
                                    var pivotOffsetKeyFrame = modelNodeAnimation.PivotOffsetKeyFrames[uiSourceKeyFrameIndex];
                                    modelNodeAnimation.PivotOffsetKeyFrames.Remove(uiSourceKeyFrameIndex);
                                    modelNodeAnimation.PivotOffsetKeyFrames[uiDestKeyFrameIndex] = pivotOffsetKeyFrame;
                                }
                                break;

                            case TransformMode.Scale:
                                {
                                    var scaleKeyFrame = modelNodeAnimation.ScaleKeyFrames[uiSourceKeyFrameIndex];
                                    modelNodeAnimation.ScaleKeyFrames.Remove(uiSourceKeyFrameIndex);
                                    modelNodeAnimation.ScaleKeyFrames[uiDestKeyFrameIndex] = scaleKeyFrame;
                                }
                                break;
                        }

                        foreach (ModelTab modelTab in ModelTabs)
                        {
                            modelTab.OnModelAnimationKeyFrameMoved(strNodeName, uiSourceKeyFrameIndex, transformMode, uiDestKeyFrameIndex);
                        }
                    }
                    break;

                // Message types this channel does not handle go to AssetChannel unchanged.
                default:
                    base.ApplyAssetMessage(_msgType, _msg);
                    break;
            }
        }
    }
}
