/*
 * Drives the asset preview panel's 3D view each frame. Update moves the camera, advances the
 * renderer, asks the panel to re-stream map data when the camera enters another chunk, and steps
 * animation playback. Draw clears to a background colour, then renders the scene and the camera
 * highlight.
 */
using CraftStudioCommon;
using CraftStudio.Project.Scene;
using CraftStudio.Render;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using CraftStudioCommon.Network;
using Microsoft.Xna.Framework.Graphics;
using CraftStudioCommon.Xna;
using CraftStudioRuntimeCommon;
using CraftStudio.Render.Map;
using CraftStudio.Project.Map;

namespace CraftStudio.Project
{
    class AssetPreviewViewport : AssetViewport
    {
        private AssetPreviewPanel mAssetPreviewPanel;
        private CraftStudioClient mGame;
        /// <summary>
        /// Tint used to fill the viewport before the scene is drawn. It starts from the user's
        /// default background setting and can be changed from outside.
        /// </summary>
        public Color BackgroundColor;

        public AssetPreviewViewport(Screen _screen, AssetPreviewPanel _assetPreviewPanel) : base(_screen, _assetPreviewPanel.Renderer, null)
        {
            mAssetPreviewPanel = _assetPreviewPanel;
            mGame = (CraftStudioClient)Screen.Game;
            BackgroundColor = mGame.Settings.DefaultBackgroundColor;
        }

        public override void Update(float _fElapsedTime)
        {
            // Captured before the camera moves so the chunk can be compared afterwards. Without a
            // map renderer the zero vector is used and the later comparison is skipped.
            var previousCenter = mAssetPreviewPanel.MapRenderer != null ? mAssetPreviewPanel.MapRenderer.GetProximityCubeCenterChunk(Camera.Position) : IntVector3.Zero;

            if (Camera != null)
            {
                // Keyboard and mouse only steer the camera when this viewport has focus and its
                // screen is active, but the camera still updates every frame.
                if (HasFocus && Screen.IsActive)
                {
                    Camera.HandleInput();
                }
                Camera.Update(_fElapsedTime);
            }
            mRenderer.Update(_fElapsedTime);

            if (mAssetPreviewPanel.MapRenderer != null)
            {
                var newCenter = mAssetPreviewPanel.MapRenderer.GetProximityCubeCenterChunk(Camera.Position);

                // Streaming is only re-centred when the camera crosses a chunk boundary, such as
                // moving from chunk (0,0,0) into (1,0,0). Movement inside one chunk sends nothing.
                if (newCenter != previousCenter)
                {
                    mAssetPreviewPanel.UpdateMapStreamingChannel(newCenter);
                }
            }

            if (mAssetPreviewPanel.IsAnimationPlaying)
            {
                mAssetPreviewPanel.AdvanceAnimationPlayback(_fElapsedTime);
            }
        }

        public override void Draw()
        {
            if (Camera != null)
            {
                // The camera's viewport follows this widget's current layout rectangle, so a
                // resized panel is picked up on the next draw.
                Camera.Viewport = new Viewport(LayoutRect);

                BeginDraw();

                mGame.SpriteBatch.Begin();
                // Fills the whole graphics device viewport with the white pixel texture tinted by
                // BackgroundColor, so the scene drawn next sits on a solid background.
                mGame.SpriteBatch.Draw(mGame.WhitePixelTex, new Rectangle(0,0,mGame.GraphicsDevice.Viewport.Width, mGame.GraphicsDevice.Viewport.Height), BackgroundColor);
                mGame.SpriteBatch.End();

                mRenderer.Draw();

                Camera.DrawHighlight();

                EndDraw();
            }
        }
    }
}
