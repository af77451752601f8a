/*
 * Shows the store's games as a scrollable grid of fixed 100 by 120 cells, one GameWidget per game,
 * and tracks which widget is selected. A click selects a widget and reports it through
 * SelectedHandler. A click on its play button, or a double click, reports it through
 * LaunchHandler. UpdateContentSize and DoLayout work out the column count the same way, so the
 * scrollable height matches the layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using CraftStudioMasterCommon.Store;

namespace CraftStudio.Store
{
	internal class GameLibrary : Panel
	{
		/// <summary>
		/// Both handlers are invoked without null checks, so they must be set before any widget can
		/// be clicked.
		/// </summary>
		public System.Action<GameWidget>		SelectedHandler;
		public System.Action<GameWidget>		LaunchHandler;
		
		private List<GameWidget>	mlGameWidgets;
		public GameWidget			SelectedGameWidget { get; private set; }
		
		public GameLibrary(Screen _screen, UIManager _manager, IEnumerable<GameInfo> _lGames) : base(_screen, _manager.ClearPanelTex, _screen.Style.PanelCornerSize)
		{
			this.mlGameWidgets = new List<GameWidget>();
			
			foreach (var info in _lGames)
			{
				var widget = new GameWidget(this.Screen, info, info.Slug != "CraftStudio" ? true : false);
				widget.ClickHandler = this.OnGameWidgetClicked;
				widget.DoubleClickHandler = this.OnGameWidgetDoubleClicked;
				this.mlGameWidgets.Add(widget);
				this.AddChild(widget);
			}
			
			// The first game starts selected. First throws on an empty sequence, so the list needs
			// at least one game.
			this.SelectedGameWidget = this.mlGameWidgets.First();
			this.SelectedGameWidget.IsSelected = true;

			this.Padding = new Box(10);
			this.EnableScrolling = true;
			this.DoClipping = true;
		}

		private void OnGameWidgetClicked(GameWidget _widget)
		{
			if (this.SelectedGameWidget != null)
				this.SelectedGameWidget.IsSelected = false;
			this.SelectedGameWidget = _widget;
			this.SelectedGameWidget.IsSelected = true;
			this.SelectedHandler(_widget);
			
			if (_widget.IsPlayButtonHovered == true)
				this.LaunchHandler(_widget);
		}
		
		private void OnGameWidgetDoubleClicked(GameWidget _widget)
		{
			this.LaunchHandler(_widget);
		}
		
		protected override void UpdateContentSize()
		{
			// Skipped while the widget list does not exist yet or the panel has no width.
			if (this.mlGameWidgets == null || this.LayoutRect.Width == 0)
				return;
			
			const int iGameWidth = 100;
			const int iGameHeight = 120;
			
			// A width of 520 with horizontal padding of 20 gives 5 columns, and 12 games give (12
			// / 5 + 1) * 120 = 360 plus the vertical padding.
			int iColumnCount = Math.Max(1, (this.LayoutRect.Width - this.Padding.Horizontal) / iGameWidth);
			this.ContentHeight = (mlGameWidgets.Count / iColumnCount + 1) * iGameHeight + this.Padding.Vertical;
		}

		public override void DoLayout(Rectangle _rect)
		{
			base.DoLayout(_rect);
			
			const int iGameWidth = 100;
			const int iGameHeight = 120;
			
			int iColumnCount = Math.Max(1, (this.LayoutRect.Width - this.Padding.Horizontal) / iGameWidth);
			
			int i = 0;
			foreach (var widget in this.mlGameWidgets)
			{
				// Widget i sits in column i % columns and row i / columns and is shifted up by the
				// scroll offset. With 5 columns, i = 7 lands 200 right and 120 down.
				widget.DoLayout(new Rectangle(this.LayoutRect.X + this.Padding.Left + i % iColumnCount * iGameWidth, this.LayoutRect.Y + this.Padding.Top + (i / iColumnCount) * iGameHeight - (int)this.Scrollbar.LerpOffset, iGameWidth, iGameHeight));
				i++;
			}
		}
	}
}
