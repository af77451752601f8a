/*
 * Draws an editable map's chunks with the tab's tile set texture, then overlays editing aids: a
 * magenta outline around the hovered block with its coordinates in a tooltip box, and an animated
 * outline around a selected block range. Draw runs chunks, then highlight, then selection, then
 * the tab's players. Each pass pushes a world matrix and pops it before the next pass. Both
 * outlines reuse one Box primitive that is resized on every draw.
 */
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudio.Project.Map;
using CraftStudio.Render;
using CraftStudio.Render.Primitives;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;

namespace CraftStudio.Render.Map {
	internal class EditableMapRenderer : BaseMapRenderer {

		public bool HasHighlightedCube;
		public IntVector3 HighlightedBlockPosition;

		public IntVector3 TargetBlockPosition;

		public bool HasSelection;
		public IntVector3 SelectionStartPosition;
		public IntVector3 SelectionEndPosition;

		private MapTab mMapTab;
		private Box mBox;
		/// <summary>
		/// Grows with elapsed time in Update; DrawSelection turns it into an animation frame.
		/// </summary>
		private float mfSelectionTimer;

		public EditableMapRenderer(Renderer _renderer, MapTab _mapTab)
			: base(_renderer) {
			mMapTab = _mapTab;
			mBox = new Box(Vector3.One);
		}

		public override void Update(float _fElapsedTime) {
			base.Update(_fElapsedTime);
			mfSelectionTimer += _fElapsedTime;
		}

