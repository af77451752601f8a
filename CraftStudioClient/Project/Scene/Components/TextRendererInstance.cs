/*
 * Keeps a scene node's text renderer component data, its editor property panel and an on-screen
 * text renderer in step. Edits made in the panel update the renderer at once, mark a pending
 * acknowledgement and send the new value through the project client. ApplyMessage then applies
 * each incoming change to the component data and refreshes the panel and renderer, except for
 * acknowledgements of a change this instance is still waiting on. Fonts are loaded asynchronously:
 * SetupFont requests the asset, and OnFontDataReceived builds the renderer with a texture taken
 * from the scene tab's cache, which ClearFont later releases.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using NuclearWinter.UI;
using CraftStudio.Project.Popups;
using CraftStudio.Render;
using CraftStudio.Render.Font;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using Lidgren.Network;

namespace CraftStudio.Project.Scene.Components
{
  [System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = false)]
  class TextRendererInstance : ComponentInstance
  {
    public CraftStudioCommon.ProjectData.Components.TextRenderer Component { get; private set; }
    public CraftStudio.Render.Font.TextRenderer TextRenderer { get; private set; }

    CraftStudioCommon.ProjectData.Font mFont;

    Label mFontNameLabel;
    EditBox mTextEditBox;
    RadioButtonSet mAlignmentButtonSet;
    Slider mAlphaSlider;
    EditBox mAlphaEditBox;

    bool mbIsWaitingForTextAck;
    bool mbIsWaitingForAlignmentAck;
    bool mbIsWaitingForOpacityAck;

    public TextRendererInstance(SceneNodeInstance _nodeInstance, CraftStudioCommon.ProjectData.Components.TextRenderer _component) : base(_nodeInstance)
    {
      Component = _component;

      // 65535 is the value this class treats as "no font", so a component without a font never
      // requests a download and Draw renders nothing.
      if (Component.FontId != 65535)
        SetupFont();
    }

    public override void Dispose()
    {
      // Guarding on mbDisposed keeps the cached font texture from being released twice if Dispose
      // is called again.
      if (!mbDisposed)
        ClearFont();

      base.Dispose();
    }

    /// <summary>
    /// Every texture fetched from the cache in OnFontDataReceived is released here by the same font
    /// id, so each new font load must go through this first.
    /// </summary>
    private void ClearFont()
    {
      if (mFont != null)
      {
        NodeInstance.SceneTab.TextureCache.ReleaseTexture(mFont.Id);
        mFont = null;
      }

      TextRenderer = null;
    }

    // Public methods -----------------------------------------------------

    public override void BuildUI(Group _group)
    {
      _group.Height = 160;

      BoxGroup topGroup = new BoxGroup(_group.Screen, Orientation.Horizontal, 0, Anchor.Center);
      topGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
      _group.AddChild(topGroup);

      mFontNameLabel = new Label(_group.Screen, "", Anchor.CenterLeft);
      topGroup.AddChild(mFontNameLabel, true);
      UpdateFontName();

      Texture2D addOrRemoveIconTexture = NodeInstance.SceneTab.ProjectPane.Manager.AddOrRemoveIconTex;
      Button selectButton = new Button(_group.Screen, "", addOrRemoveIconTexture, Anchor.Center, String.Empty, null);
      topGroup.AddChild(selectButton);
      selectButton.ClickHandler = (_button) =>
      {
        // Only the current font, and only if it still resolves to a non-trashed project entry, is
        // passed to the popup as already chosen.
        List<ushort> allowedFontIds = new List<ushort>();
        if (Component.FontId != 65535)
        {
          ProjectEntry assetEntry;
          if (NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.FontId, out assetEntry)
          && !assetEntry.IsTrashed)
            allowedFontIds.Add(Component.FontId);
        }

        SelectAssetPopup selectFontPopup = new SelectAssetPopup(NodeInstance.SceneTab.ProjectPane);
        selectFontPopup.Open(i18n.Common.SelectFont, ProjectEntryType.Font, i18n.Common.CreateFont, false, allowedFontIds, this, (ushort _uiFontId, bool _bAdded) =>
        {
          // Deselecting sends 65535 to clear the font; the local font is not changed here but when
          // the resulting SetFontId message reaches ApplyMessage.
          NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectTextRendererFontId(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _bAdded ? _uiFontId : (ushort)65535);
        }, null);
      };

      mTextEditBox = new EditBox(_group.Screen, Component.Text, null);
      mTextEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
      // The handler rebuilds the resulting string from the box's current text plus the change,
      // e.g. inserting "X" at index 1 of "abc" sends "aXbc".
      mTextEditBox.TextInsertedHandler = (EditBox _editBox, int _iIndex, string _strValue) =>
      {
        OnTextChanged(_editBox.Text.Insert(_iIndex, _strValue));
      };
      mTextEditBox.TextRemovedHandler = (EditBox _editBox, int _iIndex, int _iCount) =>
      {
        OnTextChanged(_editBox.Text.Remove(_iIndex, _iCount));
      };
      _group.AddChild(mTextEditBox);
      UpdateText(Component.Text);

      mAlignmentButtonSet = new RadioButtonSet(_group.Screen, new List<Button>
      {
        new Button(_group.Screen, CraftStudio.i18n.Common.TextAlignmentLeft, null, Anchor.Center, String.Empty, TextAlignment.Left),
        new Button(_group.Screen, CraftStudio.i18n.Common.TextAlignmentCenter, null, Anchor.Center, String.Empty, TextAlignment.Center),
        new Button(_group.Screen, CraftStudio.i18n.Common.TextAlignmentRight, null, Anchor.Center, String.Empty, TextAlignment.Right)
      }, true);
      mAlignmentButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 80, 0, 40);
      mAlignmentButtonSet.ClickHandler = (RadioButtonSet _buttonSet, int _iSelectedButtonIndex) =>
      {
        // Each alignment button carries its TextAlignment in Tag, which UpdateAlignment also
        // relies on to select the matching button.
        TextAlignment alignment = (TextAlignment)mAlignmentButtonSet.Buttons[_iSelectedButtonIndex].Tag;

        UpdateAlignment(alignment);

        mbIsWaitingForAlignmentAck = true;
        NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectTextRendererAlignment(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, alignment);
      };
      _group.AddChild(mAlignmentButtonSet);
      UpdateAlignment(Component.Alignment);

      BoxGroup opacityGroup = new BoxGroup(_group.Screen, Orientation.Horizontal, 0, Anchor.Center);
      opacityGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 120, 0, 40);
      Label alphaLabel = new Label(_group.Screen, CraftStudio.i18n.Common.Opacity, Anchor.Center);
      alphaLabel.Font = _group.Screen.Style.SmallFont;
      mAlphaSlider = new Slider(_group.Screen, 0, 100, 0, 1);
      mAlphaSlider.ChangeHandler = () =>
      {
        // The slider works in whole percent from 0 to 100, so a value of 25 becomes an opacity of
        // 0.25.
        float fAlpha = mAlphaSlider.Value / 100.0f;

        UpdateOpacity(fAlpha);

        mbIsWaitingForOpacityAck = true;
        NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectTextRendererOpacity(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, mAlphaSlider.Value / 100.0f);
      };
      mAlphaEditBox = new EditBox(_group.Screen, "", EditBox.FloatValidator);
      mAlphaEditBox.ValidateHandler = mAlphaEditBox.BlurHandler = (EditBox e) =>
      {
        float fAlpha;
        if (Single.TryParse(mAlphaEditBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fAlpha))
        {
          // Typed values outside the valid range are clamped, e.g. 1.5 becomes 1.0 before being
          // shown and sent.
          fAlpha = MathHelper.Clamp(fAlpha, 0.0f, 1.0f);

          UpdateOpacity(fAlpha);

          mbIsWaitingForOpacityAck = true;
          NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectTextRendererOpacity(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, fAlpha);
        }
      };
      mAlphaEditBox.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, 60);

      opacityGroup.AddChild(alphaLabel);
      opacityGroup.AddChild(mAlphaSlider, true);
      opacityGroup.AddChild(mAlphaEditBox);
      _group.AddChild(opacityGroup);

      // Starts the panel with no opacity acknowledgement pending before showing the component's
      // stored opacity.
      mbIsWaitingForOpacityAck = false;
      UpdateOpacity(Component.Opacity);
    }

    /// <summary>
    /// Updates the renderer before the server answers so the typed text shows immediately, then
    /// flags the pending acknowledgement.
    /// </summary>
    private void OnTextChanged(string _strText)
    {
      if (TextRenderer != null)
        TextRenderer.Text = _strText;

      mbIsWaitingForTextAck = true;
      NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectTextRendererText(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _strText);
    }

    /// <summary>
    /// After this, the Update methods skip the panel and only touch the renderer, since each checks
    /// its control for null.
    /// </summary>
    public override void ClearUI()
    {
      mFontNameLabel = null;
      mTextEditBox = null;
      mAlignmentButtonSet = null;
      mAlphaSlider = null;
      mAlphaEditBox = null;
    }

    public override void Update(float _fElapsedTime)
    {
    }

    public override void Draw()
    {
      // The renderer only exists once font data has arrived, so nothing is drawn before then.
      if (TextRenderer != null)
        TextRenderer.Draw();
    }

    public override void ApplyMessage(bool _bIsAck, NetBuffer _msg)
    {
      // NOTE: Find the message type by peeking the message
      CraftStudioCommon.ProjectData.Components.TextRenderer.MessageType messageType = (CraftStudioCommon.ProjectData.Components.TextRenderer.MessageType)_msg.PeekByte();
      // PeekByte reads the type without consuming it, and the position is restored after the
      // component reads the message so the buffer is left where it was found.
      long lPosition     = _msg.Position;
      Component.ApplyMessage(_msg);
      _msg.Position      = lPosition;

      // NOTE: Update the UI managed by this instance
      switch (messageType)
      {
        case CraftStudioCommon.ProjectData.Components.TextRenderer.MessageType.SetFontId:
          SetupFont();
          break;
        case CraftStudioCommon.ProjectData.Components.TextRenderer.MessageType.SetText:
          // An acknowledgement arriving while a local edit is pending is skipped because the panel
          // already shows that value; changes from elsewhere always clear the flag and overwrite
          // the panel.
          if (!_bIsAck || !mbIsWaitingForTextAck)
          {
            mbIsWaitingForTextAck = false;
            UpdateText(Component.Text);
          }
          break;
        case CraftStudioCommon.ProjectData.Components.TextRenderer.MessageType.SetAlignment:
          if (!_bIsAck || !mbIsWaitingForAlignmentAck)
          {
            mbIsWaitingForAlignmentAck = false;
            UpdateAlignment(Component.Alignment);
          }
          break;
        case CraftStudioCommon.ProjectData.Components.TextRenderer.MessageType.SetOpacity:
          if (!_bIsAck || !mbIsWaitingForOpacityAck)
          {
            mbIsWaitingForOpacityAck = false;
            UpdateOpacity(Component.Opacity);
          }
          break;
      }
    }

    private void SetupFont()
    {
      // Releases any previously loaded font first, so switching fonts or clearing to 65535 leaves
      // no texture held and no stale renderer drawing.
      ClearFont();

      ProjectEntry assetEntry;
      if (Component.FontId != 65535 && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.FontId, out assetEntry) && !assetEntry.IsTrashed)
        NodeInstance.SceneTab.ProjectPane.Client.DownloadAsset(Component.FontId, null, OnFontDataReceived, null);

      UpdateFontName();
    }

    public void UpdateFontName()
    {
      if (mFontNameLabel != null)
      {
        string strFontName = CraftStudio.i18n.Common.NoFontSelected;
        // The label is clickable only when the font resolves to a non-trashed entry, in which case
        // clicking opens that asset's tab.
        mFontNameLabel.ClickHandler = null;
        if (Component.FontId != 65535)
        {
          ProjectEntry assetEntry;
          if (NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.FontId, out assetEntry) && !assetEntry.IsTrashed)
          {
            strFontName = NodeInstance.SceneTab.ProjectPane.Project.EntriesById[Component.FontId].Name;
            mFontNameLabel.ClickHandler = (e) => { NodeInstance.SceneTab.ProjectPane.OpenAssetTab((ProjectAssetEntry)assetEntry); };
          }
        }

        mFontNameLabel.Text = strFontName;
      }
    }

    private void UpdateText(string _strText)
    {
      if (mTextEditBox != null)
        mTextEditBox.Text = _strText;

      if (TextRenderer != null)
        TextRenderer.Text = _strText;
    }

    private void UpdateAlignment(TextAlignment _alignment)
    {
      if (mAlignmentButtonSet != null)
        mAlignmentButtonSet.SelectedButtonIndex = mAlignmentButtonSet.Buttons.IndexOf(mAlignmentButtonSet.Buttons.First(x => (TextAlignment)x.Tag == _alignment));

      if (TextRenderer != null)
        TextRenderer.Alignment = _alignment;
    }

    private void UpdateOpacity(float _fAlpha)
    {
      // The slider and edit box are created in BuildUI and nulled in ClearUI together, so checking
      // the slider alone covers both.
      if (mAlphaSlider != null)
      {
        // Rounding halves away from zero maps the fraction to whole percent, e.g. 0.25 gives 25;
        // the edit box keeps six decimals instead.
        mAlphaSlider.Value = (int)Math.Round(_fAlpha * 100.0f, 0, MidpointRounding.AwayFromZero);
        mAlphaEditBox.Text = Math.Round(_fAlpha, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
      }

      if (TextRenderer != null)
        TextRenderer.Opacity = _fAlpha;
    }

    // Private methods ----------------------------------------------------

    private void OnFontDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
    {
      // The download can finish after the node is gone, in which case the font data is dropped
      // without touching the cache.
      if (NodeInstance.IsDisposed)
        return;

      ClearFont();

      mFont = (CraftStudioCommon.ProjectData.Font)Asset.Deserialize(_uiAssetId, _data, true);

      // The cache is keyed by font id, matching the ReleaseTexture call in ClearFont.
      Texture2D texture = NodeInstance.SceneTab.TextureCache.GetTexture(mFont.Id, mFont.Texture.RawData);

      // The new renderer takes text, alignment and opacity from the component data, so edits made
      // while the font was downloading are not lost.
      TextRenderer = new CraftStudio.Render.Font.TextRenderer(NodeInstance.SceneTab.Renderer, Component.Text, texture, mFont.BaseCharacterWidth, mFont.BaseCharacterHeight, mFont.CharacterRanges);
      TextRenderer.Alignment = Component.Alignment;
      TextRenderer.Opacity = Component.Opacity;
    }
  }
}
