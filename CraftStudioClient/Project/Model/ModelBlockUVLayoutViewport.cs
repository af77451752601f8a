/*
 * Shows a block model node's texture with its face UV quads drawn on top, and lets the user pick a
 * quad and drag its UV offset with the mouse, or zoom with Alt plus the secondary button. Draw
 * paints the texture, asks the model tab to draw the layout, then labels the selected quad. Mouse
 * events go through a small state machine in mUVAction: hover tracking while idle, then a drag or
 * a zoom between press and release. A drag edits the selected node's UVQuadOffsets in place on
 * every move, and the final offsets are sent through the project client only on release.
 */
using System;
using System.Linq;
using System.Text;
using CraftStudioCommon.ProjectData;
using Microsoft.Xna.Framework;
using CraftStudio.Render.Model;
using CraftStudio.Render;
using CraftStudio.Render.Map.Blocks;

namespace CraftStudio.Project.Model
{
    class ModelBlockUVLayoutViewport : TextureViewport
    {
        /// <summary>
        /// Which mouse gesture is in progress; hover tracking only runs while this is None.
        /// </summary>
        private enum BlockUVLayoutAction
        {
            None,
            Drag,
            Zoom
        };

        private ModelTab                mModelTab;
        private Int32                   miSelectedQuad;
        private String                  mstrSelectedQuadName;
        /// <summary>
        /// Index of the quad under the cursor, or -1 when none; it sets the cursor shape and
        /// decides what a press selects.
        /// </summary>
        private Int32                   miHoveredQuad = -1;
        private BlockUVLayoutAction     mUVAction;
        /// <summary>
        /// Copy of the node's offsets taken at drag start, so each move sets offset = start offset
        /// + total displacement instead of adding small steps.
        /// </summary>
        private Point[]                 maUVQuadOffsets;
        /// <summary>
        /// Texture-space pixel where the drag started.
        /// </summary>
        private Point                   mDragPoint;
        /// <summary>
        /// When true, the primary release commits offsets to the server; when false, the release is
        /// a plain click that reselects.
        /// </summary>
        private Boolean                 mbHasDragged;
        private Point                   mZoomFocusPoint;
        private Point                   mLastZoomDragPoint;

        public Int32 SelectedQuad
        {
            get
            {
                return miSelectedQuad;
            }
            protected set
            {
                miSelectedQuad = value;
                // The label comes from the face resources using the key "Cube" plus the index,
                // e.g. quad 2 looks up "Cube2"; the leading space pads the text away from the quad
                // corner.
                mstrSelectedQuadName = " " + i18n.BlockShapeFaces.ResourceManager.GetString("Cube" + miSelectedQuad.ToString(), i18n.BlockShapeFaces.Culture);

                mModelTab.SelectedUVQuadChanged();
            }
        }

        public ModelBlockUVLayoutViewport(ModelTab _modelTab) : base(_modelTab.ProjectPane.Screen, _modelTab.ProjectPane.Manager)
        {
            mModelTab         = _modelTab;
            // Must come after mModelTab is assigned, because the setter notifies the tab.
            SelectedQuad      = 0;
        }

        public void Setup(Microsoft.Xna.Framework.Graphics.Texture2D _texture)
        {
            ReplaceTexture(_texture);
        }

        public override void Draw()
        {
            if (mTexture == null)
                return;

            BeginDraw();
            SetupViewport();
            // Point sampling keeps texels sharp when zoomed in; the batch stays open for the
            // layout and the label drawn below.
            mManager.Game.SpriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate, Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend, Microsoft.Xna.Framework.Graphics.SamplerState.PointWrap, null, null);
            DrawTexture();

            mModelTab.DrawUVLayout(mvTexturePosition, mfLerpScale);

