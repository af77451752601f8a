/*
 * Extends the paintable texture view for font assets. Painting stays with the base class, while
 * the TweakCharacterSize tool lets the user select one glyph cell in the texture and drag its left
 * or right edge. The texture is treated as a grid of BaseCharacterWidth by BaseCharacterHeight
 * cells numbered row by row. A cell's CharacterInfo holds start and end offsets within the cell,
 * and an EndOffset of 0 means the full cell width. Mouse down selects a cell or starts an edge
 * drag, mouse move updates the offset and sends it to the server, and Draw overlays the grid and a
 * magenta box around the selected glyph. Setup must run before drawing or input, because it
 * supplies the font whose cell size every calculation divides by.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.UI;
using CraftStudioCommon.ProjectData;
using CraftStudio.Panes;
using CraftStudio.Project.Map;
using CraftStudio.i18n;

namespace CraftStudio.Project.Font
{
	internal class FontTextureViewport : PaintableTextureViewport
	{
		public enum FontTextureTool
		{
			None,
			TweakCharacterSize,
		}
		
		/// <summary>
		/// When this is None and no paint tool is active, the mouse handlers here do nothing.
		/// </summary>
		public FontTextureTool	FontTool;
		
		// state
		private uint			muiSelectedCharacterIndex = uint.MaxValue;
		private CraftStudioCommon.ProjectData.Font.CharacterInfo mSelectedCharacterInfo;
		private bool			mbFontDragStartOffset;		// when dragging a character, is it to change the start (true) or the end (false)?
		private long			miFontDragInitialOffset;	// starting offset at the beginning of the drag
		
		private FontTab			mFontTab;
		
		private CraftStudioCommon.ProjectData.Font mFont;
		
		public FontTextureViewport(FontTab _fontTab) : base(_fontTab.ProjectPane.Screen, _fontTab.ProjectPane.Manager)
		{
			this.mFontTab = _fontTab;
		}
		
		public void Setup(CraftStudioCommon.ProjectData.Font _font, Texture2D _texture)
		{
			this.mFont = _font;
			// A new font clears the selection so that an old index never points into the new grid.
			this.muiSelectedCharacterIndex = uint.MaxValue;
			this.mSelectedCharacterInfo = null;
			this.ReplaceTexture(_texture);
		}

		public override void Draw()
		{
			// Nothing is drawn until a texture has been supplied.
			if (this.mTexture == null)
				return;

			this.BeginDraw();
			
			this.SetupViewport();
			
			// PointWrap samples without filtering, which keeps texels sharp when zoomed. Immediate
			// mode draws the texture, grid and overlay in call order.
			mManager.Game.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, 
				SamplerState.PointWrap, null, null);
			
			this.DrawTexture();
			this.DrawGrid();
			this.DrawBrushOverlay();
			
			mManager.Game.SpriteBatch.End();
			
			this.EndDraw();
		}
		
		private void DrawGrid()
		{
			// Partial cells at the right and bottom edges are not counted: a 250x130 texture with
			// 16x16 cells gives 15 columns and 8 rows, and the grid stops at 240x128.
			int charactersPerRow = this.mTexture.Width / mFont.BaseCharacterWidth;
			int charactersPerCol = this.mTexture.Height / mFont.BaseCharacterHeight;
			int gridWidth = charactersPerRow * mFont.BaseCharacterWidth;
			int gridHeight = charactersPerCol * mFont.BaseCharacterHeight;
			
			// Starting at 1 draws only the inner lines between cells. These loops never draw the
			// outer border.
			for (int iV = 1; iV < charactersPerCol; iV++)
			{
				Vector2 v0 = this.mvTexturePosition + new Vector2(0.0f, iV * mFont.BaseCharacterHeight) * this.mfLerpScale;
				Vector2 v1 = this.mvTexturePosition + new Vector2(gridWidth, iV * mFont.BaseCharacterHeight) * this.mfLerpScale;
				this.mManager.Game.DrawLine(v0, v1, Color.Red * 0.5f, 1.0f);
			}
			for (int iH = 1; iH < charactersPerRow; iH++)
			{
				Vector2 v0 = this.mvTexturePosition + new Vector2(iH * mFont.BaseCharacterWidth, 0.0f) * this.mfLerpScale;
				Vector2 v1 = this.mvTexturePosition + new Vector2(iH * mFont.BaseCharacterWidth, gridHeight) * this.mfLerpScale;
				this.mManager.Game.DrawLine(v0, v1, Color.Red * 0.5f, 1.0f);
			}
			
			// draw character cursor
			if (this.FontTool == FontTextureTool.TweakCharacterSize && muiSelectedCharacterIndex != uint.MaxValue)
			{
				// Index 35 with 16 cells per row gives row 2 and column 3, so the box spans x from
				// 48 + StartOffset to 48 + EndOffset texels.
				long selectedCharacterRow = muiSelectedCharacterIndex / charactersPerRow;
				long selectedCharacterColumn = muiSelectedCharacterIndex % charactersPerRow;
				long selectedCharacterStartOffset = selectedCharacterColumn * mFont.BaseCharacterWidth + this.mSelectedCharacterInfo.StartOffset;
				long selectedCharacterEndOffset = selectedCharacterColumn * mFont.BaseCharacterWidth + this.mSelectedCharacterInfo.EndOffset;
				// An EndOffset of 0 stands for the full cell width, so the right edge moves to the
				// next cell boundary.
				if (this.mSelectedCharacterInfo.EndOffset == 0)
					selectedCharacterEndOffset += mFont.BaseCharacterWidth;
				
				Vector2[] points = {
					this.mvTexturePosition + new Vector2((int)selectedCharacterStartOffset, (int)(selectedCharacterRow * mFont.BaseCharacterHeight)) * this.mfLerpScale,
					this.mvTexturePosition + new Vector2((int)selectedCharacterStartOffset, (int)((selectedCharacterRow + 1) * mFont.BaseCharacterHeight)) * this.mfLerpScale,
					this.mvTexturePosition + new Vector2((int)selectedCharacterEndOffset, (int)((selectedCharacterRow + 1) * mFont.BaseCharacterHeight)) * this.mfLerpScale,
					this.mvTexturePosition + new Vector2((int)selectedCharacterEndOffset, (int)(selectedCharacterRow * mFont.BaseCharacterHeight)) * this.mfLerpScale,
				};
				
				// Joins the four corners in order, and the modulo closes the box from the last
				// corner back to the first.
				for (int i = 0; i < 4; i++)
				{
					Vector2 v0 = points[i];
					Vector2 v1 = points[(i + 1) % 4];
					this.mManager.Game.DrawLine(v0, v1, Color.Magenta, 2.0f);
				}
			}
		}
		
		protected override void OnPaintToolMouseMove(Point _textureHitPoint, Point _hitPoint)
		{
			// While a paint tool is active, the base class handles the move and the font tool is
			// ignored.
			if (PaintTool != PaintableTexturePaintTool.None)
			{
				base.OnPaintToolMouseMove(_textureHitPoint, _hitPoint);
				return;
			}

			// drag character endpoints
			if (mAction == PaintableTextureAction.Drag && this.FontTool == FontTextureTool.TweakCharacterSize && mFontTab.CanEditAsset)
			{
				if (mbFontDragStartOffset)
				{
					// The start is clamped between 0 and one less than the effective end, so a
					// glyph keeps at least one texel of width. With width 16, EndOffset 0, an
					// initial start of 3 and a drag from x 50 to x 55, the new start is 3 - 50 +
					// 55 = 8.
					int endOffset = mSelectedCharacterInfo.EndOffset != 0 ? mSelectedCharacterInfo.EndOffset : mFont.BaseCharacterWidth;
					mSelectedCharacterInfo.StartOffset = (ushort)Math.Min(endOffset - 1, 
						Math.Max(0, miFontDragInitialOffset - mDragPoint.X + _textureHitPoint.X));
					// Every move during the drag sends the new offset at once; true marks the
					// start edge.
					mFontTab.ProjectPane.Client.SetFontCharacterOffset(mFont.Id, muiSelectedCharacterIndex, true,
						mSelectedCharacterInfo.StartOffset);
				}
				else
				{
					// The end is clamped between StartOffset + 1 and the cell width, so dragging
					// past the cell's right edge stops at BaseCharacterWidth.
					mSelectedCharacterInfo.EndOffset = (ushort)Math.Max(mSelectedCharacterInfo.StartOffset + 1, 
						Math.Min(mFont.BaseCharacterWidth, miFontDragInitialOffset - mDragPoint.X + _textureHitPoint.X));
					mFontTab.ProjectPane.Client.SetFontCharacterOffset(mFont.Id, muiSelectedCharacterIndex, false,
						mSelectedCharacterInfo.EndOffset);
				}
			}
			
			// check whether hovering over character boundaries
			if (this.FontTool == FontTextureTool.TweakCharacterSize)
			{
				bool bHoveringOverDragHandle = false;
				// The cursor becomes a left-right resize arrow when the pointer is on the selected
				// glyph's row and within one texel of its start or end edge.
				if (muiSelectedCharacterIndex != uint.MaxValue && mFontTab.CanEditAsset)
				{
					int charactersPerRow = this.mTexture.Width / mFont.BaseCharacterWidth;
					int charactersPerCol = this.mTexture.Height / mFont.BaseCharacterHeight;
					int mouseColumn = _textureHitPoint.X / mFont.BaseCharacterWidth;
					int mouseRow = _textureHitPoint.Y / mFont.BaseCharacterHeight;
					
					long selectedCharacterRow = muiSelectedCharacterIndex / charactersPerRow;
					if (mouseRow == selectedCharacterRow)
					{
						long selectedCharacterColumn = muiSelectedCharacterIndex % charactersPerRow;
						long selectedCharacterStartOffset = selectedCharacterColumn * mFont.BaseCharacterWidth;
						long selectedCharacterStartBoundary = this.mSelectedCharacterInfo.StartOffset;
						long selectedCharacterEndBoundary = this.mSelectedCharacterInfo.EndOffset == 0 ? mFont.BaseCharacterWidth : this.mSelectedCharacterInfo.EndOffset;
						if (Math.Abs(_textureHitPoint.X - (selectedCharacterStartOffset + selectedCharacterStartBoundary)) < 2
						 || Math.Abs(_textureHitPoint.X - (selectedCharacterStartOffset + selectedCharacterEndBoundary)) < 2)
							bHoveringOverDragHandle = true;
					}
				}
				// The cursor is set on every move under this tool, so it returns to Default as
				// soon as the pointer leaves an edge.
				mManager.Game.SetCursor(bHoveringOverDragHandle ? MouseCursor.LRResize : MouseCursor.Default);
			}
		}
		
		protected override void OnPaintToolMouseDown(Point _textureHitPoint, int _iButton)
		{
			if (PaintTool != PaintableTexturePaintTool.None)
			{
				base.OnPaintToolMouseDown(_textureHitPoint, _iButton);
				return;
			}

			if (this.FontTool == FontTextureTool.TweakCharacterSize)
			{
				if (_iButton == mManager.Game.InputMgr.PrimaryMouseButton)
				{
					int charactersPerRow = this.mTexture.Width / mFont.BaseCharacterWidth;
					int charactersPerCol = this.mTexture.Height / mFont.BaseCharacterHeight;
					int mouseColumn = _textureHitPoint.X / mFont.BaseCharacterWidth;
					int mouseRow = _textureHitPoint.Y / mFont.BaseCharacterHeight;
					// A click outside the whole cells clears the selection.
					if (mouseColumn < 0 || mouseColumn >= charactersPerRow || mouseRow < 0 || mouseRow >= charactersPerCol)
					{
						this.muiSelectedCharacterIndex = uint.MaxValue;
						this.mSelectedCharacterInfo = null;
						return;
					}
					
					bool bClickOnDragHandle = false;
					// Edge hits on the current selection are tested before a new cell is chosen,
					// so a click on an edge starts a drag instead of changing the selection.
					long selectedCharacterRow = muiSelectedCharacterIndex / charactersPerRow;
					if (mouseRow == selectedCharacterRow && mFontTab.CanEditAsset)
					{
						long selectedCharacterColumn = muiSelectedCharacterIndex % charactersPerRow;
						long selectedCharacterStartOffset = selectedCharacterColumn * mFont.BaseCharacterWidth;
						long selectedCharacterStartBoundary = this.mSelectedCharacterInfo.StartOffset;
						long selectedCharacterEndBoundary = this.mSelectedCharacterInfo.EndOffset == 0 ? mFont.BaseCharacterWidth : this.mSelectedCharacterInfo.EndOffset;
						// The start edge is tested first. For a glyph one texel wide, both edges
						// are within reach and the start edge wins.
						if (Math.Abs(_textureHitPoint.X - (selectedCharacterStartOffset + selectedCharacterStartBoundary)) < 2)
						{
							bClickOnDragHandle = true;
							this.mDragPoint = _textureHitPoint;
							// The drag stores the offset and hit point at press time. Each later
							// move adds the horizontal distance travelled since the press to this
							// offset.
							this.miFontDragInitialOffset = selectedCharacterStartBoundary;
							mAction = PaintableTextureAction.Drag;
							this.mbFontDragStartOffset = true;
						}
						else if (Math.Abs(_textureHitPoint.X - (selectedCharacterStartOffset + selectedCharacterEndBoundary)) < 2)
						{
							bClickOnDragHandle = true;
							this.mDragPoint = _textureHitPoint;
							this.miFontDragInitialOffset = selectedCharacterEndBoundary;
							mAction = PaintableTextureAction.Drag;
							this.mbFontDragStartOffset = false;
						}
					}
					
					if (!bClickOnDragHandle)
					{
						// Cells are numbered row by row: row 2, column 3 with 16 cells per row is
						// index 35.
						this.muiSelectedCharacterIndex = (uint)(mouseRow * charactersPerRow + mouseColumn);
						this.mSelectedCharacterInfo = this.mFont.GetCharacterInfoAtIndex(this.muiSelectedCharacterIndex);
						// A cell that has no character info cannot stay selected.
						if (this.mSelectedCharacterInfo == null)
							this.muiSelectedCharacterIndex = uint.MaxValue;
					}
				}
			}
		}

		protected override bool CanPaint()
		{
			// Painting uses the same CanEditAsset check that gates edge dragging.
			return mFontTab.CanEditAsset;
		}

		protected override void OnPaintToolChanged()
		{
			// update selected paint tool in UI
			var buttonFound = mFontTab.PaintToolButtonSet.Buttons.FirstOrDefault(x => (PaintableTexturePaintTool)x.Tag == PaintTool);
			if (buttonFound != null)
				mFontTab.PaintToolButtonSet.SelectedButtonIndex = mFontTab.PaintToolButtonSet.Buttons.IndexOf(buttonFound);
		}

		protected override void OnPaintBrushSizeChanged()
		{
			mFontTab.PaintBrushSizeSlider.Value = (int)this.PaintBrushSize;
		}

		protected override void OnPaintColorChanged()
		{
			mFontTab.PaintColorButton.IconColor = this.PaintColor;
		}

		/// <summary>
		/// Painted rectangles go to the server through the project client and are not applied to
		/// the local texture here.
		/// </summary>
		protected override void OnPaint(Rectangle _targetRect, Color _color)
		{
			mFontTab.ProjectPane.Client.SetTexelRect(mFont.Id, _targetRect, _color);
		}

		protected override void OnPaintData(Rectangle _targetRect, byte[] _pngData)
		{
			// The rectangle's position is narrowed to ushort for the message, and the PNG bytes
			// are passed through unchanged.
			mFontTab.ProjectPane.Client.SetTexelDataRect(mFont.Id, (ushort)_targetRect.X, (ushort)_targetRect.Y, _pngData);
		}
	}
}
