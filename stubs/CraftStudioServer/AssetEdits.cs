// Stand-in of the CraftStudio project server: asset edits, checked for rights, applied with CraftStudioCommon and echoed to the asset's room (sender included).
using System;
using System.Collections.Generic;
using System.Linq;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using CraftStudioCommon.Serialization;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
using NuclearOT;

namespace CraftStudioServer
{
    partial class ServerProject
    {
        static bool HasTicket(ClientMessageType _type)
        {
            return _type == ClientMessageType.CreateProjectNode || _type == ClientMessageType.DuplicateModelNode || _type == ClientMessageType.DuplicateSceneNode
                || _type == ClientMessageType.MutateScriptCreateNode || _type == ClientMessageType.MutateScriptDuplicateNodeString;
        }

        // Echo: header (type, asset id), then an optional prefix, the sender's member id for the edits it applies at once, then the client's payload
        void Echo(ushort _uiAssetId, ServerMessageType _type, NetIncomingMessage _msg, long _lPayload, ushort? _uiMemberId, Action<NetOutgoingMessage> _writePrefix = null)
        {
            NetOutgoingMessage msg = CreateAssetMessage(_type, _uiAssetId);
            if (_writePrefix != null) _writePrefix(msg);
            if (_uiMemberId != null) msg.Write(_uiMemberId.Value);
            CopyBits(_msg, _lPayload, msg);
            SendToAsset(_uiAssetId, msg);
        }

        // To the requester only, after the echo of a node creation: ticket, asset id, new node id
        void SendNodeCreated(Peer _peer, ushort _uiTicket, ushort _uiAssetId, uint _uiNodeId)
        {
            NetOutgoingMessage msg = CreateMessage(ServerMessageType.NodeCreated);
            msg.Write(_uiTicket);
            msg.Write(_uiAssetId);
            msg.Write(_uiNodeId);
            Send(_peer, msg);
        }

        static AssetTexture GetTexture(Asset _asset)
        {
            if (_asset is Model) return ((Model)_asset).Texture;
            if (_asset is TileSet) return ((TileSet)_asset).Texture;
            return ((Font)_asset).Texture;
        }

