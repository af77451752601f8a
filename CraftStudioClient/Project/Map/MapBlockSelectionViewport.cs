/*
 * Shows the active tile set's block types as a scrollable grid of 3D previews. The primary button
 * picks the map tab's active block type, and dragging with button 1 spins the previews. The
 * constructor builds a renderer, an orthographic camera and a grid renderer for this viewport.
 * Each frame, Draw recomputes the grid layout and scroll range from the viewport size, and Update
 * eases the drawn scroll position toward the target that the mouse wheel sets. Clicks and the
 * tooltip are hit-tested against the eased position, so picks match what is on screen while the
 * scroll is animating. Picking, selection and the tooltip all use the index 255 to mean no block.
 */
namespace CraftStudio.Project.Map
{
    using System;
    using System.Linq;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    using NuclearWinter.UI;

    using CraftStudioRender = CraftStudio.Render;

    internal class MapBlockSelectionViewport : CustomViewport
    {
        public MapBlockSelectionViewport(NuclearWinter.UI.Screen _screen, MapTab _mapTab)
            : base(_screen)
        {
            this.mMapTab = _mapTab;

            // The viewport gets a renderer of its own, so the block palette shares no cameras or
            // renderables with other views.
            this.Renderer = new CraftStudioRender.Renderer(this.mMapTab.ProjectPane.Manager.Game, this.mMapTab.ProjectPane.Manager.Content);
            this.Renderer.AmbientColor = Color.White;
            this.Renderer.DiffuseColor = Color.White;

            this.Camera = new CraftStudioRender.Camera.Camera();
            // The camera sits ten units back along the view axis; Draw replaces its projection
            // with a custom orthographic one every frame.
            this.Camera.Position = Vector3.Backward * 10;
            this.Camera.ProjectionMode = CraftStudioRender.Camera.ProjectionMode.Orthographic;
            this.Renderer.Cameras.Add(this.Camera);

            // The grid renderer is the renderer's only renderable; Draw sets its BlocksPerRow and
            // ScrollOffset before each render.
            this.mBlockSelectionGridRenderer = new CraftStudioRender.BlockSelectionGridRenderer(this.Renderer, this.mMapTab);
            this.Renderer.Renderable = this.mBlockSelectionGridRenderer;

            this.mTooltip = new Tooltip(base.Screen, "");
        }

        #region Types and Delegates

        /// <summary>
        /// Tracks whether a button-1 drag is rotating the previews; it is None otherwise.
        /// </summary>
        private enum BlockSelectionAction
        {
            None, 
            Dragging
        }

        #endregion

        #region Public Properties

        public CraftStudioRender.Renderer Renderer { get; private set; }

        public CraftStudioRender.Camera.Camera Camera { get; private set; }
        #endregion

        #region Fields

        private MapTab mMapTab;
        private CraftStudioRender.BlockSelectionGridRenderer mBlockSelectionGridRenderer;

        private BlockSelectionAction mAction;

        /// <summary>
        /// These are in pixels and are recomputed in Draw: miScrollMax is how far the content
        /// extends below the viewport, and the other two size and place the scrollbar thumb.
        /// </summary>
        private int miScrollMax;
        private int miScrollbarHeight;
        private int miScrollbarOffset;

        /// <summary>
        /// mfLerpScrollOffset is the displayed scroll in pixels, eased toward ScrollOffset;
        /// mfBlockSize is one cell's width in pixels and is also the scroll distance of one wheel
        /// notch.
        /// </summary>
        private float mfLerpScrollOffset;
        private float mfBlockSize;

        private Tooltip mTooltip;
        private Vector2 mvPreviousMouse;

        /// <summary>
        /// 255 means no block, so hovering empty space first causes no tooltip change.
        /// </summary>
        private byte muiPreviouslyHoveredBlockType = 255;

        #endregion

        #region Public Properties

        /// <summary>
        /// Target scroll position in pixels; the wheel sets it and Draw clamps it when the content
        /// shrinks.
        /// </summary>
        public int ScrollOffset { get; private set; }