            ModelNode modelNode = mModelTab.SelectedModelNode;
            if (modelNode != null)
            {
                // Quad corners in texture pixels, with the quad's stored transform applied, so the
                // label follows the quad where it is shown.
                Point[] quadUVs = ModelBlock.GetUVPoints(miSelectedQuad, modelNode.UVQuadOffsets[miSelectedQuad], modelNode.Size);
                quadUVs = BaseBlock.ApplyQuadUVTransform(quadUVs, modelNode.UVQuadOffsets[miSelectedQuad], modelNode.UVQuadTransforms[miSelectedQuad]);

                // Top-left of the transformed corners; e.g. corners (8,4),(16,4),(16,12),(8,12)
                // give (8,4), which is then scaled and shifted into viewport space.
                Point minPt = new Point(Int32.MaxValue, Int32.MaxValue);
                for (Int32 x = 0; x < quadUVs.Length; ++x)
                {
                    minPt.X = Math.Min(minPt.X, quadUVs[x].X);
                    minPt.Y = Math.Min(minPt.Y, quadUVs[x].Y);
                }
                // The text scale is a fifth of the zoom, so the label grows and shrinks with the
                // texture.
                mManager.Game.SpriteBatch.DrawString(mManager.Game.UIStyle.MediumFont, mstrSelectedQuadName,
                    mvTexturePosition + new Vector2(minPt.X, minPt.Y) * mfLerpScale,
                    Color.Red, 0.0f, Vector2.Zero, mfLerpScale * 0.2f, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0.0f);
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
                    // Hover is only recomputed while idle, so the highlighted quad stays fixed
                    // during a drag or zoom.
                    UpdateHoveredQuad(TransformPointScreenToWidget(_hitPoint));
                    break;

                case BlockUVLayoutAction.Drag:
                    {
                        // Displacement is measured in texture pixels; e.g. a start at (10,10) and
                        // a cursor at (13,9) move the offsets by (+3,-1) from their values at drag
                        // start.
                        Point texturePoint = TransformPointViewportToTexture(TransformPointScreenToWidget(_hitPoint));
                        if (mDragPoint != texturePoint)
                            mbHasDragged = true;

                        // In Free mode only the selected quad moves; in any other unwrap mode
                        // every quad shifts together, which keeps the unwrapped layout intact.
                        if (mModelTab.SelectedModelNode.UVUnwrapMode == BlockUVUnwrapMode.Free)
                        {
                            Point newUvOffset = new Point(maUVQuadOffsets[miSelectedQuad].X + texturePoint.X - mDragPoint.X, maUVQuadOffsets[miSelectedQuad].Y + texturePoint.Y - mDragPoint.Y);
                            mModelTab.SelectedModelNode.UVQuadOffsets[miSelectedQuad] = newUvOffset;
                        }
                        else
                        {
                            for (byte i = 0; i < mModelTab.SelectedModelNode.UVQuadOffsets.Length; ++i)
                            {
                                Point newUvOffset = new Point(maUVQuadOffsets[i].X + texturePoint.X - mDragPoint.X, maUVQuadOffsets[i].Y + texturePoint.Y - mDragPoint.Y);
                                mModelTab.SelectedModelNode.UVQuadOffsets[i] = newUvOffset;
                            }
                        }
                    }
                    break;

                case BlockUVLayoutAction.Zoom:
                    {
                        // Moving the mouse up zooms by the vertical change since the last move;
                        // e.g. from Y=100 to Y=90 passes 10, always around the point first
                        // pressed.
                        ZoomWithCursor(mZoomFocusPoint, mLastZoomDragPoint.Y - _hitPoint.Y);
                        mLastZoomDragPoint = _hitPoint;
                    }
                    break;
            }

            base.OnMouseMove(_hitPoint);
        }

        /// <summary>
        /// Hit test against the axis-aligned bounding box of the quad's transformed corners,
        /// converted to viewport pixels with the current position and zoom.
        /// </summary>
        private Boolean IsQuadHovered(Point _hitPoint, Int32 _iQuad)
        {
            ModelNode modelNode = mModelTab.SelectedModelNode;
            if (modelNode == null)
                return false;

            Point[] quadUVs = ModelBlock.GetUVPoints(_iQuad, modelNode.UVQuadOffsets[_iQuad], modelNode.Size);
            quadUVs = BaseBlock.ApplyQuadUVTransform(quadUVs, modelNode.UVQuadOffsets[_iQuad], modelNode.UVQuadTransforms[_iQuad]);

            Vector2 minPt = mvTexturePosition + new Vector2(quadUVs[0].X, quadUVs[0].Y) * mfLerpScale;
            Point minPtInt = new Point((Int32)minPt.X, (Int32)minPt.Y);
            // The box starts with zero size at the first corner and grows to take in each later
            // corner; e.g. corners (0,0),(8,0),(8,4),(0,4) at zoom 2 and position (10,10) give a
            // rectangle at (10,10) of size 16×8.
            Rectangle quadRect = new Rectangle(minPtInt.X, minPtInt.Y, 0, 0);

            for (Int32 x = 1; x < quadUVs.Length; ++x)
            {
                Vector2 uvPointV = mvTexturePosition + new Vector2(quadUVs[x].X, quadUVs[x].Y) * mfLerpScale;
                Point uvPoint = new Point((Int32)uvPointV.X, (Int32)uvPointV.Y);

                if (quadRect.X > uvPoint.X)
                {
                    quadRect.Width += (quadRect.X - uvPoint.X);
                    quadRect.X = uvPoint.X;
                }
                if (quadRect.Y > uvPoint.Y)
                {
                    quadRect.Height += (quadRect.Y - uvPoint.Y);
                    quadRect.Y = uvPoint.Y;
                }
                // Right and bottom edges only stretch the size, since X and Y are already at their
                // minimum.
                if (quadRect.Right < uvPoint.X)
                {
                    quadRect.Width = uvPoint.X - quadRect.X;
                }
                if (quadRect.Bottom < uvPoint.Y)
                {
                    quadRect.Height = uvPoint.Y - quadRect.Y;
                }
            }

            // Rectangle.Contains excludes the right and bottom edges, so a point exactly on them
            // misses.
            return quadRect.Contains(_hitPoint);
        }

