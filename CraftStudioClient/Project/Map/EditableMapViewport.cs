/*
 * Turns mouse, keyboard and per-frame input in a map tab's 3D view into block edits, box
 * selections and camera movement. Mouse moves rebuild a screen ray and call UpdateMouseTarget,
 * which writes the highlighted and target block positions into the tab's map renderer. PutBlock,
 * ClearBlock and PickBlock then read those positions, and placing and clearing go through the
 * project client rather than editing the map object. A small action state, set on mouse down and
 * cleared on primary mouse up, makes a drag keep placing blocks or stretch a selection, and mutes
 * key handling meanwhile. Update drives the camera and tells the tab when the camera enters a
 * different streaming chunk.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using NuclearWinter.Input;
using NuclearWinter.UI;
using CraftStudio.Render.Camera;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.Project;

namespace CraftStudio.Project.Map
{
    class EditableMapViewport : AssetViewport
    {
        MapTab mMapTab;
        Ray mLastScreenRay;
        /// <summary>
        /// Current drag action: set in OnMouseDown, cleared in OnMouseUp by the primary button;
        /// while not None, OnMouseMove repeats it whenever the target block changes and OnKeyPress
        /// ignores keys.
        /// </summary>
        EditableMapAction mAction = EditableMapAction.None;
        /// <summary>
        /// When set, this wins over the camera-derived orientation that BlockPlacingOrientation
        /// would return.
        /// </summary>
        public BlockOrientation? ForcedBlockPlacingOrientation;
        public BlockOrientation BlockPlacingOrientation
        {
            get
            {
                // Adds a quarter turn and subtracts an eighth so each of the four 90-degree
                // sectors is centred on a facing direction; WrapAngle brings the result into -π to
                // π.
                float fOrientationAngle = MathHelper.WrapAngle(MathHelper.PiOver2 + ((FirstPersonCamera)mMapTab.Camera).AngleY - MathHelper.PiOver4);
                // Moves negative angles into 0 to 2π so the division below yields sectors 0 to 3;
                // e.g. -π/4 becomes 7π/4, and 7π/4 / (π/2) = 3.5 floors to 3.
                if (fOrientationAngle < 0)
                {
                    fOrientationAngle += MathHelper.TwoPi;
                }
                // Example: AngleY 0 gives π/2 - π/4 = π/4, and π/4 / (π/2) = 0.5 floors to sector
                // 0; the sector number is cast directly to BlockOrientation.
                return ForcedBlockPlacingOrientation ?? (BlockOrientation)(byte)Math.Floor(fOrientationAngle / MathHelper.PiOver2);
            }
        }

        public EditableMapViewport(Screen _screen, MapTab _mapTab) : base(_screen, _mapTab.Renderer, _mapTab.Camera)
        {
            mMapTab = _mapTab;
        }

        private enum EditableMapAction
        {
            None,
            PlaceBlocks,
            DragSelection
        }

        /// <summary>
        /// Retargets only while focused and with the mouse not captured; otherwise the highlight is
        /// hidden.
        /// </summary>
        public override void OnMouseMove(Point _hitPoint)
        {
            // Returns before the base call, so with no map or tile set the base handler never sees
            // the move.
            if (mMapTab.Map == null || mMapTab.ActiveTileSet == null)
            {
                return;
            }
            if (HasFocus && !mRenderer.Game.InputMgr.IsMouseCaptured)
            {
                mLastScreenRay = mMapTab.Camera.ComputeScreenRay(_hitPoint);
                // Snapshot of the highlighted block before retargeting, so a drag acts once per
                // new block rather than once per mouse event.
                var blockPosition = mMapTab.MapRenderer.HighlightedBlockPosition;
                UpdateMouseTarget();

                if (blockPosition != mMapTab.MapRenderer.HighlightedBlockPosition)
                {
                    // Target position has changed
                    switch (mAction)
                    {
                        case EditableMapAction.PlaceBlocks:
                            // Dragging with the pen places a block at every new target cell.
                            PutBlock();
                            break;

                        case EditableMapAction.DragSelection:
                            mMapTab.MapRenderer.SelectionEndPosition = mMapTab.MapRenderer.HighlightedBlockPosition;
                            break;
                    }
                }
            }
            else
            {
                mMapTab.MapRenderer.HasHighlightedCube = false;
            }
            base.OnMouseMove(_hitPoint);
        }

        /// <summary>
        /// The null check lets this run while the tab has no map renderer.
        /// </summary>
        public override void OnMouseOut(Point _hitPoint)
        {
            if (mMapTab.MapRenderer != null)
            {
                mMapTab.MapRenderer.HasHighlightedCube = false;
            }
        }

        protected override void OnBlur()
        {
            if (mMapTab.MapRenderer != null)
            {
                mMapTab.MapRenderer.HasHighlightedCube = false;
            }
        }

        /// <summary>
        /// Recomputes, from mLastScreenRay, the highlighted block, which picking and clearing use,
        /// and the target block, which placing uses; callers must refresh the ray first.
        /// </summary>
        public void UpdateMouseTarget()
        {
            // Cleared first so the early return below leaves nothing highlighted.
            if (mMapTab.MapRenderer != null)
            {
                mMapTab.MapRenderer.HasHighlightedCube = false;
            }
            if (mMapTab.Map == null || mMapTab.ActiveTileSet == null)
            {
                return;
            }
            // Hit range in blocks; converted below to world units by multiplying by tile size and
            // Block.VectorSize.
            const float fMaxDistanceFromCamera = 15f; // In blocks
            float fIntersectionDistance;
            Vector3 vIntersectionPoint;
            // Only the Block tool ray-casts against the chunks; for Select and Move the highlight
            // stays false here, so the fallback below always runs.
            switch (mMapTab.ActiveMappingTool)
            {
                case MapTab.MappingTool.Block:
                    mMapTab.MapRenderer.HasHighlightedCube = mMapTab.MapRenderer.RayIntersects(mLastScreenRay, mMapTab.Map.Chunks, out mMapTab.MapRenderer.HighlightedBlockPosition, out mMapTab.MapRenderer.TargetBlockPosition, out fIntersectionDistance, out vIntersectionPoint);
                    if (mMapTab.MapRenderer.HasHighlightedCube)
                    {
                        // Hits farther than the range are dropped and fall through to the
                        // fallback.
                        mMapTab.MapRenderer.HasHighlightedCube = fIntersectionDistance <= fMaxDistanceFromCamera * mMapTab.MapRenderer.TileSet.TileSize * Block.VectorSize;
                    }
                    break;
            }
            if (!mMapTab.MapRenderer.HasHighlightedCube)
            {
                // Fallback point: the ray origin converted to block units, plus 15 blocks along
                // the ray direction, plus half a chunk; e.g. origin at world zero looking along +X
                // gives (15,0,0) plus half of ChunkSizeVector.
                Vector3 vFarPoint = ((mLastScreenRay.Position / (float)mMapTab.ActiveTileSet.TileSize) / Block.VectorSize) + (mLastScreenRay.Direction * fMaxDistanceFromCamera) + (MapChunk.ChunkSizeVector * 0.5f);
                mMapTab.MapRenderer.HasHighlightedCube = true;
                // Rounds each axis half away from zero (2.5 to 3, -2.5 to -3) and uses the cell as
                // both target and highlight, so a cell is always marked even in empty space.
                mMapTab.MapRenderer.TargetBlockPosition = new IntVector3((int)Math.Round(vFarPoint.X, MidpointRounding.AwayFromZero), (int)Math.Round(vFarPoint.Y, MidpointRounding.AwayFromZero), (int)Math.Round(vFarPoint.Z, MidpointRounding.AwayFromZero));
                mMapTab.MapRenderer.HighlightedBlockPosition = mMapTab.MapRenderer.TargetBlockPosition;
            }
            // Keeps a selection drag following the cursor when the target moves because the camera
            // moved rather than the mouse.
            switch (mAction)
            {
                case EditableMapAction.DragSelection:
                    mMapTab.MapRenderer.SelectionEndPosition = mMapTab.MapRenderer.HighlightedBlockPosition;
                    break;
            }
        }

        /// <summary>
        /// Picks a block from ActiveMap and sets it as ActiveBlockType
        /// </summary>
        private void PickBlock()
        {
            if (mMapTab.CanEditAsset && mMapTab.MapRenderer.HasHighlightedCube)
            {
                byte iBlockIndex = mMapTab.Map.GetBlockIDAt(mMapTab.MapRenderer.HighlightedBlockPosition);
                // 255 is the ID ClearBlock writes, so picking such a cell leaves the active block
                // type unchanged.
                if (iBlockIndex != 255)
                {
                    mMapTab.ActiveBlockTypeIndex = iBlockIndex;
                }
            }
        }

        /// <summary>
        /// Replaces a block in ActiveMap with ActiveBlockType
        /// </summary>
        private void PutBlock()
        {
            if (mMapTab.CanEditAsset && mMapTab.MapRenderer.HasHighlightedCube)
            {
                // Sends a one-block cuboid (start equals end) at the target cell through the
                // project client, oriented by the camera unless ForcedBlockPlacingOrientation is
                // set.
                mMapTab.ProjectPane.Client.SetMapBlockCuboidAt(mMapTab.Map.Id, mMapTab.MapRenderer.TargetBlockPosition, mMapTab.MapRenderer.TargetBlockPosition, mMapTab.ActiveBlockTypeIndex, BlockPlacingOrientation);
            }
        }

        private void ClearBlock()
        {
            if (mMapTab.CanEditAsset && mMapTab.MapRenderer.HasHighlightedCube)
            {
                // Clears the highlighted cell itself, not the target cell, by writing ID 255 with
                // a fixed orientation.
                mMapTab.ProjectPane.Client.SetMapBlockCuboidAt(mMapTab.Map.Id, mMapTab.MapRenderer.HighlightedBlockPosition, mMapTab.MapRenderer.HighlightedBlockPosition, 255, BlockOrientation.PositiveX);
            }
        }

        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            // Focus is read before focusing, so a first click only focuses and refreshes the
            // target; placing, clearing and starting a selection need prior focus, while
            // Ctrl-click picking does not.
            bool bHadFocus = HasFocus;
            if (!bHadFocus)
            {
                Screen.Focus(this);
                mLastScreenRay = mMapTab.Camera.ComputeScreenRay(_hitPoint);
                UpdateMouseTarget();
            }
            // Alt marks camera clicks, which fall through to the base handler; Ctrl makes the
            // primary button pick in the Block tool and keeps it from starting a selection in the
            // Select tool.
            bool bIsZoomKeyDown = mMapTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftAlt) || mMapTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightAlt);
            bool bSelectMode = mMapTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.LeftControl) || mMapTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Keys.RightControl);

            switch (mMapTab.ActiveMappingTool)
            {
                case MapTab.MappingTool.Block:
                    if (_iButton == mMapTab.ProjectPane.Manager.Game.InputMgr.PrimaryMouseButton && bSelectMode)
                    {
                        PickBlock();
                    }
                    else if (bHadFocus && _iButton == mMapTab.ProjectPane.Manager.Game.InputMgr.PrimaryMouseButton && !bIsZoomKeyDown)
                    {
                        mAction = EditableMapAction.PlaceBlocks;
                        PutBlock();
                    }
                    else if (bHadFocus && _iButton == mMapTab.ProjectPane.Manager.Game.InputMgr.SecondaryMouseButton)
                    {
                        ClearBlock();
                    }
                    else
                    {
                        base.OnMouseDown(_hitPoint, _iButton);
                    }
                    break;

                case MapTab.MappingTool.Select:
                    if (bHadFocus && _iButton == mMapTab.ProjectPane.Manager.Game.InputMgr.PrimaryMouseButton && !bIsZoomKeyDown && !bSelectMode)
                    {
                        mAction = EditableMapAction.DragSelection;
                        mMapTab.MapRenderer.HasSelection = true;
                        // Start and end begin on the same block; OnMouseMove and UpdateMouseTarget
                        // then move only the end.
                        mMapTab.MapRenderer.SelectionStartPosition = mMapTab.MapRenderer.SelectionEndPosition = mMapTab.MapRenderer.HighlightedBlockPosition;
                    }
                    else
                    {
                        base.OnMouseDown(_hitPoint, _iButton);
                    }
                    break;

                case MapTab.MappingTool.Move:
                    base.OnMouseDown(_hitPoint, _iButton);
                    break;
            }
            // Reports the click as handled whichever branch ran.
            return true;
        }

        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            // A primary release that ends a drag is not passed on; every other release goes to the
            // base handler.
            if (_iButton == mMapTab.ProjectPane.Manager.Game.InputMgr.PrimaryMouseButton && mAction != EditableMapAction.None)
            {
                mAction = EditableMapAction.None;
            }
            else
            {
                base.OnMouseUp(_hitPoint, _iButton);
            }
        }

        protected override void OnKeyPress(Keys _key)
        {
            // Keys are ignored mid-drag, so tools cannot switch and fill or erase cannot run
            // during an action.
            if (mAction != EditableMapAction.None)
            {
                return;
            }
            bool bShortcutKeyPressed = Screen.Game.InputMgr.IsShortcutKeyDown();
            bool bShiftPressed = mMapTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.IsKeyDown(Keys.LeftShift, true) || mMapTab.ProjectPane.Manager.Game.InputMgr.KeyboardState.IsKeyDown(Keys.RightShift, true);

            // Shortcut or Shift combinations go to the base handler, so only bare keys switch
            // tools or fill and erase.
            if (bShortcutKeyPressed || bShiftPressed)
            {
                base.OnKeyPress(_key);
                return;
            }

            if (_key == mMapTab.ProjectPane.Manager.Game.Settings.Controls.PenKey)
            {
                mMapTab.ActiveMappingTool = MapTab.MappingTool.Block;
            }
            else if (_key == mMapTab.ProjectPane.Manager.Game.Settings.Controls.RectangleSelectionKey)
            {
                mMapTab.ActiveMappingTool = MapTab.MappingTool.Select;
            }
            else if (_key == mMapTab.ProjectPane.Manager.Game.Settings.Controls.MoveLayerKey)
            {
                mMapTab.ActiveMappingTool = MapTab.MappingTool.Move;
            }
            else if (_key == mMapTab.ProjectPane.Manager.Game.Settings.Controls.FillKey)
            {
                mMapTab.FillSelection();
            }
            else if (_key == mMapTab.ProjectPane.Manager.Game.Settings.Controls.EraserKey)
            {
                mMapTab.EraseSelection();
            }
            else
            {
                base.OnKeyPress(_key);
            }
        }

        public override void Update(float _fElapsedTime)
        {
            if (mMapTab.Map == null || mMapTab.TileSetTexture == null)
            {
                return;
            }

            // Streaming chunk before the camera moves, compared with the one after to detect a
            // crossing.
            IntVector3 chunk = mMapTab.MapRenderer.GetProximityCubeCenterChunk(Camera.Position);

            // Input is read only while focused on an active screen, but the camera is updated
            // every frame.
            if (HasFocus && mMapTab.ProjectPane.Screen.IsActive)
            {
                Camera.HandleInput();
            }
            Camera.Update(_fElapsedTime);
            // A moving camera changes what lies under a still mouse, so the ray is rebuilt from
            // the current mouse position.
            if (Camera.IsMoving && HasFocus && !mRenderer.Game.InputMgr.IsMouseCaptured)
            {
                mLastScreenRay = mMapTab.Camera.ComputeScreenRay(new Point(mMapTab.ProjectPane.Manager.Game.InputMgr.MouseState.X, mMapTab.ProjectPane.Manager.Game.InputMgr.MouseState.Y));
                UpdateMouseTarget();
            }

            mRenderer.Update(_fElapsedTime);
            mMapTab.SendCameraUpdate(_fElapsedTime);

            var newChunk = mMapTab.MapRenderer.GetProximityCubeCenterChunk(Camera.Position);

            if (newChunk != chunk)
            {
                mMapTab.UpdateMapStreamingChannelLocation(newChunk);
            }
        }

        public override void Draw()
        {
            // Viewport follows this widget's layout rect each frame before drawing.
            Camera.Viewport = new Viewport(LayoutRect);
            BeginDraw();

            CraftStudioClient game = (CraftStudioClient)Screen.Game;
            game.SpriteBatch.Begin();
            // Fills the whole viewport with the background colour, which is also used as fog
            // colour so distant blocks fade into it.
            game.SpriteBatch.Draw(game.WhitePixelTex, new Rectangle(0, 0, game.GraphicsDevice.Viewport.Width, game.GraphicsDevice.Viewport.Height), game.Settings.MapBackgroundColor);
            game.SpriteBatch.End();

            {
                if (mMapTab.Map != null && mMapTab.TileSetTexture != null)
                {
                    mRenderer.FogColor = game.Settings.MapBackgroundColor;
                    mRenderer.Draw();

                    Camera.DrawHighlight();

                    // The click-to-focus prompt appears while hovered but unfocused, matching
                    // OnMouseDown, where that first click only focuses.
                    if (IsHovered && !HasFocus)
                    {
                        DrawClickToFocus();
                    }
                }
            }
            EndDraw();
        }
    }
}