        void HandleAssetEdit(Peer _peer, ClientMessageType _type, NetIncomingMessage _msg)
        {
            ushort uiTicket = HasTicket(_type) ? _msg.ReadUInt16() : NoId;
            ushort uiAssetId = _msg.ReadUInt16();
            Asset asset;
            ProjectEntry entry;
            if (!maAssets.TryGetValue(uiAssetId, out asset) || !Meta.EntriesById.TryGetValue(uiAssetId, out entry) || !CanEdit(_peer.Member, entry)) return;

            ushort uiMemberId = _peer.Member.Id;
            long lPayload = _msg.Position;
            Model model = asset as Model;
            Scene scene = asset as Scene;
            Script script = asset as Script;
            ModelAnimation animation = asset as ModelAnimation;
            TileSet tileSet = asset as TileSet;

            switch (_type)
            {
                // Nodes of models and scenes (ids allocated in sequence, as every client does)
                case ClientMessageType.CreateProjectNode:
                    {
                        ushort uiParentId = _msg.ReadUInt16();
                        string strName = _msg.ReadString();
                        Vector3 vPosition = _msg.ReadVector3();
                        ushort uiNodeId;
                        if (model != null)
                        {
                            ModelNode node = new ModelNode(model.NodeTree, uiNodeId = model.NodeTree.GenerateNextNodeId(), uiParentId, strName);
                            node.SetGlobalAnchorPosition(vPosition);
                            model.NodeTree.AddNode(node);
                        }
                        else
                        {
                            SceneNode node = new SceneNode(scene.NodeTree, uiNodeId = scene.NodeTree.GenerateNextNodeId(), uiParentId, strName);
                            node.SetGlobalPosition(vPosition);
                            scene.NodeTree.AddNode(node);
                        }
                        Echo(uiAssetId, ServerMessageType.CreateNode, _msg, lPayload, null);
                        SendNodeCreated(_peer, uiTicket, uiAssetId, uiNodeId);
                        break;
                    }
                case ClientMessageType.DuplicateModelNode:
                case ClientMessageType.DuplicateSceneNode:
                    {
                        ushort uiSourceId = _msg.ReadUInt16();
                        string strName = _msg.ReadString();
                        bool bRecursive = _msg.ReadBoolean();
                        ushort uiNodeId;
                        if (model != null)
                        {
                            ModelNode node = model.NodeTree.DuplicateNode(model.NodeTree.NodesById[uiSourceId], strName, bRecursive);
                            node.Mirror(_msg.ReadBoolean(), _msg.ReadBoolean(), _msg.ReadBoolean(), bRecursive);
                            uiNodeId = node.NodeId;
                        }
                        else
                        {
                            uiNodeId = scene.NodeTree.DuplicateNode(scene.NodeTree.NodesById[uiSourceId], strName, bRecursive).NodeId;
                        }
                        Echo(uiAssetId, ServerMessageType.DuplicateNode, _msg, lPayload, null, x => x.Write(uiNodeId));
                        SendNodeCreated(_peer, uiTicket, uiAssetId, uiNodeId);
                        break;
                    }
                case ClientMessageType.SetNodeName:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        string strName = _msg.ReadString();
                        if (model != null) model.NodeTree.NodesById[uiNodeId].Name = strName;
                        else scene.NodeTree.NodesById[uiNodeId].Name = strName;
                        Echo(uiAssetId, ServerMessageType.SetNodeName, _msg, lPayload, null);
                        break;
                    }
                case ClientMessageType.SetNodeParent:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        ushort uiParentId = _msg.ReadUInt16();
                        ushort uiIndex = _msg.ReadUInt16();
                        bool bKeepLocalTransform = _msg.ReadBoolean();
                        if (model != null)
                        {
                            ModelNode node = model.NodeTree.NodesById[uiNodeId];
                            Matrix globalMatrix = node.ComputeGlobalAnchorMatrix();
                            model.NodeTree.SetNodeParent(uiNodeId, uiParentId, uiIndex);
                            if (!bKeepLocalTransform) node.SetupFromGlobalAnchorMatrix(globalMatrix);
                        }
                        else
                        {
                            SceneNode node = scene.NodeTree.NodesById[uiNodeId];
                            Matrix globalMatrix = node.ComputeGlobalMatrix();
                            scene.NodeTree.SetNodeParent(uiNodeId, uiParentId, uiIndex);
                            if (!bKeepLocalTransform) node.SetupFromGlobalMatrix(globalMatrix);
                        }
                        Echo(uiAssetId, ServerMessageType.SetNodeParent, _msg, lPayload, null);
                        break;
                    }
                case ClientMessageType.DeleteNode:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        if (model != null) model.NodeTree.DeleteNode(uiNodeId);
                        else scene.NodeTree.DeleteNode(uiNodeId);
                        Echo(uiAssetId, ServerMessageType.DeleteNode, _msg, lPayload, null);
                        break;
                    }
                case ClientMessageType.SetNodePosition:
                case ClientMessageType.SetNodeOrientation:
                case ClientMessageType.SetNodeScale:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        Vector3 vPosition = Vector3.Zero, vScale = Vector3.One;
                        Quaternion qOrientation = Quaternion.Identity;
                        if (_type == ClientMessageType.SetNodeOrientation) qOrientation = _msg.ReadQuaternion();
                        else if (_type == ClientMessageType.SetNodePosition) vPosition = _msg.ReadVector3();
                        else vScale = _msg.ReadVector3();

