/*
 * Shows the active block type's UV layout over the tileset texture, and lets the user pick a face
 * quad and drag its UV offset. Hover hit-testing maps each quad's transformed UV corners to screen
 * space and tests their bounding box. A primary press selects a quad and snapshots every offset.
 * Each move rewrites the active block type's offsets as snapshot plus total pointer delta, moving
 * only the selected quad when the unwrap mode is Individual and every quad otherwise. Release
 * sends the new offsets to the client when the tileset is editable. Base handlers run too, so
 * panning and zooming keep working.
 */
using System;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using CraftStudioCommon.ProjectData;
using CraftStudio.Render.Map.Blocks;

namespace CraftStudio.Project.Map
{
    class MapBlockUVLayoutViewport: TextureViewport
    {
        private enum BlockUVLayoutAction
        {
            None,
            Drag,
        } // BlockUVLayoutAction

        private MapTab mMapTab;
        /// <summary>
        /// Index of the quad under the pointer, or -1. It is refreshed only while no drag is
        /// running and on release.
        /// </summary>
        private int miHoveredQuad = -1;
        private int miSelectedQuad = -1;
        public int SelectedQuad
        {
            get { return miSelectedQuad; }
            // Runs even when the value is unchanged. The resource key is the shape name followed
            // by the index, and the leading space pads the label drawn next to the quad.
            protected set
            {
                miSelectedQuad = value;
                mstrSelectedQuadName = " " + CraftStudio.i18n.BlockShapeFaces.ResourceManager.GetString(mMapTab.ActiveBlockType.Shape.ToString() + miSelectedQuad.ToString(), CraftStudio.i18n.BlockShapeFaces.Culture);
                mMapTab.SelectedUVQuadChanged();
            }
        }
        private string mstrSelectedQuadName;
        private BlockUVLayoutAction mUVAction = BlockUVLayoutAction.None;
        /// <summary>
        /// Offsets copied at drag start. Moves rebuild offsets from this copy plus the total delta,
        /// so repeated moves never accumulate.
        /// </summary>
        private Point[] maUVQuadOffsets;
        /// <summary>
        /// Texture-pixel point where the drag started.
        /// </summary>
        private Point mDragPoint;
        /// <summary>
        /// Set when the pointer reaches a different texture pixel, or when a press changed the
        /// selection. On release it chooses between uploading offsets and reselecting the hovered
        /// quad.
        /// </summary>
        private bool mbHasDragged;

        public MapBlockUVLayoutViewport(MapTab _mapTab)
            : base(_mapTab.ProjectPane.Screen, _mapTab.ProjectPane.Manager)
        {
            mMapTab = _mapTab;
        }

        public void ActiveBlockTypeChanged()
        {
            // A quad index belongs to one block shape, so the selection is cleared for the new
            // block type.
            SelectedQuad = -1;
        }

