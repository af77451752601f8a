/*
 * Builds the community pane that lists live public projects reported by the master server.
 * Choosing a project type or pressing refresh clears the list, shows a spinning wheel and asks the
 * master client for projects of that type. The reply is cached and rendered. Changing the sort
 * order or the search text only re-sorts and filters that cache, with no new request. Open
 * attaches the pane to the manager's right pane and starts the first fetch, and a shortcut plus
 * the quote key toggles the main menu.
 */
using CraftStudioCommon;
using CraftStudioMasterCommon.Network;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CraftStudio.Panes {
	/// <summary>
	/// Sort keys for the project list; each drop-down item's Tag holds one, and
	/// BuildLiveProjectList throws for any other value.
	/// </summary>
	public enum ProjectOrder {
		OnlineMembers,
		Members,
		Uptime
	}

	class CommunityPane : ManagerPane<UIManager> {
		private Panel				mProjectsPanel;
		private BoxGroup			mProjectsBoxGroup;
		private SpinningWheel		mProjectsSpinningWheel;
		private RadioButtonSet		mProjectTypeButtonSet;
		private DropDownBox			mProjectOrderDropDownBox;
		/// <summary>
		/// Last list received from the server; it stays null until the first reply, which makes
		/// BuildLiveProjectList a no-op before then.
		/// </summary>
		private List<Project.LiveProjectListEntry> mlLiveProjectEntries;
		private EditBox				mSearchEditBox;
		/// <summary>
		/// Trimmed search text; the empty string means no filtering.
		/// </summary>
		private string				mstrSearchFilter = "";

		public CommunityPane( UIManager _manager ) : base( _manager ) {
			Panel communityPanel = new Panel( Screen, Screen.Style.Panel, Screen.Style.PanelCornerSize );
			communityPanel.AnchoredRect = AnchoredRect.CreateFull( 5, 5, 5, 5 );
			base.AddChild( communityPanel );

			Label communityLabel = new Label( Screen, CraftStudio.i18n.Common.Community, Anchor.Center );
			communityLabel.Font = Screen.Style.ExtraLargeFont;
			communityLabel.AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 0, 0, Screen.Style.DefaultButtonHeight );
			communityPanel.AddChild( communityLabel );

			BoxGroup radioBoxGroup = new BoxGroup( Screen, Orientation.Horizontal, 0, Anchor.Start );
			radioBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored( 0, 50, 0, Screen.Style.DefaultButtonHeight );
			communityPanel.AddChild( radioBoxGroup );

			List<Button> lTypeButtons = new List<Button>();
			lTypeButtons.Add( new Button( Screen, CraftStudio.i18n.Common.AllProjects,		null, Anchor.Start, "", ProjectFilter.All ) );
			lTypeButtons.Add( new Button( Screen, CraftStudio.i18n.Common.FeaturedProjects,	null, Anchor.Start, "", ProjectFilter.Featured ) );
			lTypeButtons.Add( new Button( Screen, CraftStudio.i18n.Common.GameProjects,		null, Anchor.Start, "", ProjectFilter.Game ) );
			lTypeButtons.Add( new Button( Screen, CraftStudio.i18n.Common.MovieProjects,	null, Anchor.Start, "", ProjectFilter.Movie ) );

			mProjectTypeButtonSet = new RadioButtonSet( Screen, lTypeButtons, false );
			radioBoxGroup.AddChild( mProjectTypeButtonSet );
			// Each button's Tag carries its ProjectFilter, so picking a type sends a fresh server
			// request rather than filtering the cached list.
			mProjectTypeButtonSet.ClickHandler = ( RadioButtonSet _set, int _iSelectedButtonIndex ) => {
				RefreshLiveProjectList( (ProjectFilter)mProjectTypeButtonSet.Buttons[ _iSelectedButtonIndex ].Tag );
			};

			Button refreshButton = new Button( Screen, CraftStudio.i18n.Common.Refresh );
			// Refresh repeats the request for whichever type button is currently selected.
			refreshButton.ClickHandler = ( Button e ) => { RefreshLiveProjectList( (ProjectFilter)mProjectTypeButtonSet.SelectedButton.Tag ); };
			radioBoxGroup.AddChild( refreshButton );

			Label sortByLabel = new Label( Screen, CraftStudio.i18n.Common.OrderBy, Anchor.Center );
			radioBoxGroup.AddChild( sortByLabel );

			List<DropDownItem> sortEntries = new List<DropDownItem>();
			sortEntries.Add( new DropDownItem( Screen, CraftStudio.i18n.Common.OnlineMembersOrder,	ProjectOrder.OnlineMembers ) );
			sortEntries.Add( new DropDownItem( Screen, CraftStudio.i18n.Common.MembersOrder,		ProjectOrder.Members ) );
			sortEntries.Add( new DropDownItem( Screen, CraftStudio.i18n.Common.UptimeOrder,			ProjectOrder.Uptime ) );

			mProjectOrderDropDownBox = new DropDownBox( Screen, sortEntries );
			radioBoxGroup.AddChild( mProjectOrderDropDownBox );
			// A new order only re-sorts the cached entries; no request is sent.
			mProjectOrderDropDownBox.ChangeHandler = ( DropDownBox _dropDownBox ) => {
				BuildLiveProjectList();
			};

			mProjectsPanel = new Panel( Screen, Manager.ContainerPanelTex, Screen.Style.PanelCornerSize );
			mProjectsPanel.AnchoredRect = AnchoredRect.CreateFull( 0, 90, 0, 0 );
			mProjectsPanel.Padding = new Box( 6 );
			mProjectsPanel.DoClipping = true;
			mProjectsPanel.EnableScrolling = true;
			communityPanel.AddChild( mProjectsPanel );

			mProjectsBoxGroup = new BoxGroup( Screen, Orientation.Vertical, 0, Anchor.Center );
			mProjectsBoxGroup.Padding = new Box( 4 );
			mProjectsPanel.AddChild( mProjectsBoxGroup );

			// Created once and attached to the projects panel only while a request is pending.
			mProjectsSpinningWheel = new SpinningWheel( Screen, Screen.Style.SpinningWheel );

			mSearchEditBox = new EditBox( Screen );
			mSearchEditBox.PlaceholderText = CraftStudio.i18n.Common.FilterByNameOrDescription;
			// The text after the insertion is rebuilt from the current Text and the inserted
			// value, e.g. Text "cra" with "f" inserted at index 3 gives the filter "craf".
			mSearchEditBox.TextInsertedHandler = ( EditBox _editBox, int _iIndex, string _strValue ) => {
				UpdateSearchFilter( _editBox.Text.Insert( _iIndex, _strValue ) );
			};
			// The text after the removal is rebuilt the same way, e.g. Text "craft" with 1
			// character removed at index 4 gives "craf".
			mSearchEditBox.TextRemovedHandler = ( EditBox _editBox, int _iIndex, int _iCount ) => {
				UpdateSearchFilter( _editBox.Text.Remove( _iIndex, _iCount ) );
			};
			radioBoxGroup.AddChild( mSearchEditBox, true );
		}

		/// <summary>
		/// Replaces whatever the right pane shows with this pane, then fetches the list for the
		/// selected type.
		/// </summary>
		public void Open() {
			Manager.RightPane.Clear();
			Manager.RightPane.AddChild( this );

			RefreshLiveProjectList( (ProjectFilter)mProjectTypeButtonSet.SelectedButton.Tag );
		}

		/// <summary>
		/// When the master client is disconnected nothing changes, so the old list stays visible.
		/// Otherwise the visible list is cleared at once, but the cache is only replaced when the
		/// reply reaches OnLiveProjectListReceived.
		/// </summary>
		private void RefreshLiveProjectList( ProjectFilter _filter ) {
			if( Manager.Game.MasterClient.IsConnected ) {
				mProjectsBoxGroup.Clear();

				ShowProjectsSpinningWheel();

				Manager.Game.MasterClient.RequestPublicProjects( _filter, OnLiveProjectListReceived );
			}
		}

		private void ShowProjectsSpinningWheel() {
			// The Parent check keeps a second refresh, started while one is pending, from adding
			// the wheel twice.
			if( mProjectsSpinningWheel.Parent == null ) {
				mProjectsPanel.AddChild( mProjectsSpinningWheel );
			}
		}

		private void HideProjectsSpinningWheel() {
			// Hiding is a no-op when the wheel is not shown.
			if( mProjectsSpinningWheel.Parent != null ) {
				mProjectsSpinningWheel.Reset();
				mProjectsPanel.RemoveChild( mProjectsSpinningWheel );
			}
		}

		/// <summary>
		/// Callback given to RequestPublicProjects. The ticket id is not checked, so whichever
		/// reply arrives replaces the cache.
		/// </summary>
		public void OnLiveProjectListReceived( ushort uiTicketid, List<Project.LiveProjectListEntry> _lEntries ) {
			HideProjectsSpinningWheel();

			mlLiveProjectEntries = _lEntries;

			BuildLiveProjectList();
		}

		private void BuildLiveProjectList() {
			if( mlLiveProjectEntries == null ) {
				return;
			}

			IEnumerable<Project.LiveProjectListEntry> entries;
			// Uptime sorts ascending by LaunchTime, while both member counts sort descending so
			// the largest projects come first.
			switch( (ProjectOrder)mProjectOrderDropDownBox.SelectedItem.Tag ) {
				case ProjectOrder.Uptime:
					entries = mlLiveProjectEntries.OrderBy( x => x.LaunchTime );	//Sort by oldest.
					break;
				case ProjectOrder.Members:
					entries = mlLiveProjectEntries.OrderByDescending( x => x.MemberCount );
					break;
				case ProjectOrder.OnlineMembers:
					entries = mlLiveProjectEntries.OrderByDescending( x => x.OnlineMemberCount );
					break;
				default:
					throw new NotSupportedException();
			}

			// Keeps entries whose name or description contains the text, ignoring case under the
			// current culture; e.g. "cube" matches a name "My Cube Game".
			if( mstrSearchFilter != "" ) {
				entries = entries.Where(
					x =>	x.CachedName.IndexOf( mstrSearchFilter, StringComparison.CurrentCultureIgnoreCase ) != -1 ||
							x.Description.IndexOf( mstrSearchFilter, StringComparison.CurrentCultureIgnoreCase ) != -1
				);
			}

			// The LINQ query is deferred, so sorting and filtering actually run inside this loop.
			mProjectsBoxGroup.Clear();
			int iMatchingEntries = 0;
			foreach( Project.LiveProjectListEntry entry in entries ) {
				mProjectsBoxGroup.AddChild( new Project.ProjectListEntryPanel( entry, Screen, Manager ) );
				iMatchingEntries++;
			}

			// The invalid frame appears only when the cache has entries but none match; an empty
			// server list keeps the normal frame whatever the search text.
			mSearchEditBox.Frame = ( mlLiveProjectEntries.Count > 0 && iMatchingEntries == 0 ) ? Manager.EditBoxInvalidFrame : Screen.Style.EditBoxFrame;
		}

		private void UpdateSearchFilter( string _strText ) {
			// Trimming makes whitespace-only input clear the filter.
			mstrSearchFilter = _strText.Trim();

			BuildLiveProjectList();
		}

		protected override void OnKeyPress( Keys _key ) {
			// Only this combination is intercepted; every other key goes to the base handler.
			if( _key == Keys.OemQuotes && Manager.Game.InputMgr.IsShortcutKeyDown() ) {
				Manager.ToggleMainMenu();
				return;		//Don't call explicit parent function, so this keybind doesn't affect any other behavior.
			}

			base.OnKeyPress( _key );
		}
	}
}
