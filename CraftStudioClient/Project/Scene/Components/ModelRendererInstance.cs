/*
 * Editor-side instance of a scene node's model renderer component. It shows the chosen model's
 * name, an opacity slider and an edit box, sends changes through the client, and applies incoming
 * messages back to the component. A model id of ushort.MaxValue means no model. Choosing a model
 * downloads the asset; when the data arrives it is deserialized, its texture is taken from the
 * scene tab's TextureCache keyed by model id, and a render ModelRenderer is built for Draw.
 * ClearModel gives that texture reference back whenever the model changes or the instance is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using CraftStudio.Project.Popups;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace CraftStudio.Project.Scene.Components
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
    class ModelRendererInstance : ComponentInstance
    {
        public CraftStudioCommon.ProjectData.Components.ModelRenderer Component { get; private set; }
        public CraftStudio.Render.Model.ModelRenderer ModelRenderer { get; private set; }

        CraftStudioCommon.ProjectData.Model mModel;
        Label mModelNameLabel;
        Slider mAlphaSlider;
        EditBox mAlphaEditBox;
        /// <summary>
        /// Set when a local opacity change has been sent; while it is set, an acknowledged opacity
        /// message does not rewrite the UI.
        /// </summary>
        bool mbIsWaitingForOpacityAck;

        public ModelRendererInstance(SceneNodeInstance _nodeInstance, CraftStudioCommon.ProjectData.Components.ModelRenderer _component)
            : base(_nodeInstance)
        {
            Component = _component;

            // Starts the model download at once when the component already names a model.
            if (Component.ModelId != ushort.MaxValue)
                SetupModel();
        }

        public override void Dispose()
        {
            if (!mbDisposed)
                ClearModel();

            base.Dispose();
        }

        void ClearModel()
        {
            if (mModel != null)
            {
                // Releases the reference taken in OnModelDataReceived; mModel is only set there,
                // so a model that never finished downloading releases nothing.
                NodeInstance.SceneTab.TextureCache.ReleaseTexture(mModel.Id);
                mModel = null;
            }

            ModelRenderer = null;
        }

        public override void BuildUI(Group _group)
        {
            // Two rows of 40 each: the name with its browse button, then opacity.
            _group.Height = 80;

            BoxGroup nameGroup = new BoxGroup(_group.Screen, Orientation.Horizontal, 0, Anchor.Center);
            nameGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            _group.AddChild(nameGroup);

            mModelNameLabel = new Label(_group.Screen, "", Anchor.Center);
            nameGroup.AddChild(mModelNameLabel, true);
            UpdateModelName();

            Button browseButton = new Button(_group.Screen, "", NodeInstance.SceneTab.ProjectPane.Manager.AddOrRemoveIconTex, Anchor.Center, String.Empty, null);
            browseButton.ClickHandler = (_button) =>
            {
                List<ushort> luiModelIds = new List<ushort>();
                ProjectEntry assetEntry;
                // The current model is preselected in the popup only if it still exists and is not
                // trashed.
                if (Component.ModelId != ushort.MaxValue && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.ModelId, out assetEntry) && !assetEntry.IsTrashed)
                    luiModelIds.Add(Component.ModelId);

                SelectAssetPopup selectModelPopup = new SelectAssetPopup(NodeInstance.SceneTab.ProjectPane);
                selectModelPopup.Open(CraftStudio.i18n.Common.SelectModel, ProjectEntryType.Model, CraftStudio.i18n.Common.CreateModel, false, luiModelIds, this, (_uiModelId, _bAdded) =>
                {
                    // The new id is only sent; the local component changes when a ModelId message
                    // is applied in ApplyMessage. Removing the model sends ushort.MaxValue.
                    NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectModelRendererModelId(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _bAdded ? _uiModelId : ushort.MaxValue);
                });
            };
            nameGroup.AddChild(browseButton);

            BoxGroup alphaGroup = new BoxGroup(_group.Screen, Orientation.Horizontal, 0, Anchor.Center);
            alphaGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
            Label alphaLabel = new Label(_group.Screen, CraftStudio.i18n.Common.Opacity, Anchor.Center);
            alphaLabel.Font = _group.Screen.Style.SmallFont;
            mAlphaSlider = new Slider(_group.Screen, 0, 100, 0, 1);
            mAlphaSlider.ChangeHandler = () =>
            {
                // The slider works in whole percents, 0 to 100, which are converted to 0..1 here.
                SendOpacity(mAlphaSlider.Value / 100f);
            };
            mAlphaEditBox = new EditBox(_group.Screen, "", EditBox.FloatValidator);
            // Runs on both validate and blur. Text that does not parse is ignored, and
            // out-of-range values are clamped, so 1.5 is sent as 1.
            mAlphaEditBox.ValidateHandler = mAlphaEditBox.BlurHandler = (e) =>
            {
                float fAlpha;
                if (float.TryParse(mAlphaEditBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fAlpha))
                    SendOpacity(MathHelper.Clamp(fAlpha, 0f, 1f));
            };
            mAlphaEditBox.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, 60);
            alphaGroup.AddChild(alphaLabel);
            alphaGroup.AddChild(mAlphaSlider, true);
            alphaGroup.AddChild(mAlphaEditBox);
            _group.AddChild(alphaGroup);

            // A freshly built UI starts from the component's stored opacity with no
            // acknowledgement pending.
            mbIsWaitingForOpacityAck = false;
            UpdateOpacity(Component.Opacity);
        }

        void SendOpacity(float _fAlpha)
        {
            // Without edit rights the change is neither shown nor sent.
            if (!NodeInstance.SceneTab.CanEditAsset)
                return;

            // The value is shown before it is sent, so the slider and the model react without
            // waiting for a reply.
            UpdateOpacity(_fAlpha);
            mbIsWaitingForOpacityAck = true;
            NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectModelRendererOpacity(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _fAlpha);
        }

        public override void ClearUI()
        {
            mModelNameLabel = null;
            mAlphaSlider = null;
            mAlphaEditBox = null;
        }

        public override void Update(float _fElapsedTime)
        {
        }

        public override void Draw()
        {
            if (ModelRenderer != null)
                ModelRenderer.Draw();
        }

        public override void ApplyMessage(bool _bIsAck, NetBuffer _msg)
        {
            // The type is peeked without being consumed, so Component.ApplyMessage gets the
            // message from its start.
            CraftStudioCommon.ProjectData.Components.ModelRenderer.MessageType messageType = (CraftStudioCommon.ProjectData.Components.ModelRenderer.MessageType)_msg.PeekByte();
            Component.ApplyMessage(_msg);

            switch (messageType)
            {
                case CraftStudioCommon.ProjectData.Components.ModelRenderer.MessageType.ModelId:
                    SetupModel();
                    break;
                case CraftStudioCommon.ProjectData.Components.ModelRenderer.MessageType.Opacity:
                    // An acknowledgement that arrives while a local change is pending is skipped,
                    // keeping the value already shown. Any other opacity message clears the flag
                    // and shows the component's value.
                    if (!_bIsAck || !mbIsWaitingForOpacityAck)
                    {
                        mbIsWaitingForOpacityAck = false;
                        UpdateOpacity(Component.Opacity);
                    }
                    break;
            }
        }

        void SetupModel()
        {
            // Drops the previous renderer and texture reference first, so a cleared or trashed
            // model leaves nothing drawn.
            ClearModel();

            ProjectEntry assetEntry;
            // Missing or trashed entries are not downloaded, but the label below is still updated.
            if (Component.ModelId != ushort.MaxValue && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.ModelId, out assetEntry) && !assetEntry.IsTrashed)
                NodeInstance.SceneTab.ProjectPane.Client.DownloadAsset(Component.ModelId, null, OnModelDataReceived, null);

            UpdateModelName();
        }

        public void UpdateModelName()
        {
            // Before BuildUI or after ClearUI there is no label to update.
            if (mModelNameLabel == null)
                return;

            string strModelName = CraftStudio.i18n.Common.NoModelSelected;
            mModelNameLabel.ClickHandler = null;
            ProjectEntry assetEntry;
            if (Component.ModelId != ushort.MaxValue && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.ModelId, out assetEntry) && !assetEntry.IsTrashed)
            {
                strModelName = assetEntry.Name;
                // Clicking the name opens the model's asset tab.
                mModelNameLabel.ClickHandler = (e) => NodeInstance.SceneTab.ProjectPane.OpenAssetTab((ProjectAssetEntry)assetEntry);
            }

            mModelNameLabel.Text = strModelName;
        }

        void UpdateOpacity(float _fAlpha)
        {
            // Only the slider is checked, because BuildUI creates the slider and the edit box
            // together and ClearUI clears them together.
            if (mAlphaSlider != null)
            {
                // Example: 0.25 sets the slider to 25 and the edit box to "0.25"; the box keeps up
                // to six decimals that the slider cannot show.
                mAlphaSlider.Value = (int)Math.Round(_fAlpha * 100f, 0, MidpointRounding.AwayFromZero);
                mAlphaEditBox.Text = Math.Round(_fAlpha, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
            }

            if (ModelRenderer != null)
                ModelRenderer.Opacity = _fAlpha;
        }

        void OnModelDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
        {
            // Late replies are dropped when the node is gone, when the data is null, or when the
            // component has switched to another model in the meantime.
            if (NodeInstance.IsDisposed || _data == null || _uiAssetId != Component.ModelId)
                return;

            // Releases any texture held before taking a new reference, so each instance holds at
            // most one.
            ClearModel();

            mModel = (CraftStudioCommon.ProjectData.Model)Asset.Deserialize(_uiAssetId, _data, true);
            // Keyed by model id, so instances of the same model share one texture and the raw data
            // is decoded only for the first of them.
            Texture2D texture = NodeInstance.SceneTab.TextureCache.GetTexture(mModel.Id, mModel.Texture.RawData);

            ModelRenderer = new CraftStudio.Render.Model.ModelRenderer(NodeInstance.SceneTab.Renderer, mModel.NodeTree, texture);
            // The renderer starts at the component's current opacity, because UpdateOpacity had no
            // renderer to set before this point.
            ModelRenderer.Opacity = Component.Opacity;
        }
    }
}