        public override void Draw()
        {
            if (mTexture == null)
                return;
            BeginDraw();
            SetupViewport();
            mManager.Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointWrap, null, null);
            DrawTexture();
            mMapTab.DrawActiveBlockUVLayout(mvTexturePosition, mfLerpScale, true);
            if (miSelectedQuad != -1)
            {
                // The label sits at the selected quad's offset, mapped with the damped position
                // and scale. Its font scale of 0.2 times the zoom makes the text grow and shrink
                // with the view.
                mManager.Game.SpriteBatch.DrawString(mManager.Game.UIStyle.MediumFont, mstrSelectedQuadName, mvTexturePosition + new Vector2(mMapTab.ActiveBlockType.UVQuadOffsets[miSelectedQuad].X, mMapTab.ActiveBlockType.UVQuadOffsets[miSelectedQuad].Y) * mfLerpScale, Color.Red, 0f, Vector2.Zero, mfLerpScale * 0.2f, SpriteEffects.None, 0f);
            }
            mManager.Game.SpriteBatch.End();
            EndDraw();
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if (mTexture == null)
                return;
            switch (mUVAction)
            {
                case BlockUVLayoutAction.None:
                    UpdateHoveredQuad(TransformPointScreenToWidget(_hitPoint));
                    break;
                case BlockUVLayoutAction.Drag:
                    // Uses the target offset and scale, not the damped ones, so the point matches
                    // where the view is heading.
                    Point p = TransformPointViewportToTexture(TransformPointScreenToWidget(_hitPoint));
                    if (mDragPoint != p)
                        mbHasDragged = true;
                    BlockUVUnwrapMode unwrapMode;
                    unwrapMode = mMapTab.ActiveBlockType.UVUnwrapMode;
                    switch (unwrapMode)
                    {
                        case BlockUVUnwrapMode.Individual: 
                            {
                                // Worked example: snapshot (16,0), drag from (5,5) to (9,7) gives
                                // a new offset of (20,2).
                                Point pp = new Point(maUVQuadOffsets[miSelectedQuad].X + p.X - mDragPoint.X, maUVQuadOffsets[miSelectedQuad].Y + p.Y - mDragPoint.Y);
                                mMapTab.ActiveBlockType.UVQuadOffsets[miSelectedQuad] = pp;
                                break;
                            }
                        default:
                            {
                                // Every quad gets the same delta, so the layout keeps its shape
                                // while it moves.
                                for (byte i = 0; i < mMapTab.ActiveBlockType.UVQuadOffsets.Length; i++)
                                {
                                    Point pp = new Point(maUVQuadOffsets[i].X + p.X - mDragPoint.X, maUVQuadOffsets[i].Y + p.Y - mDragPoint.Y);
                                    mMapTab.ActiveBlockType.UVQuadOffsets[i] = pp;
                                }
                                break;
                            }
                    }
                    break;
            } // end switch

            // Lets the base pan during an alt or button-1 drag and keeps its previous point
            // current.
            base.OnMouseMove(_hitPoint);
        }

        /// <summary>
        /// Hit-tests an axis-aligned box around the quad's UV corners after its transform is
        /// applied. It uses the damped position and scale, so the test matches what is drawn.
        /// Rotated quads therefore respond over their whole bounding box.
        /// </summary>
        private bool IsQuadHovered(Point _hitPoint, int _iQuad)
        {
            BlockType blockType = mMapTab.ActiveBlockType;
            Point[] aPoints = BaseBlock.ApplyQuadUVTransform(
                BaseBlock.GetUVPoints(blockType.Shape, _iQuad, blockType.UVQuadOffsets[_iQuad], mMapTab.ActiveTileSet.TileSize),
                BaseBlock.GetUVCenter(blockType.Shape, _iQuad, blockType.UVQuadOffsets[_iQuad], mMapTab.ActiveTileSet.TileSize),
                blockType.UVQuadTransforms[_iQuad]
            );
            Vector2 v = mvTexturePosition + new Vector2(aPoints[0].X, aPoints[0].Y) * mfLerpScale;
            Point p = new Point((int)v.X, (int)v.Y);
            // Starts as an empty box at the first corner and grows to take in each other corner.
            // Corners (10,10), (30,10), (30,20), (10,20) give X 10, Y 10, width 20, height 10.
            Rectangle rect = new Rectangle(p.X, p.Y, 0, 0);
            for (int i = 1; i < aPoints.Length; i++)
            {
                v = mvTexturePosition + new Vector2(aPoints[i].X, aPoints[i].Y) * mfLerpScale;
                p = new Point((int)v.X, (int)v.Y);
                if (rect.X > p.X)
                {
                    rect.Width += rect.X - p.X;
                    rect.X = p.X;
                }
                if (rect.Y > p.Y)
                {
                    rect.Height += rect.Y - p.Y;
                    rect.Y = p.Y;
                }
                if (rect.Right < p.X)
                    rect.Width = p.X - rect.X;
                if (rect.Bottom < p.Y)
                    rect.Height = p.Y - rect.Y;
            }
            return rect.Contains(_hitPoint);
        }

