/*
 * Applies edits from the transform fields to the selected model node, sends texture size and UV
 * unwrap changes, loads model asset data into the tab and manages the subscription to the active
 * animation's channel. Each setter behaves according to EditMode. In Build mode it sends the
 * absolute value through ProjectPane.Client, applies it locally and sets a waiting-for-ack flag.
 * In Animate mode it only overwrites a key frame that already exists at the active frame, sending
 * the value as a delta from the reference node in Model.NodeTree. OnAssetDataReceived rebuilds the
 * texture, renderer, tree view and animation drop-down after ClearAssetData resets them. It then
 * calls SetupAnimation, which moves this tab from the old animation channel to the new one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using CraftStudio;
using CraftStudio.Project;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudio.Render;
using CraftStudio.Project.ModelAnimation;
using CraftStudio.Project.Model;
using CraftStudio.Render.Model;
using CraftStudio.i18n;
using System.IO;
using System.Globalization;

namespace CraftStudio.Project.Model
{
internal partial class ModelTab : RendererAssetTab
{
    /// <summary>
    /// Reads the three orientation edit boxes as degrees. A field that fails to parse leaves its
    /// out value at 0, so empty or invalid text becomes 0 degrees instead of raising an error.
    /// </summary>
    private Quaternion GetParsedOrientationFromFields()
    {
        float fRotateX;
        float.TryParse(maOrientationEditBoxes[(int)TransformChannel.X].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fRotateX);
        float fRotateY;
        float.TryParse(maOrientationEditBoxes[(int)TransformChannel.Y].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fRotateY);
        float fRotateZ;
        float.TryParse(maOrientationEditBoxes[(int)TransformChannel.Z].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fRotateZ);

        // Y is used as yaw, X as pitch and Z as roll, each converted to radians. For example, X=90
        // gives a pitch of about 1.5708 with no yaw or roll.
        return Quaternion.CreateFromYawPitchRoll(MathHelper.ToRadians(fRotateY), 
                                                 MathHelper.ToRadians(fRotateX), 
                                                 MathHelper.ToRadians(fRotateZ));
    }

    /// <summary>
    /// Requires SelectedModelNode to be non-null, since both edit branches dereference it; Paint
    /// mode and unknown modes throw.
    /// </summary>
    public void SetSelectedNodeOrientation(Quaternion _qOrientation)
    {
        switch (EditMode)
        {
            case ModelTabEditMode.Build:
                // An unchanged orientation returns early, so re-submitting the same field values
                // sends nothing and sets no ack flag.
                if (_qOrientation != SelectedModelNode.Orientation)
                {
                    ProjectPane.Client.SetNodeOrientation(Model.Id, SelectedModelNode.NodeId, _qOrientation);
                    SelectedModelNode.Orientation = _qOrientation;
                    // While the animation is playing, the animated node is not refreshed here; it
                    // is left to the playback updates.
                    if (!IsAnimationPlaying)
                        UpdateAnimatedNode(SelectedModelNode.NodeId);
                    mbWaitingForOrientationAck = true;
                    UpdateSelectedNodeOrientationEditBoxes();
                }
                break;

            case ModelTabEditMode.Animate:
                ModelNodeAnimation nodeAnim;
                // Only edits a key frame that already exists for this node at the active frame; a
                // missing node animation or missing key frame silently ignores the edit. Adding a
                // key frame goes through ToggleKeyFrame.
                if (CanEditAnimation && ActiveAnimation.NodeAnimationByNodeNames.TryGetValue(SelectedModelNode.Name, out nodeAnim) && nodeAnim.OrientationKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
                {
                    // The key frame stores the orientation relative to the reference node's
                    // orientation in Model.NodeTree, using the inverse of that orientation
                    // multiplied by the new one, while the selected node shows the absolute
                    // result.
                    ProjectPane.Client.SetModelAnimationNodeKeyFrameOrientation(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, Quaternion.Inverse(Model.NodeTree.NodesById[SelectedModelNode.NodeId].Orientation) * _qOrientation);
                    SelectedModelNode.Orientation = _qOrientation;
                }
                break;

            case ModelTabEditMode.Paint:
            default: 
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Clears the edit box selection first, then applies the parsed scale only when a node is
    /// selected and the asset is editable.
    /// </summary>
    private void OnChangeScale(EditBox _editBox)
    {
        _editBox.ClearSelection();
        if (SelectedModelNode != null && CanEditAsset)
        {
            Vector3 vScale = GetParsedScaleFromFields();
            SetSelectedNodeScale(vScale);
        }
    }

    /// <summary>
    /// Any axis that fails to parse becomes 0, so clearing a field yields a zero scale on that
    /// axis.
    /// </summary>
    private Vector3 GetParsedScaleFromFields()
    {
        float fScaleX;
        float.TryParse(maScaleEditBoxes[(int)TransformChannel.X].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fScaleX);
        float fScaleY;
        float.TryParse(maScaleEditBoxes[(int)TransformChannel.Y].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fScaleY);
        float fScaleZ;
        float.TryParse(maScaleEditBoxes[(int)TransformChannel.Z].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fScaleZ);
        return new Vector3(fScaleX, fScaleY, fScaleZ);
    }

    /// <summary>
    /// Follows the same Build/Animate/Paint rules as SetSelectedNodeOrientation, with scale stored
    /// as a vector difference.
    /// </summary>
    public void SetSelectedNodeScale(Vector3 _vScale)
    {
        switch (EditMode)
        {
            case ModelTabEditMode.Build:
                if (_vScale != SelectedModelNode.Scale)
                {
                    ProjectPane.Client.SetNodeScale(Model.Id, SelectedModelNode.NodeId, _vScale);
                    SelectedModelNode.Scale = _vScale;
                    if (!IsAnimationPlaying)
                        UpdateAnimatedNode(SelectedModelNode.NodeId);
                    mbWaitingForScaleAck = true;
                    UpdateSelectedNodeScaleEditBoxes();
                }
                break;

            case ModelTabEditMode.Animate:
                ModelNodeAnimation nodeAnim;
                if (CanEditAnimation && ActiveAnimation.NodeAnimationByNodeNames.TryGetValue(SelectedModelNode.Name, out nodeAnim) && nodeAnim.ScaleKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
                {
                    // The key frame holds a delta from the reference scale. For example, a
                    // reference of (1,1,1) and a new value of (2,1,1) store (1,0,0).
                    ProjectPane.Client.SetModelAnimationNodeKeyFrameScale(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, _vScale - Model.NodeTree.NodesById[SelectedModelNode.NodeId].Scale);
                    SelectedModelNode.Scale = _vScale;
                }
                break;

            case ModelTabEditMode.Paint:
            default: 
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Same guard as OnChangeScale; the parsed value is already converted to blocks before it
    /// reaches SetSelectedNodePivotOffset.
    /// </summary>
    private void OnChangePivotOffset(EditBox _editBox)
    {
        _editBox.ClearSelection();
        if (SelectedModelNode != null && CanEditAsset)
        {
            Vector3 vOffset = GetParsedPivotOffsetFromFields();
            SetSelectedNodePivotOffset(vOffset);
        }
    }

    private Vector3 GetParsedPivotOffsetFromFields()
    {
        float fOffsetX;
        float.TryParse(maOffsetEditBoxes[(int)TransformChannel.X].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fOffsetX);
        float fOffsetY;
        float.TryParse(maOffsetEditBoxes[(int)TransformChannel.Y].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fOffsetY);
        float fOffsetZ;
        float.TryParse(maOffsetEditBoxes[(int)TransformChannel.Z].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fOffsetZ);
        // With a factor of 0.0625, a field value of 8 becomes 0.5 and 16 becomes 1.
        return new Vector3(fOffsetX, fOffsetY, fOffsetZ) * (0.0625f); // everything is expressed in pixels but the actual offset is in blocks!
    }

    /// <summary>
    /// Same Build/Animate/Paint rules as the other setters; both the absolute offset and the key
    /// frame delta are in blocks.
    /// </summary>
    public void SetSelectedNodePivotOffset(Vector3 _vOffset)
    {
        switch (EditMode)
        {
            case ModelTabEditMode.Build:
                if (_vOffset != SelectedModelNode.PivotOffset)
                {
                    ProjectPane.Client.SetModelNodePivotOffset(Model.Id, SelectedModelNode.NodeId, _vOffset);
                    SelectedModelNode.PivotOffset = _vOffset;
                    if (!IsAnimationPlaying)
                        UpdateAnimatedNode(SelectedModelNode.NodeId);
                    mbWaitingForPivotOffsetAck = true;
                    UpdateSelectedNodePivotOffsetEditBoxes();
                }
                break;

            case ModelTabEditMode.Animate:
                ModelNodeAnimation nodeAnim;
                if (CanEditAnimation && ActiveAnimation.NodeAnimationByNodeNames.TryGetValue(SelectedModelNode.Name, out nodeAnim) && nodeAnim.PivotOffsetKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
                {
                    // Stores the offset minus the reference node's pivot offset. For example, a
                    // reference of (0.5,0,0) and a new value of (1,0,0) store (0.5,0,0).
                    ProjectPane.Client.SetModelAnimationNodeKeyFramePivotOffset(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, _vOffset - Model.NodeTree.NodesById[SelectedModelNode.NodeId].PivotOffset);
                    SelectedModelNode.PivotOffset = _vOffset;
                }
                break;

            case ModelTabEditMode.Paint:
            default: 
                throw new InvalidOperationException();
        }
    }

    private void OnChangeBlockSize(EditBox _editBox)
    {
        _editBox.ClearSelection();
        if (SelectedModelNode != null && CanEditAsset)
        {
            IntVector3 vSize = GetParsedBlockSizeFromFields();
            SetSelectedNodeBlockSize(vSize);
        }
    }

    /// <summary>
    /// Parses the fields as ushort. A negative number, text above 65535 or a decimal fails to parse
    /// and becomes 0 on that axis.
    /// </summary>
    private IntVector3 GetParsedBlockSizeFromFields()
    {
        ushort uiBlockSizeX;
        ushort.TryParse(maBlockSizeEditBoxes[(int)TransformChannel.X].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out uiBlockSizeX);
        ushort uiBlockSizeY;
        ushort.TryParse(maBlockSizeEditBoxes[(int)TransformChannel.Y].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out uiBlockSizeY);
        ushort uiBlockSizeZ;
        ushort.TryParse(maBlockSizeEditBoxes[(int)TransformChannel.Z].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out uiBlockSizeZ);
        return new IntVector3(uiBlockSizeX, uiBlockSizeY, uiBlockSizeZ);
    }

    public void SetSelectedNodeBlockSize(IntVector3 _vSize)
    {
        // This setter compares Build mode edits and computes Animate deltas against the reference
        // node in Model.NodeTree, not against SelectedModelNode.
        ModelNode modelNode = Model.NodeTree.NodesById[SelectedModelNode.NodeId];
        switch (EditMode)
        {
            case ModelTabEditMode.Build:
                if (_vSize != modelNode.Size)
                {
                    ProjectPane.Client.SetModelBlockSize(Model.Id, SelectedModelNode.NodeId, _vSize);
                    SelectedModelNode.Size = _vSize;

                    if (!IsAnimationPlaying)
                        UpdateAnimatedNode(SelectedModelNode.NodeId);
                    mbWaitingForBlockSizeAck = true;
                    UpdateSelectedNodeBlockSizeEditBoxes();
                    // A block size change alters the faces laid out on the texture, so the UV
                    // layout for this node is recomputed after the local size is set.
                    RecomputeUVLayout(SelectedModelNode.NodeId);
                }
                break;

            case ModelTabEditMode.Animate:
                ModelNodeAnimation nodeAnim;
                if (CanEditAnimation && ActiveAnimation.NodeAnimationByNodeNames.TryGetValue(SelectedModelNode.Name, out nodeAnim) && nodeAnim.BlockSizeKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
                {
                    // The key frame holds the size difference. For example, a reference of (4,4,4)
                    // and a new size of (6,4,4) store (2,0,0).
                    ProjectPane.Client.SetModelAnimationNodeKeyFrameBlockSize(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, _vSize - modelNode.Size);
                    SelectedModelNode.Size = _vSize;
                }
                break;

            case ModelTabEditMode.Paint:
            default: 
                throw new InvalidOperationException();
        }
    }

    private void OnChangeTextureSize(DropDownBox _dropDownBox)
    {
        // Both drop-downs are read whichever one changed, so the pair is always sent together.
        // Each item's Tag must be a boxed ushort, or the cast throws.
        ushort uiTexWidth = (ushort)maTexSizeDropDownBoxes[(int)TransformChannel.X].SelectedItem.Tag;
        ushort uiTexHeight = (ushort)maTexSizeDropDownBoxes[(int)TransformChannel.Y].SelectedItem.Tag;
        if (CanEditAsset)
            ProjectPane.Client.SetTextureSize(Model.Id, uiTexWidth, uiTexHeight);
    }

    private void OnChangeBlockUnwrapMode(DropDownBox _dropDownBox)
    {
        if (SelectedModelNode == null)
            return;

        // The selected index is cast straight to BlockUVUnwrapMode, so the drop-down items must
        // stay in the same order as the enum values.
        BlockUVUnwrapMode eUVUnwrapMode = (BlockUVUnwrapMode)(byte)mBlockUnwrapModeDropDownBox.SelectedItemIndex;
        if (eUVUnwrapMode != SelectedModelNode.UVUnwrapMode && CanEditAsset)
            ProjectPane.Client.SetModelBlockUVUnwrapMode(Model.Id, SelectedModelNode.NodeId, eUVUnwrapMode);
    }

    /// <summary>
    /// Clearing must come first: it drops the previous model, renderer, tree view entries and
    /// animation state, and shows the spinning wheel until loading finishes.
    /// </summary>
    public override void OnAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
    {
        ClearAssetData();

        Model = (CraftStudioCommon.ProjectData.Model)Asset.Deserialize(_uiAssetId, _data, true);
        // The animated tree is a separate clone of the reference tree, so animation playback can
        // change node transforms without touching the stored model.
        mAnimatedNodeTree = Model.NodeTree.Clone();
        var memStream = new System.IO.MemoryStream(Model.Texture.RawData);
        // The texture is created from the model's raw texture bytes, and the stream is disposed
        // once the Texture2D has been created.
        Texture = Texture2D.FromStream(ProjectPane.Manager.Game.GraphicsDevice, memStream);
        memStream.Dispose();

        // The renderer is created only after Model and Texture are set, since both are replaced on
        // every asset load.
        ModelRenderer = new EditableModelRenderer(Renderer, this);
        Renderer.Renderable = ModelRenderer;

        // AddModelNodeToTreeView looks up the parent's tree entry, so the walk must visit each
        // parent before its children.
        Model.NodeTree.Walk(AddModelNodeToTreeView);
        mBlockUVLayoutViewport.Setup(Texture);
        mPaintableTextureViewport.Setup(Model, Texture);
        UpdateTextureSizeDropDownBoxes();

        mAnimationDropDownBox.Items.Clear();
        // With no animations, a single placeholder item is shown and both active ids are set to
        // 65535, which SetupAnimation treats as having no active animation.
        if (Model.Animations.Count == 0)
        {
            mAnimationDropDownBox.Items.Add(new DropDownItem(NotebookTab.Screen, Common.NoModelAnimation, null));
            muiActiveAnimationId = 65535;
            muiActiveAnimationRevisionId = 65535;
        }
        else
        {
            bool bFound = false;
            // Rebuilds the list and re-selects the previously active animation if it is still
            // among the model's animations. Entries not found in the project are skipped.
            foreach (ushort key in Model.Animations)
            {
                ProjectEntry entry;
                if (ProjectPane.Project.EntriesById.TryGetValue(key, out entry))
                    mAnimationDropDownBox.Items.Add(new DropDownItem(NotebookTab.Screen, entry.Name, key));
                if (key == muiActiveAnimationId)
                {
                    mAnimationDropDownBox.SelectedItemIndex = mAnimationDropDownBox.Items.Count - 1;
                    bFound = true;
                }
            }
            // The previously active animation is no longer in the list, so both ids are reset
            // before SetupAnimation picks from the drop-down.
            if (!bFound)
            {
                muiActiveAnimationId = 65535;
                muiActiveAnimationRevisionId = 65535;
            }
        }
        // Every load starts paused, with the play icon shown.
        IsAnimationPlaying = false;
        mPlayOrPauseButton.Icon = ProjectPane.Manager.PlayButtonTex;
        SetupAnimation();
        
        HideSpinningWheel();

        // The base handler runs last, after the tab's own state is fully rebuilt.
        base.OnAssetDataReceived(_uiAssetId, _uiRevisionId, _data, _uiTicketId);
    }

    /// <summary>
    /// Resets everything tied to the loaded asset and shows the spinning wheel, which
    /// OnAssetDataReceived hides again once loading is done.
    /// </summary>
    protected override void ClearAssetData() 
    {
        SelectedModelNode = null;
        Model = null;
        mAnimatedNodeTree = null;
        ModelRenderer = null;
        Renderer.Renderable = null;

        maTreeViewModelNodesById.Clear();
        mModelNodesTreeView.Nodes.Clear();
        ClearAnimationData();

        mBlockUVLayoutViewport.Setup(null);
        mPaintableTextureViewport.Setup(null, null);

        ShowSpinningWheel();
    }

    protected override void ShowSpinningWheel()
    {
        // The Parent check keeps the wheel from being added twice when data is cleared repeatedly;
        // Reset runs only when it is actually attached.
        if (mSpinningWheel.Parent == null)
        {
            mSpinningWheel.Reset();
            mViewPanel.AddChild(mSpinningWheel);
        }
    }

    protected override void HideSpinningWheel()
    {
        // Removes the wheel only if it is attached, so calling this repeatedly is harmless.
        if (mSpinningWheel.Parent != null)
            mViewPanel.RemoveChild(mSpinningWheel);
    }

    private void ClearAnimationData()
    {
        ActiveAnimation = null;
        mAnimationPlayback = null;
        // Resetting the revision id to 65535 makes the next SetupAnimation follow the current
        // revision instead of a stored one.
        muiActiveAnimationRevisionId = 65535;
        IsAnimationPlaying = false;
        mPlayOrPauseButton.Icon = ProjectPane.Manager.PlayButtonTex;
        mAnimDurationEditBox.Text = "";
    }

    private void SetupAnimation()
    {
        // The old id is captured before it is overwritten so a change of animation can be
        // detected.
        var oldAnimationId = muiActiveAnimationId;
        // When animations exist, the selected drop-down item's Tag must be the animation asset id
        // as a ushort.
        muiActiveAnimationId = Model.Animations.Count > 0 ? (ushort)mAnimationDropDownBox.SelectedItem.Tag : (ushort)65535;

        // When switching away from an animation, this tab leaves that channel's ModelTabs. The
        // channel is unsubscribed and removed from AssetChannels only when no other tab still uses
        // it.
        if (oldAnimationId != 65535 && oldAnimationId != muiActiveAnimationId)
        {
            ModelAnimationChannel channel = null;
            AssetChannel genericAssetChannel;
            if (ProjectPane.AssetChannels.TryGetValue(oldAnimationId, out genericAssetChannel))
                channel = (ModelAnimationChannel)genericAssetChannel;

            if (channel != null && channel.ModelTabs.Contains(this))
            {
                // we no longer need to be subscribed to this channel since we're unloading this animation
                channel.ModelTabs.Remove(this);
                if (channel.ModelTabs.Count == 0)
                {
                    channel.Unsubscribe();
                    ProjectPane.AssetChannels.Remove(channel.AssetEntry.Id);
                }
            }
        }

        if (muiActiveAnimationId != 65535)
        {
            ModelAnimationChannel channel = null;
            AssetChannel genericAssetChannel;
            if (ProjectPane.AssetChannels.TryGetValue(muiActiveAnimationId, out genericAssetChannel))
                channel = (ModelAnimationChannel)genericAssetChannel;

            // No channel yet: a new one is created, registered and subscribed; this branch does
            // not call OnModelAnimationReceived.
            if (channel == null)
            {
                channel = new ModelAnimationChannel(ProjectPane, (ProjectAssetEntry)ProjectPane.Project.EntriesById[muiActiveAnimationId]);
                ProjectPane.AssetChannels[channel.AssetEntry.Id] = channel;
                channel.Subscribe();
            }
            else if (muiActiveAnimationRevisionId == 65535)
            {
                if (channel.ModelAnimation != null)
                    OnModelAnimationReceived(muiActiveAnimationId, muiActiveAnimationRevisionId, channel.ModelAnimation);
            }
            else if (ProjectPane.Client.IsConnected)
                ProjectPane.Client.DownloadAssetRevision(muiActiveAnimationId, muiActiveAnimationRevisionId, (_uiAssetId, _uiRevisionId, _data, _uiTicketId) => OnModelAnimationReceived(_uiAssetId, _uiRevisionId, (CraftStudioCommon.ProjectData.ModelAnimation)Asset.Deserialize(_uiAssetId, _data, true)), null);

            // Registers the tab with the channel once, so a later switch can remove it and
            // unsubscribe when it was the last user.
            if (!channel.ModelTabs.Contains(this))
                channel.ModelTabs.Add(this);
        }

        // The revisions list is rebuilt after the active ids are final, so the selection and
        // button text match them.
        SetupAnimationRevisionsList();
    }

    private void SetupAnimationRevisionsList()
    {
        mAnimationRevisionDropDownBox.Items.Clear();
        // The first item is always "current", tagged 65535; with no active animation, it is the
        // only item.
        mAnimationRevisionDropDownBox.Items.Add(new DropDownItem(NotebookTab.Screen, Common.AssetRevisionCurrent, (ushort)65535));
        if (muiActiveAnimationId == 65535)
            return;

        ProjectAssetEntry entry = (ProjectAssetEntry)ProjectPane.Project.EntriesById[muiActiveAnimationId];
        foreach (var revision in entry.Revisions)
        {
            // Each revision is inserted at index 1, which reverses the enumeration order.
            // Revisions enumerated as A, B, C appear as Current, C, B, A.
            mAnimationRevisionDropDownBox.Items.Insert(1, new DropDownItem(NotebookTab.Screen, revision.Value, revision.Key));
            if (revision.Key == muiActiveAnimationRevisionId)
                mAnimationRevisionDropDownBox.SelectedItemIndex = 1;
        }
        // Later inserts shift the index chosen inside the first loop, so this pass reselects the
        // item whose Tag matches the active revision id.
        for (int i = 1; i < mAnimationRevisionDropDownBox.Items.Count; i++)
        {
            if ((ushort)mAnimationRevisionDropDownBox.Items[i].Tag == muiActiveAnimationRevisionId)
                mAnimationRevisionDropDownBox.SelectedItemIndex = i;
        }

        // The button offers saving while following the current revision, and restoring while a
        // stored revision is shown.
        mSaveOrRestoreAnimRevisionButton.Text = muiActiveAnimationRevisionId == 65535 ? Common.SaveAssetRevision : Common.RestoreAssetRevision;
    }

    internal void TogglePlayback()
    {
        // Playback can only be toggled in Animate mode with an animation loaded.
        if (ActiveAnimation == null || EditMode != ModelTabEditMode.Animate)
            return;

        IsAnimationPlaying = !IsAnimationPlaying;
        mPlayOrPauseButton.Icon = IsAnimationPlaying ? ProjectPane.Manager.PauseButtonTex : ProjectPane.Manager.PlayButtonTex;
        // When starting and the playback object reports that it is not playing, time is reset to
        // frame 0 before resuming.
        if (IsAnimationPlaying && !mAnimationPlayback.IsAnimationPlaying)
            mAnimationPlayback.SetTime(0, false);

        UpdateAnimatedNodeTree();
    }

    internal void MoveKeyFrame(short _iOffset)
    {
        if (SelectedModelNode == null || !CanEditAnimation || EditMode != ModelTabEditMode.Animate)
            return;

        // The sum is computed as an int before the cast, so moving frame 0 by -1 gives -1 and
        // returns instead of wrapping to a large ushort. The upper bound is inclusive, so Duration
        // itself is a valid target.
        if (ActiveAnimationFrameIndex + _iOffset < 0 || ActiveAnimationFrameIndex + _iOffset > ActiveAnimation.Duration)
            return;

        ushort frameIndex = (ushort)(ActiveAnimationFrameIndex + _iOffset);
        // Only the request is sent; the moved key frame for the active transform mode is not
        // changed locally here.
        ProjectPane.Client.MoveModelAnimationNodeKeyFrame(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, ActiveTransformMode, frameIndex);
    }

    internal void ToggleKeyFrame()
    {
        if (SelectedModelNode == null || !CanEditAnimation || EditMode != ModelTabEditMode.Animate)
            return;

        ModelNodeAnimation nodeAnim;
        // Ensures a node animation entry exists locally so the key frame lookups below can run,
        // even for a node that has never been animated.
        if (!ActiveAnimation.NodeAnimationByNodeNames.TryGetValue(SelectedModelNode.Name, out nodeAnim))
        {
            nodeAnim = new ModelNodeAnimation();
            ActiveAnimation.NodeAnimationByNodeNames[SelectedModelNode.Name] = nodeAnim;
        }
        
        bool bRemove = false;
        ModelNode referenceModelNode = Model.NodeTree.NodesById[SelectedModelNode.NodeId];
        // Only the active transform mode's key frames are considered. An existing key frame at the
        // active frame is removed; otherwise one is created from the current field values as a
        // delta from the reference node. A mode matching no case sends nothing.
        switch (ActiveTransformMode)
        {
            case TransformMode.Position:
                if (nodeAnim.PositionKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
                    bRemove = true;
                else
                    ProjectPane.Client.SetModelAnimationNodeKeyFramePosition(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, GetParsedPositionFromFields() - referenceModelNode.Position);
                break;

            case TransformMode.Orientation:
                if (nodeAnim.OrientationKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
                    bRemove = true;
                else
                    ProjectPane.Client.SetModelAnimationNodeKeyFrameOrientation(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, Quaternion.Inverse(referenceModelNode.Orientation) * GetParsedOrientationFromFields());
                break;

            case TransformMode.Size:
                if (nodeAnim.BlockSizeKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
                    bRemove = true;
                else
                    ProjectPane.Client.SetModelAnimationNodeKeyFrameBlockSize(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, GetParsedBlockSizeFromFields() - referenceModelNode.Size);
                break;

            case TransformMode.PivotOffset:
                if (nodeAnim.PivotOffsetKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
                    bRemove = true;
                else
                    ProjectPane.Client.SetModelAnimationNodeKeyFramePivotOffset(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, GetParsedPivotOffsetFromFields() - referenceModelNode.PivotOffset);
                break;

            case TransformMode.Scale:
                if (nodeAnim.ScaleKeyFrames.ContainsKey(ActiveAnimationFrameIndex))
                    bRemove = true;
                else
                    ProjectPane.Client.SetModelAnimationNodeKeyFrameScale(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, GetParsedScaleFromFields() - referenceModelNode.Scale);
                break;
        }

        // Removal is sent after the switch, so every transform mode shares one removal call.
        if (bRemove)
            ProjectPane.Client.RemoveModelAnimationNodeKeyFrame(ActiveAnimation.Id, SelectedModelNode.Name, ActiveAnimationFrameIndex, ActiveTransformMode);
    }

    /// <summary>
    /// If no item matches the texture's width or height, that drop-down keeps its previous
    /// selection.
    /// </summary>
    private void UpdateTextureSizeDropDownBoxes()
    {
        // attempt to find a display item that matches the current texture size
        for (int i = 0; i < maTexSizeDropDownBoxes[(int)TransformChannel.X].Items.Count; ++i)
            if ((ushort)maTexSizeDropDownBoxes[(int)TransformChannel.X].Items[i].Tag == Texture.Width)
            {
                maTexSizeDropDownBoxes[(int)TransformChannel.X].SelectedItemIndex = i;
                break;
            }
        for (int i = 0; i < maTexSizeDropDownBoxes[(int)TransformChannel.Y].Items.Count; ++i)
            if ((ushort)maTexSizeDropDownBoxes[(int)TransformChannel.Y].Items[i].Tag == Texture.Height)
            {
                maTexSizeDropDownBoxes[(int)TransformChannel.Y].SelectedItemIndex = i;
                break;
            }
    }

    /// <summary>
    /// Depth-first order adds each node before its children, which meets AddModelNodeToTreeView's
    /// need for the parent entry to exist.
    /// </summary>
    private void AddModelBranchToTreeView(ModelNode _modelNode)
    {
        AddModelNodeToTreeView(_modelNode);
        foreach (ModelNode child in _modelNode.Children)
            AddModelBranchToTreeView(child);
    }

    private void AddModelNodeToTreeView(ModelNode _modelNode)
    {
        // The tree view entry is recorded by node id, so a later child can find its parent and
        // attach to it.
        var treeNode = new TreeViewNode(mModelNodesTreeView, _modelNode.Name, _modelNode.NodeId);
        maTreeViewModelNodesById[_modelNode.NodeId] = treeNode;
        // A parent id of 65535 places the node at the top level; any other parent id must already
        // be in maTreeViewModelNodesById.
        if (_modelNode.ParentNodeId == 65535)
            mModelNodesTreeView.Nodes.Add(treeNode);
        else
            maTreeViewModelNodesById[_modelNode.ParentNodeId].Children.Add(treeNode);
    }

    private void OnModelNodeCreated(ushort _uiParentNodeId, string _strNodeName, Vector3 _vPos)
    {
        // The node is added to both the reference tree and the animated tree, each with an id from
        // its own tree, so the animated tree also contains the new node.
        var referenceNode = new ModelNode(Model.NodeTree, Model.NodeTree.GenerateNextNodeId(), _uiParentNodeId, _strNodeName);
        referenceNode.SetGlobalAnchorPosition(_vPos);
        Model.NodeTree.AddNode(referenceNode);

        var animatedNode = new ModelNode(mAnimatedNodeTree, mAnimatedNodeTree.GenerateNextNodeId(), _uiParentNodeId, _strNodeName);
        animatedNode.SetGlobalAnchorPosition(_vPos);
        mAnimatedNodeTree.AddNode(animatedNode);

        // The tree view shows the reference node; the animated tree is then refreshed so the new
        // node takes the current animation state.
        AddModelNodeToTreeView(referenceNode);
        UpdateAnimatedNodeTree();

        // Once any node exists, the "click here to create" prompt is removed from the group if it
        // is still attached.
        if (mClickHereToCreateBlockGroup.Parent != null)
            mModelNodesGroup.RemoveChild(mClickHereToCreateBlockGroup);
    }
}
}
