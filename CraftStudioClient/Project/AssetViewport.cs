/*
 * Widget that draws a Renderer through a controllable camera and passes mouse events to that
 * camera. Each Update handles camera input only while focused on an active screen, then updates
 * camera and renderer, then calls the optional UpdateHandler, so a handler sees this frame's
 * state. Draw fits the camera viewport to the widget's layout rectangle before rendering between
 * BeginDraw and EndDraw.
 */
using System;
using Microsoft.Xna.Framework;

using CraftStudio.Render;
using CraftStudio.Render.Camera;

namespace CraftStudio.Project
{
    class AssetViewport : NuclearWinter.UI.CustomViewport
    {
        public BaseControllableCamera Camera;

        protected Renderer mRenderer;

        public Action<float> UpdateHandler;
        
        public AssetViewport(NuclearWinter.UI.Screen _screen, Renderer _renderer, BaseControllableCamera _camera)
            :base(_screen)
        {
            mRenderer = _renderer;
            Camera = _camera;
        }
        
        /// <summary>
        /// Centers a tooltip-framed label at the top of the current graphics viewport: with a
        /// 1280-wide viewport and 200-wide text, the box starts at 640 - 100 - 20 = 520 and is 240
        /// wide, and the text sits at x 540, 10 pixels below the box top.
        /// </summary>
        public void DrawClickToFocus()
        {
            var viewport = Screen.Game.GraphicsDevice.Viewport;
            var screenSize = new Vector2(viewport.Width, Screen.Game.GraphicsDevice.Viewport.Height);
            var textSize = Screen.Style.LargeFont.MeasureString(i18n.Common.ClickToFocus);
            int paddingX = 20;
            int paddingY = 10;
            int top = 10;
            Screen.Game.SpriteBatch.Begin();
            Screen.DrawBox(Screen.Style.TooltipFrame, new Rectangle((int)(screenSize.X / 2 - textSize.X / 2 - paddingX), top, (int)textSize.X + paddingX*2, (int)textSize.Y + paddingY*2), Screen.Style.TooltipCornerSize, Color.White);
            Screen.Game.SpriteBatch.DrawString(Screen.Style.LargeFont, i18n.Common.ClickToFocus, new Vector2((int)(screenSize.X / 2 - textSize.X / 2), top + paddingY), Color.White);
            Screen.Game.SpriteBatch.End();
        }
        
        #region Handlers

        public override void OnMouseEnter(Point _hitPoint)
        {
            return;
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            //Assum the mouse is over this Widget
            if (Camera != null)
                Camera.OnMouseMove();
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            return;
        }
        
        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        { 
            // Clicking gives focus, which Update needs before it passes input to the camera;
            // returning true reports the click as handled.
            Screen.Focus(this);

            if (Camera != null)
                Camera.OnMouseDown(_iButton);

            return true;
        }

        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if (Camera != null)
                Camera.OnMouseUp(_iButton);
        }

        protected override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            if (Camera != null)
                Camera.OnMouseWheel(_iDelta);
        }

        #endregion

        public override void Update(float _fElapsedTime)
        {
            if (HasFocus && Screen.IsActive)
            {
                Camera.HandleInput();
            }
            Camera.Update(_fElapsedTime);
            mRenderer.Update(_fElapsedTime);

            if (UpdateHandler != null)
                UpdateHandler(_fElapsedTime);
        }
        
        public override void Draw()
        {
            if (Camera != null)
            {
                // Set on every draw so the camera follows layout changes of the widget.
                Camera.Viewport = new Microsoft.Xna.Framework.Graphics.Viewport(LayoutRect);

                BeginDraw();

                mRenderer.Draw();

                Camera.DrawHighlight();

                EndDraw();
            }
        }

    }
}