        private void UpdateHoveredQuad(Point _hitPoint)
        {
            miHoveredQuad = -1;
            BlockType blockType = mMapTab.ActiveBlockType;
            for (int i = 0; i < blockType.UVQuadOffsets.Length; i++)
            {
                // The search starts just after the selected quad and wraps around. With 6 quads
                // and quad 4 selected, the order is 5,0,1,2,3,4, so repeated clicks on stacked
                // quads cycle through them. With no selection the search starts at 0.
                int iQuad = (miSelectedQuad + 1 + i) % blockType.UVQuadOffsets.Length;
                // compute quad points taking transformations into account
                if (IsQuadHovered(_hitPoint, iQuad))
                {
                    miHoveredQuad = iQuad;
                    break;
                }
            }
            mMapTab.ProjectPane.Manager.Game.SetCursor(miHoveredQuad != -1 ? MouseCursor.Hand : MouseCursor.Arrow);
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            mMapTab.ProjectPane.Manager.Game.SetCursor(MouseCursor.Arrow);
            base.OnMouseOut(_hitPoint);
        }

        protected override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if (mTexture == null)
                return true;
            if (mUVAction != BlockUVLayoutAction.None)
                return true;
            base.OnMouseDown(_hitPoint, _iButton);
            if (_iButton == mManager.Game.InputMgr.PrimaryMouseButton)
            {
                // A press off the current selection selects whatever is hovered, possibly -1.
                // Marking it as dragged makes the release upload offsets instead of reselecting.
                if (miSelectedQuad == -1 || !IsQuadHovered(TransformPointScreenToWidget(_hitPoint), miSelectedQuad))
                {
                    SelectedQuad = miHoveredQuad;
                    mbHasDragged = true;
                }
                // Pressing on the already-selected quad also starts a drag. If the pointer never
                // moves, release selects the next stacked quad.
                if (miSelectedQuad != -1)
                {
                    BlockType blockType = mMapTab.ActiveBlockType;
                    mUVAction = BlockUVLayoutAction.Drag;
                    // A copy is needed because moves write straight into the block type's array.
                    maUVQuadOffsets = new Point[blockType.UVQuadOffsets.Length];
                    blockType.UVQuadOffsets.CopyTo(maUVQuadOffsets, 0);
                    mDragPoint = TransformPointViewportToTexture(TransformPointScreenToWidget(_hitPoint));
                }
            }
            return true;
        }

        protected override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            base.OnMouseUp(_hitPoint, _iButton);
            switch (mUVAction)
            {
                case BlockUVLayoutAction.Drag:
                    {
                        // Only releasing the primary button ends the UV drag.
                        if (_iButton == mMapTab.ProjectPane.Manager.Game.InputMgr.PrimaryMouseButton)
                        {
                            mUVAction = BlockUVLayoutAction.None;
                            // Hover is not tracked during a drag, so it is refreshed before any
                            // reselection.
                            UpdateHoveredQuad(TransformPointScreenToWidget(_hitPoint));
                            if (mbHasDragged)
                            {
                                mbHasDragged = false;
                                // Without edit rights the moved offsets stay local and nothing is
                                // sent.
                                if (mMapTab.CanEditTileSet)
                                {
                                    BlockUVUnwrapMode unwrapMode;
                                    unwrapMode = mMapTab.ActiveBlockType.UVUnwrapMode;
                                    switch (unwrapMode)
                                    {
                                        case BlockUVUnwrapMode.Individual:
                                            {
                                                mMapTab.ProjectPane.Client.SetBlockTypeUVQuadOffset(mMapTab.ActiveTileSet.Id, mMapTab.ActiveBlockTypeIndex, (byte)miSelectedQuad, mMapTab.ActiveBlockType.UVQuadOffsets[miSelectedQuad]);
                                                break;
                                            }
                                        default:
                                            {
                                                for (byte i = 0; i < mMapTab.ActiveBlockType.UVQuadOffsets.Length; i++)
                                                {
                                                    mMapTab.ProjectPane.Client.SetBlockTypeUVQuadOffset(mMapTab.ActiveTileSet.Id, mMapTab.ActiveBlockTypeIndex, i, mMapTab.ActiveBlockType.UVQuadOffsets[i]);
                                                }
                                                break;
                                            }
                                    }
                                }
                            }
                            else
                                SelectedQuad = miHoveredQuad;
                        }
                        break;
                    }
            } // end switch
        }

    } // MapBlockUVLayoutViewport
} // CraftStudio.Project.Map