        private void UpdateHoveredQuad(Point _hitPoint)
        {
            miHoveredQuad = -1;

            ModelNode modelNode = mModelTab.SelectedModelNode;
            if (modelNode != null)
            {
                for (Int32 i = 0; i < modelNode.UVQuadOffsets.Length; ++i)
                {
                    // The search starts just after the selected quad and tests it last; e.g. with
                    // 6 quads and quad 4 selected the order is 5,0,1,2,3,4, so another overlapping
                    // quad wins over the selected one.
                    Int32 quad = (miSelectedQuad + 1 + i) % modelNode.UVQuadOffsets.Length;
                    if (IsQuadHovered(_hitPoint, quad))
                    {
                        miHoveredQuad = quad;
                        break;
                    }
                }
            }

            // The hand cursor signals that a press here will select or drag a quad.
            mModelTab.ProjectPane.Manager.Game.SetCursor(miHoveredQuad != -1 ? NuclearWinter.MouseCursor.Hand : NuclearWinter.MouseCursor.Arrow);
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            mModelTab.ProjectPane.Manager.Game.SetCursor(NuclearWinter.MouseCursor.Arrow);
            base.OnMouseOut(_hitPoint);
        }

        protected override bool OnMouseDown(Point _hitPoint, Int32 _iButton)
        {
            if (mTexture == null)
                return true;

            // A second press during a drag or zoom is ignored until that gesture's release.
            if (mUVAction != BlockUVLayoutAction.None)
                return true;

            base.OnMouseDown(_hitPoint, _iButton);

            // Alt plus the secondary button starts a zoom anchored at the press point.
            if ((mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightAlt) ||
                 mManager.Game.InputMgr.KeyboardState.Native.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftAlt)) &&
                (_iButton == mManager.Game.InputMgr.SecondaryMouseButton))
            {
                mZoomFocusPoint    = _hitPoint;
                mLastZoomDragPoint = _hitPoint;
                mUVAction = BlockUVLayoutAction.Zoom;
            }

            if (_iButton == mManager.Game.InputMgr.PrimaryMouseButton)
            {
                // When the selected quad is not under the cursor, the hovered one becomes selected
                // at once; mbHasDragged makes the release commit rather than reselect.
                if (!IsQuadHovered(TransformPointScreenToWidget(_hitPoint), miSelectedQuad) && (miHoveredQuad != -1))
                {
                    SelectedQuad = miHoveredQuad;
                    mbHasDragged = true;
                }

                if (miHoveredQuad != -1)
                {
                    mUVAction = BlockUVLayoutAction.Drag;
                    // Snapshot for the offset math in OnMouseMove.
                    maUVQuadOffsets = new Point[mModelTab.SelectedModelNode.UVQuadOffsets.Length];
                    Array.Copy(mModelTab.SelectedModelNode.UVQuadOffsets, maUVQuadOffsets, maUVQuadOffsets.Length);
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

                    // Only a primary release ends a drag; other buttons leave it running.
                    if (_iButton == mManager.Game.InputMgr.PrimaryMouseButton)
                    {
                        mUVAction = BlockUVLayoutAction.None;
                        // Refreshing hover first means that a click with no movement selects the
                        // next overlapping quad, so repeated clicks cycle through quads stacked at
                        // that spot.
                        UpdateHoveredQuad(TransformPointScreenToWidget(_hitPoint));

                        if (mbHasDragged)
                        {
                            mbHasDragged = false;
                            // Offsets are only sent when the tab allows editing the asset.
                            if (mModelTab.CanEditAsset)
                            {
                                if (mModelTab.SelectedModelNode.UVUnwrapMode == BlockUVUnwrapMode.Free)
                                    mModelTab.ProjectPane.Client.SetModelBlockUVQuadOffset(mModelTab.Model.Id, mModelTab.SelectedModelNode.NodeId, (Byte)miSelectedQuad, mModelTab.SelectedModelNode.UVQuadOffsets[miSelectedQuad]);
                                else
                                {
                                    // Every quad moved in non-Free modes, so every offset is sent.
                                    for (Byte i = 0; i < mModelTab.SelectedModelNode.UVQuadOffsets.Length; ++i)
                                        mModelTab.ProjectPane.Client.SetModelBlockUVQuadOffset(mModelTab.Model.Id, mModelTab.SelectedModelNode.NodeId, i, mModelTab.SelectedModelNode.UVQuadOffsets[i]);    
                                }
                            }
                        }
                        else
                        {
                            // The hovered quad may be -1 if the cursor left every quad before
                            // release.
                            SelectedQuad = miHoveredQuad;
                        }
                    }

                    break;

                case BlockUVLayoutAction.Zoom:

                    // A zoom ends on the release of any button.
                    mUVAction = BlockUVLayoutAction.None;
                    break;
            }
        }
    }
}
