/*
 * Shows a model's texture in a paintable viewport, draws the model tab's UV layout over it, and
 * sends each paint stroke to the project client under the model's id. Setup has to run before any
 * painting, because OnPaint and OnPaintData read the model it stores. The On…Changed overrides
 * copy the viewport's current tool, brush size and color back into the model tab's controls, so
 * those controls always show the viewport's values.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.UI;
using CraftStudio.Project;
using CraftStudioCommon.ProjectData;

namespace CraftStudio.Project.Model
{
    internal class ModelTextureViewport : PaintableTextureViewport
    {
        private ModelTab mModelTab;
        private CraftStudioCommon.ProjectData.Model mModel;

        public ModelTextureViewport(ModelTab _modelTab) : base(_modelTab.ProjectPane.Screen, _modelTab.ProjectPane.Manager)
        {
           mModelTab = _modelTab;
        }

        public void Setup(CraftStudioCommon.ProjectData.Model _model, Texture2D _texture)
        {
            mModel = _model;
            ReplaceTexture(_texture);
        }

        /// <summary>
        /// Nothing is drawn until a texture is set. Within one sprite batch the order is texture,
        /// then UV layout, then brush overlay, so the overlay stays on top.
        /// </summary>
        public override void Draw()
        {
            if (mTexture == null)
                return;
            BeginDraw();
            SetupViewport();
            mManager.Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointWrap, null, null);
            DrawTexture();
            // The UV layout gets the same position and lerped scale as the texture, so its lines
            // fall on the matching texels.
            mModelTab.DrawUVLayout(mvTexturePosition, mfLerpScale);
            DrawBrushOverlay();
            mManager.Game.SpriteBatch.End();
            EndDraw();
        }

        protected override bool CanPaint()
        {
            return mModelTab.CanEditAsset;
        }

        protected override void OnPaintToolChanged()
        {
            // Each button's Tag holds a paint tool. The button whose tag equals the current tool
            // becomes selected; if none matches, the selection is left unchanged.
            Button newActiveButton = mModelTab.PaintToolButtonSet.Buttons.FirstOrDefault(x => (PaintableTextureViewport.PaintableTexturePaintTool)x.Tag == PaintTool);
            if (newActiveButton != null)
                mModelTab.PaintToolButtonSet.SelectedButtonIndex = mModelTab.PaintToolButtonSet.Buttons.IndexOf(newActiveButton);
        }

        protected override void OnPaintBrushSizeChanged()
        {
            // The slider takes an int, so any fractional part of the brush size is dropped.
            mModelTab.PaintBrushSizeSlider.Value = (int)PaintBrushSize;
        }

        protected override void OnPaintColorChanged()
        {
            mModelTab.PaintColorButton.IconColor = PaintColor;
        }

        protected override void OnPaint(Rectangle _targetRect, Color _color)
        {
            mModelTab.ProjectPane.Client.SetTexelRect(mModel.Id, _targetRect, _color);
        }

        protected override void OnPaintData(Rectangle _targetRect, byte[] _pngData)
        {
            // Only the target's top-left corner is sent, narrowed to UInt16; the rectangle's width
            // and height are not passed along with the PNG data.
            mModelTab.ProjectPane.Client.SetTexelDataRect(mModel.Id, (UInt16)_targetRect.X, (UInt16)_targetRect.Y, _pngData);
        }
    }
}