        #endregion

        #region Public Methods and Operators

        public void Setup(CraftStudioCommon.ProjectData.Map _map)
        {
        }

        public override void Update(float _fElapsedTime)
        {
            this.mTooltip.DoUpdate(_fElapsedTime);

            const float LerpFunctionSpeedFactor = 15.0f;  // Different values affect the smoothness of the scroll.
            // Sets the fraction of the remaining distance covered this frame: at 60 fps, 1/60 × 15
            // = 0.25, so the offset closes a quarter of the gap each frame. A long frame caps the
            // fraction at 1 and jumps straight to the target.
            float fLerpParam = Math.Min(1.0f, _fElapsedTime * LerpFunctionSpeedFactor);
            this.mfLerpScrollOffset = MathHelper.Lerp(this.mfLerpScrollOffset, this.ScrollOffset, fLerpParam);
            // Keeps the eased value in range when the content shrinks and miScrollMax drops below
            // it.
            this.mfLerpScrollOffset = Math.Min(this.mfLerpScrollOffset, this.miScrollMax);

            this.Renderer.Update(_fElapsedTime);
        }

        public override void Draw()
        {
            this.Camera.Viewport = new Viewport(base.LayoutRect);
            // Maps the widget's width to 0..1 and its height to 0..1/aspect with y growing
            // downward, so grid coordinates are measured in widths; a 300×150 widget spans 0..1 by
            // 0..0.5.
            this.Camera.CustomProjectionMatrix = Matrix.CreateOrthographicOffCenter(
                0, 1, 1f / this.Camera.Viewport.AspectRatio, 0, this.Camera.NearPlane, this.Camera.FarPlane);

            base.BeginDraw();

            // One column per whole 60 pixels: a 250-pixel-wide viewport gets 4 columns.
            this.mBlockSelectionGridRenderer.BlocksPerRow = (int)(this.Renderer.Game.GraphicsDevice.Viewport.Width / 60f);

            if (this.mMapTab.ActiveTileSet != null)
            {
                // Cells stretch to fill the width exactly: 250 / 4 = 62.5 pixels each.
                this.mfBlockSize = (float)this.Renderer.Game.GraphicsDevice.Viewport.Width / this.mBlockSelectionGridRenderer.BlocksPerRow;
                // Whole rows times cell size: 10 blocks in 4 columns make 3 rows, and 3 × 62.5 =
                // 187.5, which truncates to 187.
                int iTotalBlocksHeight = (int)(Math.Ceiling(
                    this.mMapTab.ActiveTileSet.BlockTypes.Length / (float)this.mBlockSelectionGridRenderer.BlocksPerRow) * this.mfBlockSize);
                // Zero when all blocks fit, which also hides the scrollbar below.
                this.miScrollMax = Math.Max(0, iTotalBlocksHeight - this.Renderer.Game.GraphicsDevice.Viewport.Height);
                this.ScrollOffset = Math.Min(this.ScrollOffset, this.miScrollMax);
                if (this.miScrollMax > 0)
                {
                    // The thumb height is the viewport height scaled by the visible fraction of
                    // the content, which is height²/total: 150 visible pixels of 300 give a
                    // 75-pixel thumb.
                    this.miScrollbarHeight = (int)(this.Renderer.Game.GraphicsDevice.Viewport.Height
                        / ((float)iTotalBlocksHeight / this.Renderer.Game.GraphicsDevice.Viewport.Height));
                    // Thumb travel follows the eased scroll, so the thumb moves smoothly with the
                    // grid.
                    this.miScrollbarOffset = (int)((float)this.mfLerpScrollOffset / this.miScrollMax
                        * (this.Renderer.Game.GraphicsDevice.Viewport.Height - this.miScrollbarHeight));
                }
                // Converts pixels to the projection's width units: 125 pixels of scroll in a
                // 250-pixel viewport is 0.5.
                this.mBlockSelectionGridRenderer.ScrollOffset = this.mfLerpScrollOffset / this.Renderer.Game.GraphicsDevice.Viewport.Width;

                this.Renderer.Game.SpriteBatch.Begin();
                // Faint backdrop: black at 10% opacity over the whole viewport.
                this.Renderer.Game.SpriteBatch.Draw(
                    this.Renderer.Game.WhitePixelTex,
                    new Rectangle(0, 0, this.Renderer.Game.GraphicsDevice.Viewport.Width, this.Renderer.Game.GraphicsDevice.Viewport.Height),
                    Color.Black * 0.10f);
                if (this.miScrollMax > 0)
                {
                    Screen screen = this.mMapTab.NotebookTab.Screen;
                    // The thumb is centred 2 pixels right of the viewport's right edge, so half of
                    // it lies outside the grid area.
                    screen.DrawBox(
                        screen.Style.VerticalScrollbar,
                        new Rectangle(
                            this.Renderer.Game.GraphicsDevice.Viewport.Width + 2 - screen.Style.VerticalScrollbar.Width / 2,
                            this.miScrollbarOffset,
                            screen.Style.VerticalScrollbar.Width,
                            this.miScrollbarHeight),
                            screen.Style.VerticalScrollbarCornerSize,
                            Color.White);
                }
                this.Renderer.Game.SpriteBatch.End();

                this.Renderer.Draw();
            }

            base.EndDraw();
        }