		public void DrawHighlight() {
			Renderer.SetTexture(Renderer.Game.WhitePixelTex);

			if (HasHighlightedCube) {
				// Highlights only while painting on an editable asset, or in the Select tool
				// whether or not the asset can be edited.
				if ((mMapTab.CanEditAsset && mMapTab.ActiveMappingTool == MapTab.MappingTool.Paint) ||
					mMapTab.ActiveMappingTool == MapTab.MappingTool.Select) {
					// Stroke highlight.
					Renderer.PushWorldMatrix(Matrix.CreateTranslation(new Vector3((float)HighlightedBlockPosition.X,
						(float)HighlightedBlockPosition.Y,
						(float)HighlightedBlockPosition.Z) * TileSet.TileSize * 0.0625f + HalfChunkOffset));
					// Block coordinates are scaled by TileSize/16, and the box is one sixteenth
					// larger than a tile. With TileSize 16, each block is one unit and the box is
					// 1.0625 wide.
					mBox.Setup(new Vector3((TileSet.TileSize + 1) * 0.0625f));
					Renderer.SetColor(Color.Magenta, 0.1f);
					Renderer.ApplyEffect();
					// The first pass draws a faint outline with depth testing off, so it shows
					// through blocks in front. The second pass draws at 0.8 opacity with depth
					// testing on, which strengthens the edges that are not hidden.
					Renderer.Game.GraphicsDevice.DepthStencilState = DepthStencilState.None;
					Renderer.Game.GraphicsDevice.RasterizerState = Renderer.StrokeState;
					// Each line uses two indices, so half the index count is the line count.
					Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.LineList, mBox.Vertices, 0,
						mBox.Vertices.Length, mBox.LineIndices, 0, mBox.LineIndices.Length / 2);

					Renderer.SetColor(Color.Magenta, 0.8f);
					Renderer.ApplyEffect();
					Renderer.Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
					Renderer.Game.GraphicsDevice.RasterizerState = Renderer.StrokeState;

					Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.LineList, mBox.Vertices, 0,
						mBox.Vertices.Length, mBox.LineIndices, 0, mBox.LineIndices.Length / 2);
					Renderer.PopWorldMatrix();
					// Coordinates shown are relative to Map.InitialBlockPosition.
					DrawPosition(HighlightedBlockPosition - CraftStudioCommon.ProjectData.Map.InitialBlockPosition);
				}
			}
		}

		private void DrawPosition(IntVector3 _vPos) {
			var sPosString = string.Format("X: {0} Y: {1} Z: {2}", _vPos.X, _vPos.Y, _vPos.Z);
			var viewport = Renderer.Game.GraphicsDevice.Viewport;
			var viewportSize = new Vector2(viewport.Width, Renderer.Game.GraphicsDevice.Viewport.Height);
			var posStringSize = mMapTab.NotebookTab.Screen.Style.MediumFont.MeasureString(sPosString);
			// Puts the box 10 px above the viewport bottom. With a viewport height of 600 and text
			// height 20, Y = 600 - 10 - 30 = 560, and the 30 px box ends at 590.
			var iPosRecY = (int)viewportSize.Y - 10 - ((int)posStringSize.Y + 10);

			Renderer.Game.SpriteBatch.Begin();
			mMapTab.NotebookTab.Screen.DrawBox(mMapTab.NotebookTab.Screen.Style.TooltipFrame,
				new Rectangle(10, iPosRecY, (int)posStringSize.X + 10, (int)posStringSize.Y + 10),
				mMapTab.NotebookTab.Screen.Style.TooltipCornerSize, Color.White);

			// The text is inset 5 px inside the 10 px of padding added to the box size.
			Renderer.Game.SpriteBatch.DrawString(mMapTab.NotebookTab.Screen.Style.MediumFont, sPosString,
				new Vector2(15, iPosRecY + 5), Color.White);
			Renderer.Game.SpriteBatch.End();
		}

		public override void Draw() {
			Renderer.SetTexture(mMapTab.TileSetTexture);
			Renderer.SetColor(ColorModulation, Opacity);
			Renderer.PushWorldMatrix(Matrix.CreateTranslation(HalfChunkOffset));
			Renderer.ApplyEffect();
			Renderer.Game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

			var tileSetSize = new Vector2(mMapTab.TileSetTexture.Width, mMapTab.TileSetTexture.Height);

			RenderChunks(mMapTab.Map.Chunks, tileSetSize);

			Renderer.PopWorldMatrix();

			DrawHighlight();
			if (HasSelection) {
				DrawSelection();
			}

			mMapTab.DrawPlayers();
		}

		private void DrawSelection() {
			var fOpacity = 0.3f;
			Renderer.Game.GraphicsDevice.DepthStencilState = DepthStencilState.None;

			Renderer.SetTexture(mMapTab.ProjectPane.Manager.SelectionTex);
			// Normalizes the two corners so start holds the minimums and end the maximums,
			// whichever way the selection was dragged.
			var start = new IntVector3(System.Math.Min(SelectionStartPosition.X, SelectionEndPosition.X),
				System.Math.Min(SelectionStartPosition.Y, SelectionEndPosition.Y),
				System.Math.Min(SelectionStartPosition.Z, SelectionEndPosition.Z));
			var end = new IntVector3(System.Math.Max(SelectionStartPosition.X, SelectionEndPosition.X),
				System.Math.Max(SelectionStartPosition.Y, SelectionEndPosition.Y),
				System.Math.Max(SelectionStartPosition.Z, SelectionEndPosition.Z));

			// Translates to the centre of the range, using the tab's MapRenderer tile size and
			// offset. For example, start (0,0,0) and end (2,0,0) give a centre at x = 1 block.
			Renderer.PushWorldMatrix(Matrix.CreateTranslation((start.ToVector3() + (end - start).ToVector3() / 2) * mMapTab.MapRenderer.TileSet.TileSize * 0.0625f + mMapTab.MapRenderer.HalfChunkOffset));
			// The range is inclusive, so equal corners give a size of one block on each axis; the
			// box then gets a further 1/16 of padding.
			var dimensions = end - start + IntVector3.One;
			mBox.Setup(new Vector3(mMapTab.MapRenderer.TileSet.TileSize * 0.0625f) * dimensions.ToVector3() +
				new Vector3(0.0625f));

			// The frame advances every 0.25 s and cycles through 0 to 7; at a timer of 1.1 s the
			// frame is 4.
			var iFrame = (int)(mfSelectionTimer / 0.25f) % 8;
			float fWidth = mMapTab.ProjectPane.Manager.SelectionTex.Width;

			for (var i = 0; i < mBox.Vertices.Length / 2; i++) {
				// Even vertices get u = iFrame/width and odd vertices width more. With PointWrap,
				// out-of-range u repeats the texture, and the frame shift moves the sampled
				// pattern.
				mBox.Vertices[i * 2].TextureCoordinate = new Vector2(iFrame / fWidth, 0.0f);
				mBox.Vertices[i * 2 + 1].TextureCoordinate = new Vector2(fWidth + iFrame / fWidth, 0.0f);
			}

			// Uses the same two-pass scheme as the highlight: 0.3 opacity with no depth test, then
			// full opacity with the default depth test.
			for (var i = 0; i < 2; i++) {
				if (i == 1) {
					fOpacity = 1.0f;
					Renderer.Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
				}

				Renderer.SetColor(Color.White, fOpacity);
				Renderer.ApplyEffect();
				Renderer.Game.GraphicsDevice.RasterizerState = Renderer.StrokeState;
				Renderer.Game.GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
				Renderer.Game.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.LineList, mBox.Vertices, 0,
					mBox.Vertices.Length, mBox.LineIndices, 0, mBox.LineIndices.Length / 2);
			}
			Renderer.PopWorldMatrix();
		}

		public override bool RayHitTest(Ray _ray, out float _fDistance, out Vector3 _vNormal) {
			IntVector3 vPosition, vBlockPosition;

			// The block positions from the hit are discarded; only distance and normal are
			// returned.
			return RayIntersects(_ray, mMapTab.Map.Chunks, out vPosition, out vBlockPosition, out _fDistance, out _vNormal);
		}
	}
}
