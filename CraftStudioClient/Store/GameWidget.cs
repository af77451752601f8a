/*
 * A store tile for one game. It draws the game's icon inside a frame that changes with selection
 * or hover, and the title label below. When launching is allowed and the pointer is over the tile,
 * it also draws a play button centred on the icon. Mouse-move tracks whether the pointer is on
 * that button, so handlers can read IsPlayButtonHovered. A primary-button press takes focus,
 * release invokes ClickHandler, and a double-click invokes DoubleClickHandler.
 */
using System;
using CraftStudioMasterCommon.Store;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.UI;

namespace CraftStudio.Store {
	internal class GameWidget : Widget {
		public readonly GameInfo GameInfo;
		
		private Texture2D mGameIcon;
		private Texture2D mFrame;
		private Texture2D mFrameHovered;
		private Texture2D mFrameSelected;
		private Texture2D mPlayButtonTex;

		private Label mTitleLabel;
		private Tooltip mTooltip;

		public Action<GameWidget> ClickHandler;
		public Action<GameWidget> DoubleClickHandler;
		public bool IsPlayButtonHovered { get; private set; }

		public bool IsSelected;
		/// <summary>
		/// Gates both play-button hover detection and play-button drawing.
		/// </summary>
		private bool mbCanLaunch;

		public GameWidget(Screen _screen, GameInfo _info, bool _bCanLaunch = true)
			: base(_screen) {
			GameInfo = _info;

			// Any exception while loading the game-specific icon falls back to the default icon.
			try {
				mGameIcon = Screen.Game.Content.Load<Texture2D>("Sprites/Games/" + GameInfo.Slug + "Icon");
			} catch {
				mGameIcon = Screen.Game.Content.Load<Texture2D>("Sprites/Games/DefaultIcon");
			}

			mFrame = Screen.Game.Content.Load<Texture2D>("Sprites/Games/IconFrame");
			mFrameHovered = Screen.Game.Content.Load<Texture2D>("Sprites/Games/IconFrameHovered");
			mFrameSelected = Screen.Game.Content.Load<Texture2D>("Sprites/Games/IconFrameSelected");

			mTitleLabel = new Label(Screen, GameInfo.Title) {
				Padding = new Box(5), Font = Screen.Style.SmallFont, Parent = this
			};
			mTooltip = new Tooltip(Screen, GameInfo.Title);

			mPlayButtonTex = Screen.Game.Content.Load<Texture2D>("Sprites/Icons/LaunchGame");
			mbCanLaunch = _bCanLaunch;
		}

		public override void DoLayout(Rectangle _rect) {
			base.DoLayout(_rect);

			// The title sits 90 px below the top, 30 px high, across the full width.
			mTitleLabel.DoLayout(new Rectangle(LayoutRect.X, LayoutRect.Y + 90, LayoutRect.Width, 30));

			// The hit box covers the whole layout rectangle, title included.
			HitBox = LayoutRect;
		}

		public override void Update(float _fElapsedTime) {
			// The tooltip's display timer runs only while the tile is hovered.
			mTooltip.EnableDisplayTimer = IsHovered;
			mTooltip.Update(_fElapsedTime);
		}

		public override void OnMouseEnter(Point _hitPoint) {
			Screen.Game.SetCursor(MouseCursor.Hand);
			base.OnMouseEnter(_hitPoint);
		}

		public override void OnMouseOut(Point _hitPoint) {
			Screen.Game.SetCursor(MouseCursor.Default);
			base.OnMouseOut(_hitPoint);
		}

		protected override bool OnMouseDown(Point _hitPoint, int _iButton) {
			// Non-primary buttons return false and are left unhandled here.
			if (_iButton != Screen.Game.InputMgr.PrimaryMouseButton) {
				return false;
			}

			Screen.Focus(this);

			return true;
		}

		public override void OnMouseMove(Point _hitPoint) {
			// Matches the rectangle Draw uses: centred horizontally and vertically on the icon,
			// which is drawn 10 px from the top. For an icon 64 high and a button 32 high, the
			// button top is Top + 10 + 32 - 16 = Top + 26.
			var playButtonRect = new Rectangle(
				LayoutRect.Center.X - mPlayButtonTex.Width / 2,
				LayoutRect.Top + 10 + mGameIcon.Height / 2 - mPlayButtonTex.Height / 2, mPlayButtonTex.Width,
				mPlayButtonTex.Height);

			IsPlayButtonHovered = mbCanLaunch && playButtonRect.Contains(_hitPoint);
		}

		protected override void OnMouseUp(Point _hitPoint, int _iButton) {
			if (_iButton != Screen.Game.InputMgr.PrimaryMouseButton) {
				return;
			}

			if (ClickHandler != null) {
				ClickHandler(this);
			}
		}

		protected override bool OnMouseDoubleClick(Point _hitPoint) {
			if (DoubleClickHandler != null) {
				DoubleClickHandler(this);
				return true;
			}
			// Without a handler the double-click is reported as unhandled.
			return false;
		}

		public override void Draw() {
			var iconFrame = mFrame;
			// The selected frame takes precedence over the hovered frame.
			if (IsSelected) {
				iconFrame = mFrameSelected;
			} else if (IsHovered) {
				iconFrame = mFrameHovered;
			}

			Screen.Game.SpriteBatch.Draw(mGameIcon, 
				new Vector2(LayoutRect.X + 10, LayoutRect.Y + 10), Color.White);
			Screen.Game.SpriteBatch.Draw(iconFrame, 
				new Vector2(LayoutRect.X, LayoutRect.Y), Color.White);

			if (mbCanLaunch && IsHovered) {
				// The button is drawn at 60% unless the pointer is directly on it.
				var buttonColor = Color.White * (IsPlayButtonHovered ? 1f : 0.6f);
				Screen.Game.SpriteBatch.Draw(mPlayButtonTex,
					new Vector2(LayoutRect.Center.X - mPlayButtonTex.Width / 2,
						LayoutRect.Top + 10 + mGameIcon.Height / 2 - mPlayButtonTex.Height / 2), buttonColor);
			}

			mTitleLabel.Draw();
		}

		protected override void DrawHovered() {
			mTooltip.Draw();
		}
	}
}