        protected override void DrawHovered()
        {
            this.mTooltip.DoDraw();
        }

        public override void OnMouseEnter(Point _hitPoint)
        {
            this.mTooltip.EnableDisplayTimer = true;
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            Vector2 vPointerDiff;

            // With mouse capture on, the previous InputMgr state gives the delta. Without capture,
            // the viewport keeps its own last position, which is updated on every move, whether or
            // not a drag is active.
            if (!((CraftStudioClient)this.Renderer.Game).Settings.Controls.DisableMouseCapture)
            {
                int iNewX = this.Renderer.Game.InputMgr.MouseState.X;
                vPointerDiff = new Vector2(iNewX - this.Renderer.Game.InputMgr.PreviousMouseState.X, this.Renderer.Game.InputMgr.MouseState.Y
                    - this.Renderer.Game.InputMgr.PreviousMouseState.Y);
            }
            else
            {
                var iX = this.Renderer.Game.InputMgr.MouseState.X;
                vPointerDiff = new Vector2(iX - this.mvPreviousMouse.X, this.Renderer.Game.InputMgr.MouseState.Y - this.mvPreviousMouse.Y);
                this.mvPreviousMouse = new Vector2(this.Renderer.Game.InputMgr.MouseState.X, this.Renderer.Game.InputMgr.MouseState.Y);
            }

            switch (this.mAction)
            {
                case BlockSelectionAction.Dragging:
                    // Moving the mouse up and down rotates the block along the X-axis.
                    this.mBlockSelectionGridRenderer.AngleX -= MathHelper.ToRadians(vPointerDiff.Y / 2);

                    // Moving the mouse left and right rotates the block along the Y-axis.
                    this.mBlockSelectionGridRenderer.AngleY += MathHelper.ToRadians(vPointerDiff.X / 2);
                    break;
            }

            // The hovered block is re-evaluated on every move; during a drag the tooltip timer is
            // off.
            this.UpdateBlockTooltip(this.TransformPointScreenToWidget(_hitPoint));
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            this.mTooltip.EnableDisplayTimer = false;
        }

        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            // Focus is taken before the tile-set check, so a click on an empty palette still
            // focuses it and is reported as handled.
            this.Screen.Focus(this);

            if (this.mMapTab.ActiveTileSet == null)
            {
                return true;
            }