                        if (model != null)
                        {
                            ModelNode node = model.NodeTree.NodesById[uiNodeId];
                            if (_type == ClientMessageType.SetNodePosition) node.Position = vPosition;
                            else if (_type == ClientMessageType.SetNodeOrientation) node.Orientation = qOrientation;
                            else node.Scale = vScale;
                        }
                        else
                        {
                            Transform transform = scene.NodeTree.NodesById[uiNodeId].Transform;
                            if (_type == ClientMessageType.SetNodePosition) transform.Position = vPosition;
                            else if (_type == ClientMessageType.SetNodeOrientation) transform.Orientation = qOrientation;
                            else transform.Scale = vScale;
                        }
                        Echo(uiAssetId, _type == ClientMessageType.SetNodePosition ? ServerMessageType.SetNodePosition
                            : _type == ClientMessageType.SetNodeOrientation ? ServerMessageType.SetNodeOrientation : ServerMessageType.SetNodeScale, _msg, lPayload, uiMemberId);
                        break;
                    }

                // Model blocks
                case ClientMessageType.SetModelNodePivotOffset:
                    model.NodeTree.NodesById[_msg.ReadUInt16()].PivotOffset = _msg.ReadVector3();
                    Echo(uiAssetId, ServerMessageType.SetNodePivotOffset, _msg, lPayload, uiMemberId);
                    break;
                case ClientMessageType.SetModelBlockSize:
                    model.NodeTree.NodesById[_msg.ReadUInt16()].Size = new IntVector3(_msg.ReadUInt16(), _msg.ReadUInt16(), _msg.ReadUInt16());
                    Echo(uiAssetId, ServerMessageType.SetModelBlockSize, _msg, lPayload, uiMemberId);
                    break;
                case ClientMessageType.SetBlockUVUnwrapMode:
                    {
                        ModelNode node = model.NodeTree.NodesById[_msg.ReadUInt16()];
                        node.SetupUVQuads((BlockUVUnwrapMode)_msg.ReadByte(), node.UVQuadOffsets[0], true);
                        Echo(uiAssetId, ServerMessageType.SetModelBlockUVUnwrapMode, _msg, lPayload, null);
                        break;
                    }
                case ClientMessageType.SetBlockUVQuadOffset:
                    model.NodeTree.NodesById[_msg.ReadUInt16()].UVQuadOffsets[_msg.ReadByte()] = _msg.ReadPoint();
                    Echo(uiAssetId, ServerMessageType.SetModelBlockUVQuadOffset, _msg, lPayload, null);
                    break;
                case ClientMessageType.SetBlockUVQuadTransform:
                    model.NodeTree.NodesById[_msg.ReadUInt16()].UVQuadTransforms[_msg.ReadByte()] = (BlockUVQuadTransform)_msg.ReadByte();
                    Echo(uiAssetId, ServerMessageType.SetModelBlockUVQuadTransform, _msg, lPayload, null);
                    break;
                case ClientMessageType.AddAnimationToModel:
                    model.Animations.Add(_msg.ReadUInt16());
                    Echo(uiAssetId, ServerMessageType.AddModelAnimation, _msg, lPayload, null);
                    break;
                case ClientMessageType.RemoveAnimationFromModel:
                    if (!model.Animations.Remove(_msg.ReadUInt16())) return;
                    Echo(uiAssetId, ServerMessageType.RemoveModelAnimation, _msg, lPayload, null);
                    break;

                // Textures of models, tile sets and fonts
                case ClientMessageType.SetTextureSize:
                    GetTexture(asset).SetSize(_msg.ReadUInt16(), _msg.ReadUInt16());
                    Echo(uiAssetId, ServerMessageType.SetAssetSurfaceSize, _msg, lPayload, null);
                    break;
                case ClientMessageType.SetTexelRect:
                    {
                        Rectangle rect = new Rectangle(_msg.ReadUInt16(), _msg.ReadUInt16(), _msg.ReadUInt16(), _msg.ReadUInt16());
                        GetTexture(asset).FillRect(rect, System.Drawing.Color.FromArgb(_msg.ReadInt32()));
                        Echo(uiAssetId, ServerMessageType.SetTexelRect, _msg, lPayload, null);
                        break;
                    }
                case ClientMessageType.SetTexelDataRect:
                    {
                        ushort uiX = _msg.ReadUInt16();
                        ushort uiY = _msg.ReadUInt16();
                        GetTexture(asset).SetRect(uiX, uiY, _msg.ReadBytes((int)_msg.ReadUInt32()));
                        Echo(uiAssetId, ServerMessageType.SetTexelDataRect, _msg, lPayload, null);
                        break;
                    }

                // Tile sets
                case ClientMessageType.SetTileSetTileSize:
                    tileSet.TileSize = _msg.ReadUInt16();
                    Echo(uiAssetId, ServerMessageType.AssetTileSize, _msg, lPayload, null);
                    break;
                case ClientMessageType.SetBlockTypeShape:
                    {
                        BlockType blockType = tileSet.BlockTypes[_msg.ReadByte()];
                        blockType.Shape = (BlockShape)_msg.ReadByte();
                        blockType.SetupUVQuads(blockType.UVUnwrapMode, blockType.UVQuadOffsets[0], tileSet.TileSize);
                        Echo(uiAssetId, ServerMessageType.AssetBlockTypeShape, _msg, lPayload, null);
                        break;
                    }
                case ClientMessageType.SetBlockTypeUVUnwrapMode:
                    {
                        BlockType blockType = tileSet.BlockTypes[_msg.ReadByte()];
                        blockType.SetupUVQuads((BlockUVUnwrapMode)_msg.ReadByte(), blockType.UVQuadOffsets[0], tileSet.TileSize);
                        Echo(uiAssetId, ServerMessageType.AssetBlockTypeUVUnwrapMode, _msg, lPayload, null);
                        break;
                    }
                case ClientMessageType.SetBlockTypeUVQuadOffset:
                    tileSet.BlockTypes[_msg.ReadByte()].UVQuadOffsets[_msg.ReadByte()] = _msg.ReadPoint();
                    Echo(uiAssetId, ServerMessageType.AssetBlockTypeUVQuadOffset, _msg, lPayload, null);
                    break;
                case ClientMessageType.SetBlockTypeUVQuadTransform:
                    tileSet.BlockTypes[_msg.ReadByte()].UVQuadTransforms[_msg.ReadByte()] = (BlockUVQuadTransform)_msg.ReadByte();
                    Echo(uiAssetId, ServerMessageType.AssetBlockTypeUVQuadTransform, _msg, lPayload, null);
                    break;

                // Maps (streamed chunks are read from the stored map, so later streams are current)
                case ClientMessageType.SetMapTileSetId:
                    ((Map)asset).TileSetId = _msg.ReadUInt16();
                    Echo(uiAssetId, ServerMessageType.SetMapTileSetId, _msg, lPayload, null);
                    break;
                case ClientMessageType.SetMapBlockCuboidAt:
                    ((Map)asset).SetBlockCuboid(_msg.ReadIntVector3(), _msg.ReadIntVector3(), _msg.ReadByte(), (BlockOrientation)_msg.ReadByte());
                    Echo(uiAssetId, ServerMessageType.SetMapBlockCuboidAt, _msg, lPayload, null);
                    break;

                // Model animations (keyframes by node name)
                case ClientMessageType.SetModelAnimationDuration:
                    animation.Duration = _msg.ReadUInt16();
                    Echo(uiAssetId, ServerMessageType.ModelAnimationDurationChanged, _msg, lPayload, null);
                    break;
                case ClientMessageType.SetModelAnimationHoldLastKeyframe:
                    animation.HoldLastKeyframe = _msg.ReadByte() != 0;
                    Echo(uiAssetId, ServerMessageType.ModelAnimationSetHoldLastKeyframe, _msg, lPayload, null);
                    break;
                case ClientMessageType.SetModelAnimationNodeKeyFrame:
                    {
                        string strNodeName = _msg.ReadString();
                        ushort uiFrame = _msg.ReadUInt16();
                        TransformMode mode = (TransformMode)_msg.ReadByte();
                        ModelNodeAnimation nodeAnimation;
                        if (!animation.NodeAnimationByNodeNames.TryGetValue(strNodeName, out nodeAnimation)) animation.NodeAnimationByNodeNames[strNodeName] = nodeAnimation = new ModelNodeAnimation();
                        switch (mode)
                        {
                            case TransformMode.Translation: nodeAnimation.SetPositionKeyFrame(uiFrame, _msg.ReadVector3()); break;
                            case TransformMode.Rotation: nodeAnimation.SetOrientationKeyFrame(uiFrame, _msg.ReadQuaternion()); break;
                            case TransformMode.Resize: nodeAnimation.SetBlockSizeKeyFrame(uiFrame, new IntVector3(_msg.ReadInt32(), _msg.ReadInt32(), _msg.ReadInt32())); break;
                            case TransformMode.Pivot: nodeAnimation.SetPivotOffsetKeyFrame(uiFrame, _msg.ReadVector3()); break;
                            default: nodeAnimation.SetScaleKeyFrame(uiFrame, _msg.ReadVector3()); break;
                        }
                        Echo(uiAssetId, ServerMessageType.ModelAnimationKeyFrameSet, _msg, lPayload, null);
                        break;
                    }
                case ClientMessageType.RemoveModelAnimationNodeKeyFrame:
                case ClientMessageType.MoveModelAnimationNodeKeyFrame:
                    {
                        string strNodeName = _msg.ReadString();
                        ushort uiFrame = _msg.ReadUInt16();
                        TransformMode mode = (TransformMode)_msg.ReadByte();
                        ModelNodeAnimation nodeAnimation = animation.NodeAnimationByNodeNames[strNodeName];
                        if (_type == ClientMessageType.MoveModelAnimationNodeKeyFrame)
                        {
                            MoveKeyFrame(nodeAnimation, mode, uiFrame, _msg.ReadUInt16());
                            Echo(uiAssetId, ServerMessageType.ModelAnimationKeyFrameMoved, _msg, lPayload, null);
                            break;
                        }
                        MoveKeyFrame(nodeAnimation, mode, uiFrame, null);
                        if (!nodeAnimation.GetJoinedKeyFrameIndices().Any()) animation.NodeAnimationByNodeNames.Remove(strNodeName);
                        Echo(uiAssetId, ServerMessageType.ModelAnimationKeyFrameRemoved, _msg, lPayload, null);
                        break;
                    }

                // Scene components (ids allocated in sequence per game object)
                case ClientMessageType.AddGameObjectComponent:
                    scene.NodeTree.NodesById[_msg.ReadUInt16()].AddComponent((GameObjectComponentType)_msg.ReadByte());
                    Echo(uiAssetId, ServerMessageType.AssetMessage_CreateGameObjectComponent, _msg, lPayload, null);
                    break;
                case ClientMessageType.RemoveGameObjectComponent:
                    scene.NodeTree.NodesById[_msg.ReadUInt16()].DeleteComponent(_msg.ReadUInt16());
                    Echo(uiAssetId, ServerMessageType.AssetMessage_DeleteComponent, _msg, lPayload, null);
                    break;
                case ClientMessageType.MutateGameObjectComponent:
                    {
                        ushort uiNodeId = _msg.ReadUInt16();
                        ushort uiComponentId = _msg.ReadUInt16();
                        long lSubMessage = _msg.Position;
                        scene.NodeTree.NodesById[uiNodeId].AllComponents.First(x => x.ComponentId == uiComponentId).ApplyMessage(_msg);
                        Echo(uiAssetId, ServerMessageType.AssetMessage_ApplyComponentMessage, _msg, lSubMessage, uiMemberId, x => { x.Write(uiNodeId); x.Write(uiComponentId); });
                        break;
                    }

                // Scripts: text (operational transform), properties, visual graph
                case ClientMessageType.MutateScript:
                case ClientMessageType.MutateDocument:
                    {
                        DocTransform transform = DocTransform.Deserialize(_msg);
                        if (script != null) RebaseAndApply(uiAssetId, transform, ref script.LatestStateIndex, ref script.Content);
                        else RebaseAndApply(uiAssetId, transform, ref ((Document)asset).LatestStateIndex, ref ((Document)asset).Content);
                        NetOutgoingMessage msg = CreateAssetMessage(script != null ? ServerMessageType.TransformScriptContent : ServerMessageType.DocumentStateChanged, uiAssetId);
                        msg.Write(uiMemberId);
                        transform.Serialize(msg);
                        SendToAsset(uiAssetId, msg);
                        break;
                    }
                case ClientMessageType.MutateScriptAddInput:
                    {
                        ushort uiPropertyId = 0;
                        while (script.ScriptPropertiesById.ContainsKey(uiPropertyId)) uiPropertyId++;
                        ScriptProperty property = new ScriptProperty(uiPropertyId, "property" + uiPropertyId);
                        script.ScriptProperties.Add(property);
                        script.ScriptPropertiesById[uiPropertyId] = property;
                        NetOutgoingMessage msg = CreateAssetMessage(ServerMessageType.AddScriptProperty, uiAssetId);
                        msg.Write(uiMemberId);
                        msg.Write(uiPropertyId);
                        msg.Write(property.PropertyName);
                        msg.Write((byte)property.PropertyType);
                        msg.Write(property.DefaultValue.BooleanValue);
                        SendToAsset(uiAssetId, msg);
                        break;
                    }
                case ClientMessageType.MutateScriptRemoveInput:
                    {
                        ScriptProperty property = script.ScriptPropertiesById[_msg.ReadUInt16()];
                        script.ScriptProperties.Remove(property);
                        script.ScriptPropertiesById.Remove(property.Id);
                        Echo(uiAssetId, ServerMessageType.RemoveScriptProperty, _msg, lPayload, uiMemberId);
                        break;
                    }
                case ClientMessageType.MutateScriptInputName:
                    script.ScriptPropertiesById[_msg.ReadUInt16()].PropertyName = _msg.ReadString();
                    Echo(uiAssetId, ServerMessageType.SetScriptPropertyName, _msg, lPayload, uiMemberId);
                    break;
                case ClientMessageType.MutateScriptInputType:
                    script.ScriptPropertiesById[_msg.ReadUInt16()].PropertyType = (ScriptProperty.ScriptPropertyType)_msg.ReadByte();
                    Echo(uiAssetId, ServerMessageType.SetScriptPropertyType, _msg, lPayload, uiMemberId);
                    break;
                case ClientMessageType.MutateScriptInputDefaultValue:
                    {
                        ScriptPropertyValue value = script.ScriptPropertiesById[_msg.ReadUInt16()].DefaultValue;
                        switch ((ScriptProperty.ScriptPropertyType)_msg.ReadByte())
                        {
                            case ScriptProperty.ScriptPropertyType.Boolean: value.BooleanValue = _msg.ReadBoolean(); break;
                            case ScriptProperty.ScriptPropertyType.Number: value.NumberValue = _msg.ReadDouble(); break;
                            default: value.StringValue = _msg.ReadString(); break;
                        }
                        Echo(uiAssetId, ServerMessageType.SetScriptPropertyDefaultValue, _msg, lPayload, uiMemberId);
                        break;
                    }
                case ClientMessageType.MutateScriptCreateNode:
                    {
                        Point position = _msg.ReadPoint();
                        ScriptNodeData data = new ScriptNodeData();
                        data.Deserialize(_msg, ScriptNodeData.FormatVersion);
                        uint uiNodeId = script.CreateNode(position, data).NodeId;
                        Echo(uiAssetId, ServerMessageType.CreateScriptNode, _msg, lPayload, null, x => x.Write(uiNodeId));
                        SendNodeCreated(_peer, uiTicket, uiAssetId, uiNodeId);
                        break;
                    }
                case ClientMessageType.MutateScriptDuplicateNodeString:
                    {
                        uint uiNodeId = script.DuplicateNodeString(_msg.ReadPoint(), _msg.ReadUInt32(), _msg.ReadUInt32()).NodeId;
                        Echo(uiAssetId, ServerMessageType.CreateScriptNodeString, _msg, lPayload, null);
                        SendNodeCreated(_peer, uiTicket, uiAssetId, uiNodeId);
                        break;
                    }
                case ClientMessageType.MutateScriptDeleteNodeString:
                    script.DeleteNodeString(_msg.ReadUInt32(), _msg.ReadUInt32());
                    Echo(uiAssetId, ServerMessageType.DeleteScriptNodeString, _msg, lPayload, null);
                    break;
                case ClientMessageType.MutateScriptSetNodePosition:
                    script.NodesById[_msg.ReadUInt32()].Position = _msg.ReadPoint();
                    Echo(uiAssetId, ServerMessageType.MoveScriptNode, _msg, lPayload, uiMemberId);
                    break;
                case ClientMessageType.MutateScriptAttachNodeString:
                    script.AttachNode(_msg.ReadUInt32(), _msg.ReadUInt32(), _msg.ReadByte() != 0);
                    Echo(uiAssetId, ServerMessageType.AttachScriptNode, _msg, lPayload, null);
                    break;
                case ClientMessageType.MutateScriptDetachNodeString:
                    script.DetachNodeString(_msg.ReadUInt32(), _msg.ReadUInt32());
                    Echo(uiAssetId, ServerMessageType.DetachScriptNodeString, _msg, lPayload, null);
                    break;
                case ClientMessageType.MutateScriptAttachNodePiece:
                    script.AttachNodePiece(_msg.ReadUInt32(), _msg.ReadUInt32(), _msg.ReadByte());
                    Echo(uiAssetId, ServerMessageType.AttachScriptNodePiece, _msg, lPayload, null);
                    break;
                case ClientMessageType.MutateScriptDetachNodePiece:
                    script.DetachNodePiece(_msg.ReadUInt32());
                    Echo(uiAssetId, ServerMessageType.DetachScriptNodePiece, _msg, lPayload, null);
                    break;
                case ClientMessageType.MutateScriptSetNodeHoleValue:
                    {
                        ScriptNode node = script.NodesById[_msg.ReadUInt32()];
                        byte uiHoleIndex = _msg.ReadByte();
                        ScriptNodeHoleType[] holeTypes = node.Data.NodeTypeInfo.HoleTypes;
                        node.Data.HoleValues[uiHoleIndex] = ScriptNodeData.DeserializeHoleValue(_msg, uiHoleIndex < holeTypes.Length ? holeTypes[uiHoleIndex] : ScriptNodeHoleType.NodePiece, ScriptNodeData.FormatVersion);
                        Echo(uiAssetId, ServerMessageType.UpdateNodeHoleValue, _msg, lPayload, uiMemberId);
                        break;
                    }

                // Sounds and fonts
                case ClientMessageType.MutateSoundRawData:
                    ((Sound)asset).ReplaceRawData(_msg.ReadBytes((int)_msg.ReadUInt32()));
                    Echo(uiAssetId, ServerMessageType.ReplaceSoundRawData, _msg, lPayload, null);
                    break;
                case ClientMessageType.MutateFontBaseCharacterSize:
                    ((Font)asset).BaseCharacterWidth = _msg.ReadUInt16();
                    ((Font)asset).BaseCharacterHeight = _msg.ReadUInt16();
                    Echo(uiAssetId, ServerMessageType.SetFontBaseCharacterSize, _msg, lPayload, null);
                    break;
                case ClientMessageType.MutateFontCharacterOffset:
                    {
                        Font.CharacterInfo info = ((Font)asset).GetCharacterInfoAtIndex(_msg.ReadUInt32());
                        bool bIsStart = _msg.ReadByte() != 0;
                        ushort uiOffset = _msg.ReadUInt16();
                        if (info == null) return;
                        if (bIsStart) info.StartOffset = uiOffset; else info.EndOffset = uiOffset;
                        Echo(uiAssetId, ServerMessageType.SetFontCharacterOffset, _msg, lPayload, null);
                        break;
                    }
            }
            MarkDirty(uiAssetId);
        }

        // Moves a keyframe to another frame, or removes it when _uiNewFrame is null
        static void MoveKeyFrame(ModelNodeAnimation _nodeAnimation, TransformMode _mode, ushort _uiFrame, ushort? _uiNewFrame)
        {
            switch (_mode)
            {
                case TransformMode.Translation: MoveKey(_nodeAnimation.PositionKeyFrames, _uiFrame, _uiNewFrame); break;
                case TransformMode.Rotation: MoveKey(_nodeAnimation.OrientationKeyFrames, _uiFrame, _uiNewFrame); break;
                case TransformMode.Resize: MoveKey(_nodeAnimation.BlockSizeKeyFrames, _uiFrame, _uiNewFrame); break;
                case TransformMode.Pivot: MoveKey(_nodeAnimation.PivotOffsetKeyFrames, _uiFrame, _uiNewFrame); break;
                default: MoveKey(_nodeAnimation.ScaleKeyFrames, _uiFrame, _uiNewFrame); break;
            }
        }

        static void MoveKey<T>(SortedDictionary<ushort, T> _keyFrames, ushort _uiFrame, ushort? _uiNewFrame)
        {
            T keyFrame = _keyFrames[_uiFrame];
            _keyFrames.Remove(_uiFrame);
            if (_uiNewFrame != null) _keyFrames[_uiNewFrame.Value] = keyFrame;
        }
    }
}
