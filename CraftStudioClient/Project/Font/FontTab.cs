/*
 * Edits a font asset. A tool panel holds paint tools, brush color and size, texture size
 * drop-downs and base character cell size fields; beside it sit a texture viewport, revision
 * controls and chat. Size changes are not applied locally. They are sent to the server through
 * ProjectPane.Client, and the resulting server messages reach ApplyAssetMessage. There, both the
 * Font data and the GPU Texture are updated before the viewport and size fields are refreshed.
 * OnAssetDataReceived replaces Font and Texture with a freshly loaded asset. ClearAssetData sets
 * both to null and shows the spinning wheel until data arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CraftStudio.Panes;
using CraftStudio.i18n;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace CraftStudio.Project.Font
{
    /// <summary>
    /// Font asset tab: paints the glyph texture, sets the base character cell size and each character's start/end offsets.
    /// </summary>
    internal class FontTab : AssetTabChannel
    {
        public CraftStudioCommon.ProjectData.Font Font { get; private set; }
        public Texture2D Texture { get; private set; }

        internal RadioButtonSet PaintToolButtonSet;
        internal Button PaintColorButton;
        internal Slider PaintBrushSizeSlider;

        private Panel mViewPanel;
        private FontTextureViewport mTextureViewport;
        private DropDownBox[] maTextureSizeDropDownBoxes;
        private EditBox[] maBaseCharacterSizeEditBoxes;

        /// <summary>
        /// Requires a loaded Font on top of the base rules. The edit handlers below dereference
        /// Font and Texture only after this check.
        /// </summary>
        public override bool CanEditAsset
        {
            get { return Font != null && base.CanEditAsset; }
        }

        public FontTab(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
            : base(_projectPane, _assetEntry)
        {
            Screen screen = NotebookTab.Screen;
            UIManager manager = ProjectPane.Manager;

            Splitter splitter = new Splitter(screen, Direction.Right, false);
            splitter.AnchoredRect = AnchoredRect.CreateFull(10);
            NotebookTab.PageGroup.AddChild(splitter);
            splitter.SplitterOffset = 300;
            Panel toolPanel = new Panel(screen, manager.ToolPanelTex, screen.Style.PanelCornerSize);
            toolPanel.Padding = new Box(5);
            splitter.FirstPane = toolPanel;
            splitter.FirstPaneMinSize = 280;

            // Paint tools and the character size tool
            var lToolButtons = new List<Button>();
            lToolButtons.Add(new Button(screen, "", manager.Content.Load<Texture2D>("Sprites/Menu/Icons/BrushIcon"), Anchor.Center, Common.Pen, PaintableTextureViewport.PaintableTexturePaintTool.Pen));
            lToolButtons.Add(new Button(screen, "", manager.Content.Load<Texture2D>("Sprites/Menu/Icons/EraserIcon"), Anchor.Center, Common.Eraser, PaintableTextureViewport.PaintableTexturePaintTool.Eraser));
            lToolButtons.Add(new Button(screen, "", manager.Content.Load<Texture2D>("Sprites/Menu/Icons/SelectIcon"), Anchor.Center, "", PaintableTextureViewport.PaintableTexturePaintTool.RectangleSelection));
            lToolButtons.Add(new Button(screen, "", manager.Content.Load<Texture2D>("Sprites/Menu/Icons/MoveIcon"), Anchor.Center, "", PaintableTextureViewport.PaintableTexturePaintTool.MoveLayer));
            // The fifth button is tagged with PaintTool.None. Selecting it switches the viewport
            // to tweaking character sizes instead of painting.
            lToolButtons.Add(new Button(screen, "", manager.Content.Load<Texture2D>("Sprites/Menu/Icons/FontCharacterSizeIcon"), Anchor.Center, Common.FontCharacters, PaintableTextureViewport.PaintableTexturePaintTool.None));
            PaintToolButtonSet = new RadioButtonSet(screen, lToolButtons, true);
            PaintToolButtonSet.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
            PaintToolButtonSet.ClickHandler = (_set, _iSelectedButtonIndex) =>
            {
                // Each button's Tag holds its paint tool. PaintTool and FontTool are set together
                // so that only one of the two modes is active.
                var tool = (PaintableTextureViewport.PaintableTexturePaintTool)PaintToolButtonSet.Buttons[_iSelectedButtonIndex].Tag;
                mTextureViewport.PaintTool = tool;
                mTextureViewport.FontTool = tool == PaintableTextureViewport.PaintableTexturePaintTool.None
                    ? FontTextureViewport.FontTextureTool.TweakCharacterSize : FontTextureViewport.FontTextureTool.None;
            };
            toolPanel.AddChild(PaintToolButtonSet);

            BoxGroup colorBoxGroup = new BoxGroup(screen, Orientation.Horizontal, 0);
            colorBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
            toolPanel.AddChild(colorBoxGroup);
            PaintColorButton = new Button(screen, "", manager.Content.Load<Texture2D>("Sprites/Menu/Icons/PaintColorIcon"), Anchor.Center, Common.SelectAColor);
            PaintColorButton.ClickHandler = _button =>
            {
                manager.ColorSelectPopup.Color = mTextureViewport.PaintColor;
                manager.ColorSelectPopup.Open(PaintColorButton.LayoutRect.X, PaintColorButton.LayoutRect.Y, _color =>
                {
                    // Picking a color also switches to the pen and selects button 0, so the pen
                    // must stay first in lToolButtons.
                    mTextureViewport.PaintTool = PaintableTextureViewport.PaintableTexturePaintTool.Pen;
                    mTextureViewport.FontTool = FontTextureViewport.FontTextureTool.None;
                    PaintToolButtonSet.SelectedButtonIndex = 0;
                    mTextureViewport.PaintColor = _color;
                    PaintColorButton.IconColor = _color;
                });
            };
            colorBoxGroup.AddChild(PaintColorButton);
            // The brush size ranges from 1 to MaxBrushSize and is narrowed to a byte when applied.
            PaintBrushSizeSlider = new Slider(screen, 1, PaintableTextureViewport.MaxBrushSize, 1, 1);
            PaintBrushSizeSlider.ChangeHandler = () => { mTextureViewport.PaintBrushSize = (byte)PaintBrushSizeSlider.Value; };
            colorBoxGroup.AddChild(PaintBrushSizeSlider, true);

            // Texture size
            BoxGroup textureSizeBoxGroup = new BoxGroup(screen, Orientation.Horizontal, 0);
            textureSizeBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 80, 0, 40);
            toolPanel.AddChild(textureSizeBoxGroup);
            textureSizeBoxGroup.AddChild(new Label(screen, Common.TextureSize, Anchor.Center));
            maTextureSizeDropDownBoxes = new DropDownBox[2];
            for (int i = 0; i < 2; i++)
            {
                var lSizeItems = new List<DropDownItem>();
                // Produces nine items, 16, 32 … 2048, each tagged with its size as a ushort.
                // OnChangeTextureSize and UpdateSizeFields unbox that tag as ushort.
                for (int iSize = 16; iSize <= 2048; iSize *= 2)
                {
                    lSizeItems.Add(new DropDownItem(screen, iSize.ToString(), (ushort)iSize));
                }
                maTextureSizeDropDownBoxes[i] = new DropDownBox(screen, lSizeItems, 0);
                maTextureSizeDropDownBoxes[i].ChangeHandler = OnChangeTextureSize;
                textureSizeBoxGroup.AddChild(maTextureSizeDropDownBoxes[i], true);
            }

            // Base character cell size
            BoxGroup cellSizeBoxGroup = new BoxGroup(screen, Orientation.Horizontal, 0);
            cellSizeBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 120, 0, 40);
            toolPanel.AddChild(cellSizeBoxGroup);
            cellSizeBoxGroup.AddChild(new Label(screen, Common.CharacterCellSize, Anchor.Center));
            maBaseCharacterSizeEditBoxes = new EditBox[2];
            for (int i = 0; i < 2; i++)
            {
                maBaseCharacterSizeEditBoxes[i] = new EditBox(screen, "", EditBox.IntegerValidator);
                maBaseCharacterSizeEditBoxes[i].FocusHandler = EditBox.SelectAll;
                // Both Enter (validate) and losing focus (blur) submit the cell size.
                maBaseCharacterSizeEditBoxes[i].ValidateHandler = maBaseCharacterSizeEditBoxes[i].BlurHandler = OnChangeBaseCharacterSize;
                cellSizeBoxGroup.AddChild(maBaseCharacterSizeEditBoxes[i], true);
            }

            // Texture view, revisions and chat
            Splitter contentSplitter = new Splitter(screen, Direction.Up, false);
            splitter.SecondPane = contentSplitter;
            splitter.SecondPaneMinSize = 300;
            Group mediaAreaGroup = new Group(screen);
            contentSplitter.FirstPane = mediaAreaGroup;
            contentSplitter.FirstPaneMinSize = 200;

            BoxGroup revisionBoxGroup = new BoxGroup(screen, Orientation.Horizontal, 0);
            revisionBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 30);
            mediaAreaGroup.AddChild(revisionBoxGroup);
            revisionBoxGroup.AddChild(mAssetRevisionDropDownBox, true);
            revisionBoxGroup.AddChild(mSaveOrRestoreRevisionButton);

            mViewPanel = new Panel(screen, manager.ViewPanelTex, screen.Style.PanelCornerSize);
            mViewPanel.Padding = new Box(6);
            mViewPanel.AnchoredRect = AnchoredRect.CreateFull(0, 30, 0, 0);
            mediaAreaGroup.AddChild(mViewPanel);
            mTextureViewport = new FontTextureViewport(this);
            mViewPanel.AddChild(mTextureViewport);

            contentSplitter.SecondPane = mChatRoom;
            mChatRoom.ToggleChat(true);
            mChatRoom.AppendToChat(Common.PaintControls, screen.Style.DefaultTextColor * 0.5f);

            Subscribe();
        }

        private void OnChangeTextureSize(DropDownBox _dropDownBox)
        {
            // Sends a request only when the selected size differs from the current texture, so a
            // selection equal to the current size sends nothing. The local texture is resized only
            // once the server's SetAssetSurfaceSize message arrives.
            if (!CanEditAsset) return;

            ushort uiWidth = (ushort)maTextureSizeDropDownBoxes[0].SelectedItem.Tag;
            ushort uiHeight = (ushort)maTextureSizeDropDownBoxes[1].SelectedItem.Tag;
            if (uiWidth != Texture.Width || uiHeight != Texture.Height)
            {
                ProjectPane.Client.SetTextureSize(Font.Id, uiWidth, uiHeight);
            }
        }

        private void OnChangeBaseCharacterSize(EditBox _editBox)
        {
            // The selection is cleared before the edit check, so leaving the field always drops
            // the selection.
            _editBox.ClearSelection();
            if (!CanEditAsset) return;

            ushort uiWidth, uiHeight;
            // Both texts must parse as ushort (0–65535), both values must be nonzero, and at least
            // one must differ from the font. For example, "16" and "0" sends nothing, and so does
            // non-numeric text.
            if (ushort.TryParse(maBaseCharacterSizeEditBoxes[0].Text, out uiWidth) && ushort.TryParse(maBaseCharacterSizeEditBoxes[1].Text, out uiHeight)
                && uiWidth > 0 && uiHeight > 0 && (uiWidth != Font.BaseCharacterWidth || uiHeight != Font.BaseCharacterHeight))
            {
                ProjectPane.Client.SetFontBaseCharacterSize(Font.Id, uiWidth, uiHeight);
            }
        }

        /// <summary>
        /// Selects the drop-down items matching the texture's width and height; a size outside
        /// 16–2048 powers of two leaves that box's selection unchanged. It needs Font and Texture
        /// to be non-null.
        /// </summary>
        private void UpdateSizeFields()
        {
            for (int i = 0; i < 2; i++)
            {
                int iSize = i == 0 ? Texture.Width : Texture.Height;
                int iIndex = maTextureSizeDropDownBoxes[i].Items.FindIndex(x => (ushort)x.Tag == iSize);
                if (iIndex != -1) maTextureSizeDropDownBoxes[i].SelectedItemIndex = iIndex;
            }
            maBaseCharacterSizeEditBoxes[0].Text = Font.BaseCharacterWidth.ToString();
            maBaseCharacterSizeEditBoxes[1].Text = Font.BaseCharacterHeight.ToString();
        }

        public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
        {
            // Messages are handled here only when muiRevisionId equals 65535 and a font is loaded;
            // otherwise everything goes to the base class.
            if (muiRevisionId != 65535 || Font == null)
            {
                base.ApplyAssetMessage(_msgType, _msg);
                return;
            }

            switch (_msgType)
            {
                case ServerMessageType.SetAssetSurfaceSize:
                    {
                        ushort uiWidth = _msg.ReadUInt16();
                        ushort uiHeight = _msg.ReadUInt16();
                        // The font's stored texture is resized first, then a matching GPU texture
                        // is rebuilt.
                        Font.Texture.SetSize(uiWidth, uiHeight);

                        Texture2D newTexture = new Texture2D(ProjectPane.Manager.Game.GraphicsDevice, uiWidth, uiHeight);
                        newTexture.SetData(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(Color.White, uiWidth * uiHeight))); // added area is white, like the stored texture
                        // The kept region is the overlap of the old and new sizes. Going from
                        // 256×128 to 128×256 keeps the top-left 128×128, and the rest stays white.
                        Rectangle keptRect = new Rectangle(0, 0, Math.Min(uiWidth, Texture.Width), Math.Min(uiHeight, Texture.Height));
                        Color[] aKeptPixels = new Color[keptRect.Width * keptRect.Height];
                        Texture.GetData(0, keptRect, aKeptPixels, 0, aKeptPixels.Length);
                        newTexture.SetData(0, keptRect, aKeptPixels, 0, aKeptPixels.Length);
                        // The old texture is disposed only after its pixels have been copied out.
                        Texture.Dispose();
                        Texture = newTexture;
                        mTextureViewport.ReplaceTexture(Texture);
                        UpdateSizeFields();
                    }
                    break;
                case ServerMessageType.SetTexelRect:
                    {
                        // Read as x, y, width, height, followed by a 32-bit ARGB color.
                        Rectangle rect = new Rectangle(_msg.ReadUInt16(), _msg.ReadUInt16(), _msg.ReadUInt16(), _msg.ReadUInt16());
                        var texelColor = System.Drawing.Color.FromArgb(_msg.ReadInt32());
                        // A rectangle reaching past the texture is dropped entirely, with neither
                        // the font data nor the viewport changed.
                        if (rect.Right > Texture.Width || rect.Bottom > Texture.Height) break;

                        for (int y = rect.Top; y < rect.Bottom; y++)
                        {
                            for (int x = rect.Left; x < rect.Right; x++)
                            {
                                Font.Texture.SetPixel((ushort)x, (ushort)y, texelColor);
                            }
                        }
                        // Converts the System.Drawing color to an XNA Color channel by channel.
                        mTextureViewport.SetPixelRect(rect, new Color(texelColor.R, texelColor.G, texelColor.B, texelColor.A));
                    }
                    break;
                case ServerMessageType.SetTexelDataRect:
                    {
                        ushort uiX = _msg.ReadUInt16();
                        ushort uiY = _msg.ReadUInt16();
                        // The PNG bytes are length-prefixed with a UInt32.
                        byte[] aPngData = _msg.ReadBytes((int)_msg.ReadUInt32());
                        Font.Texture.SetRect(uiX, uiY, aPngData);

                        using (MemoryStream stream = new MemoryStream(aPngData))
                        using (Texture2D texelTexture = Texture2D.FromStream(ProjectPane.Manager.Game.GraphicsDevice, stream))
                        {
                            Rectangle rect = new Rectangle(uiX, uiY, texelTexture.Width, texelTexture.Height);
                            // Clips to the texture. A 64×64 image placed at x=240 on a 256-wide
                            // texture gives width 16. An origin outside the texture gives a size
                            // of zero or less, and the viewport update is skipped.
                            rect.Width = Math.Min(rect.Width, Texture.Width - uiX);
                            rect.Height = Math.Min(rect.Height, Texture.Height - uiY);
                            if (rect.Width <= 0 || rect.Height <= 0) break;
                            Color[] aColors = new Color[rect.Width * rect.Height];
                            // Takes the top-left part of the decoded image that matches the
                            // clipped size.
                            texelTexture.GetData(0, new Rectangle(0, 0, rect.Width, rect.Height), aColors, 0, aColors.Length);
                            mTextureViewport.SetPixelDataRect(rect, aColors, true);
                        }
                    }
                    break;
                case ServerMessageType.SetFontBaseCharacterSize:
                    Font.BaseCharacterWidth = _msg.ReadUInt16();
                    Font.BaseCharacterHeight = _msg.ReadUInt16();
                    // Setup runs again because the viewport's character grid depends on the base
                    // cell size.
                    mTextureViewport.Setup(Font, Texture);
                    UpdateSizeFields();
                    break;
                case ServerMessageType.SetFontCharacterOffset:
                    {
                        uint uiCharacterIndex = _msg.ReadUInt32();
                        bool bStartOffset = _msg.ReadByte() != 0;
                        ushort uiOffset = _msg.ReadUInt16();
                        // An unknown character index yields null, and the message is ignored.
                        CraftStudioCommon.ProjectData.Font.CharacterInfo characterInfo = Font.GetCharacterInfoAtIndex(uiCharacterIndex);
                        if (characterInfo == null) break;
                        if (bStartOffset)
                        {
                            characterInfo.StartOffset = uiOffset;
                        }
                        else
                        {
                            characterInfo.EndOffset = uiOffset;
                        }
                    }
                    break;
                default:
                    base.ApplyAssetMessage(_msgType, _msg);
                    break;
            }
        }

        public override void OnAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
        {
            // Clearing first nulls Font and Texture and shows the spinning wheel. The new Texture
            // is then decoded from the font's raw texture bytes.
            ClearAssetData();

            Font = (CraftStudioCommon.ProjectData.Font)Asset.Deserialize(_uiAssetId, _data, true);
            using (MemoryStream stream = new MemoryStream(Font.Texture.RawData))
            {
                Texture = Texture2D.FromStream(ProjectPane.Manager.Game.GraphicsDevice, stream);
            }
            mTextureViewport.Setup(Font, Texture);
            UpdateSizeFields();
            HideSpinningWheel();

            // The base handler runs last, after Font and Texture are in place.
            base.OnAssetDataReceived(_uiAssetId, _uiRevisionId, _data, _uiTicketId);
        }

        protected override void ClearAssetData()
        {
            Font = null;
            Texture = null;
            mTextureViewport.Setup(null, null);
            ShowSpinningWheel();
        }

        protected override void ShowSpinningWheel()
        {
            // Checking Parent stops the wheel from being added twice; Reset restarts it each time
            // it is shown.
            if (mSpinningWheel.Parent == null)
            {
                mSpinningWheel.Reset();
                mViewPanel.AddChild(mSpinningWheel);
            }
        }

        protected override void HideSpinningWheel()
        {
            if (mSpinningWheel.Parent != null)
            {
                mViewPanel.RemoveChild(mSpinningWheel);
            }
        }
    }
}