            switch (this.mAction)
            {
                case BlockSelectionAction.None:
                    {
                        if (_iButton == this.Renderer.Game.InputMgr.PrimaryMouseButton)
                        {
                            // 255 means the click fell outside the grid, so the current selection
                            // is left unchanged.
                            byte ui = this.GetBlockTypeAt(this.TransformPointScreenToWidget(_hitPoint));
                            if (ui != 255)
                            {
                                this.mMapTab.ActiveBlockTypeIndex = ui;
                            }
                        }
                        else if (_iButton == 1)
                        {
                            this.mAction = BlockSelectionAction.Dragging;

                            // Without capture, seeding the previous position with the press point
                            // keeps movement made before the press out of the first drag delta.
                            if (!((CraftStudioClient)this.Renderer.Game).Settings.Controls.DisableMouseCapture)
                            {
                                this.Renderer.Game.InputMgr.CaptureMouse();
                            }
                            else
                            {
                                this.mvPreviousMouse = new Vector2(
                                    this.Renderer.Game.InputMgr.MouseState.X, this.Renderer.Game.InputMgr.MouseState.Y);
                            }

                            // The tooltip stays suppressed for the whole drag; OnMouseUp restores
                            // it.
                            this.mTooltip.EnableDisplayTimer = false;
                        }

                        break;
                    }

                default:
                    break;
            }

            return true;
        }

        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            switch (this.mAction)
            {
                case BlockSelectionAction.Dragging:
                    if (_iButton == 1)
                    {
                        this.mAction = BlockSelectionAction.None;
                        if (!((CraftStudioClient)this.Renderer.Game).Settings.Controls.DisableMouseCapture)
                        {
                            this.Renderer.Game.InputMgr.ReleaseMouse();
                        }
                        // Re-enables the tooltip only if the pointer is still over the viewport
                        // when the drag ends.
                        this.mTooltip.EnableDisplayTimer = this.IsHovered;
                    }

                    break;

                default:
                    break;
            }
        }

        protected override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            // A wheel delta of 120 scrolls one cell height, and positive deltas scroll up. With
            // 62.5-pixel cells and a range of 100, a delta of -240 from 0 gives 125, which is
            // clamped to 100. Only the target changes here; Update animates toward it.
            int iNewScrollOffset
                = (int)MathHelper.Clamp(this.ScrollOffset - _iDelta * this.mfBlockSize / 120.0f, 0, Math.Max(0, this.miScrollMax));
            this.ScrollOffset = iNewScrollOffset;

            // The grid moves under a still pointer, so the hovered block must be re-evaluated.
            this.UpdateBlockTooltip(this.TransformPointScreenToWidget(_hitPoint));
        }

        #endregion

        #region Methods

        private byte GetBlockTypeAt(Point _hitPoint)
        {
            // BlockSpacing is in the projection's width units, so multiplying it by the viewport
            // width gives the cell pitch in pixels.
            int iCurColumn = (int)(_hitPoint.X / (this.Camera.Viewport.Width * this.mBlockSelectionGridRenderer.BlockSpacing));
            // Uses the eased offset so the row matches what is drawn during an animated scroll.
            int iCurRow
                = (int)((_hitPoint.Y + this.mfLerpScrollOffset) / (this.Camera.Viewport.Width * this.mBlockSelectionGridRenderer.BlockSpacing));
            int iBlockIndex = iCurRow * this.mBlockSelectionGridRenderer.BlocksPerRow + iCurColumn;

            // Any index outside the block array becomes 255, the no-block value that callers
            // check.
            if (this.mMapTab.ActiveTileSet == null || iBlockIndex < 0 || iBlockIndex >= this.mMapTab.ActiveTileSet.BlockTypes.Length)
            {
                iBlockIndex = 255;
            }

            return (byte)iBlockIndex;
        }

        private void UpdateBlockTooltip(Point _hitPoint)
        {
            byte ui = this.GetBlockTypeAt(_hitPoint);

            // The timer and text change only when the hovered block changes, so moving within one
            // cell does not restart the tooltip delay.
            if (ui != this.muiPreviouslyHoveredBlockType)
            {
                this.muiPreviouslyHoveredBlockType = ui;
                this.mTooltip.ResetTimer();
                // Empty text for 255, so no block id is shown over empty space.
                this.mTooltip.Text = ui != 255 ? string.Format(i18n.Common.BlockID, ui) : "";
            }
        }

        #endregion
    }
}
