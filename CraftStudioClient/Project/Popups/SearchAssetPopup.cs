/*
 * Popup that finds project assets by name and opens the chosen one in a tab. Open copies every
 * untrashed asset entry into a cache, and each keystroke reruns DoSearch, which fills the match
 * set that DisplayEntries draws as list rows. The footer's open button and error label follow the
 * selected row through UpdateOpenButton. The On... handlers keep the cache and matches in step
 * with project changes, but only while the popup is on the popup stack; otherwise they do nothing
 * and the next Open rebuilds the cache.
 */
using CraftStudio.Panes;
using CraftStudioCommon;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CraftStudio.Project.Popups
{
    class SearchAssetPopup : Popup<UIManager>
    {
        /// <summary>
        /// Once the match count reaches this value, no rows are drawn: 199 matches are listed,
        /// while 200 only show the refine-search warning.
        /// </summary>
        private const int siMaxDisplayedAssets = 200;
        private const int siIndicatorFrameCornerSize = 5;

        private Label mSearchWarningLabel;
        private Label mOpenErrorLabel;
        private EditBox mSearchEditBox;
        private ListView mAssetListView;
        private BoxGroup mActionsGroup;
        private Button mOpenButton;

        /// <summary>
        /// Every untrashed asset entry keyed by id; the pool each search scans.
        /// </summary>
        private Dictionary<UInt16, ProjectAssetEntry> maCachedProjectEntries;
        /// <summary>
        /// Entries from the cache whose names contain the search text; the only source of list
        /// rows.
        /// </summary>
        private Dictionary<UInt16, ProjectAssetEntry> maDisplayedProjectEntries;

        private Texture2D mIndicatorFrame;

        public ProjectPane ProjectPane { get; private set; }

        public SearchAssetPopup(ProjectPane _projectPane)
            : base(_projectPane.Manager)
        {
            ProjectPane = _projectPane;

            AnchoredRect.Width = 850;
            AnchoredRect.Height = 500;

            maCachedProjectEntries = new Dictionary<UInt16, ProjectAssetEntry>();
            maDisplayedProjectEntries = new Dictionary<UInt16, ProjectAssetEntry>();

            Label lTitleLabel = new Label(Screen, i18n.Common.SearchAssetPopupTitle, Anchor.Start);
            lTitleLabel.Font = Screen.Style.LargeFont;
            lTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            AddChild(lTitleLabel);

            mSearchEditBox = new EditBox(Screen);
            mSearchEditBox.AnchoredRect = AnchoredRect.CreateTopAnchored(0, Screen.Style.DefaultButtonHeight + 10, 0, Screen.Style.DefaultButtonHeight);
            AddChild(mSearchEditBox);
            // The search string is built by applying the insertion to the current Text, so Text
            // "tre" with "e" inserted at index 3 searches "tree".
            mSearchEditBox.TextInsertedHandler = (_editBox, _iIndex, _strValue) =>
            {
                DoSearch(mSearchEditBox.Text.Insert(_iIndex, _strValue));
            };
            // The removal is applied to the current Text in the same way, so deleting 1 character
            // at index 3 of "tree" searches "tre".
            mSearchEditBox.TextRemovedHandler = (_editBox, _iIndex, _iCount) =>
            {
                DoSearch(mSearchEditBox.Text.Remove(_iIndex, _iCount));
            };
            mSearchEditBox.ValidateHandler = e =>
            {
                OpenAsset();
            };

            mOpenErrorLabel = new Label(Screen, "", Anchor.Start);
            mOpenErrorLabel.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(0, 0, 500, Screen.Style.DefaultButtonHeight);
            mOpenErrorLabel.Text = "";
            AddChild(mOpenErrorLabel);

            mAssetListView = new ListView(Screen);
            // The list fills the space between the search box and the footer row.
            mAssetListView.AnchoredRect = AnchoredRect.CreateFull(0, Screen.Style.DefaultButtonHeight * 2 + 10, 0, Screen.Style.DefaultButtonHeight + 10);
            AddChild(mAssetListView);
            mAssetListView.AddColumn("Asset name", 300, Anchor.Start);
            mAssetListView.AddColumn("Parent Id", 360, Anchor.Start);
            mAssetListView.AddColumn("Type", 130, Anchor.End);
            mAssetListView.DisplayColumnHeaders = false;
            mAssetListView.MergeColumns = true;
            mAssetListView.TextColor = Manager.Game.UIStyle.DefaultTextColor;
            // Changing the selection refreshes the footer, because opening depends on the selected
            // asset's type.
            mAssetListView.SelectHandler = e =>
            {
                UpdateOpenButton();
            };
            mAssetListView.ValidateHandler = e =>
            {
                OpenAsset();
            };

            mIndicatorFrame = ProjectPane.Manager.Content.Load<Texture2D>("Sprites/Menu/IndicatorFrame");

            mSearchWarningLabel = new Label(Screen, "", Anchor.Center);
            mSearchWarningLabel.AnchoredRect = AnchoredRect.CreateCentered(700, Screen.Style.DefaultButtonHeight);
            AddChild(mSearchWarningLabel);

            mActionsGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.End);
            mActionsGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
            AddChild(mActionsGroup);

            // Not added to the actions group here; ShowOpenButton inserts it at index 0, before
            // Close, only while an openable asset is selected.
            mOpenButton = new Button(Screen, i18n.Common.OpenAsset);
            mOpenButton.ClickHandler = e =>
            {
                OpenAsset();
            };

            Button lCloseButton = new Button(Screen, i18n.Common.Close);
            lCloseButton.ClickHandler = e =>
            {
                Dismiss();
            };
            mActionsGroup.AddChild(lCloseButton);
        }

        /// <summary>
        /// Rebuilds the cache from the project each time the popup is shown, keeps the previous
        /// search text and reruns it, then pushes the popup and focuses its first focusable child.
        /// </summary>
        public void Open()
        {
            mAssetListView.Rows.Clear();
            maCachedProjectEntries.Clear();

            foreach (KeyValuePair<UInt16, ProjectEntry> lEntry in ProjectPane.Project.EntriesById)
            {
                ProjectAssetEntry lAssetEntry = lEntry.Value as ProjectAssetEntry;

                // Only entries that are ProjectAssetEntry and not trashed can be searched; other
                // entry kinds fail the cast and are skipped.
                if(lAssetEntry != null && !lAssetEntry.IsTrashed)
                {
                    maCachedProjectEntries.Add(lEntry.Key, lAssetEntry);
                }
            }

            // With no text, the list is emptied and the three-letter prompt is shown. Otherwise
            // the old text is searched again and fully selected, so typing replaces it.
            if(mSearchEditBox.Text == "")
            {
                maDisplayedProjectEntries.Clear();
                mSearchWarningLabel.Text = i18n.Common.AtLeastThreeLetterSearch;
            }
            else if(mSearchEditBox.Text != "")
            {
                DoSearch(mSearchEditBox.Text);
                mSearchEditBox.SelectAll();
            }

            DisplayEntries();

            Manager.PushPopup(this);
            Screen.Focus(GetFirstFocusableDescendant(Direction.Down));
        }

        /// <summary>
        /// True only while this popup is on the manager's popup stack; every change handler checks
        /// it first.
        /// </summary>
        private bool IsOpen
        {
            get { return Manager.PopupStack.Contains(this); }
        }

        /// <summary>
        /// Rebuilds all rows from the match set, one per entry with its name, parent path and type,
        /// and stores the entry in the row's Tag for later opening. The row order follows the
        /// dictionary's enumeration order.
        /// </summary>
        private void DisplayEntries()
        {
            mAssetListView.Rows.Clear();

            if (maDisplayedProjectEntries.Count < siMaxDisplayedAssets)
            {
                foreach (KeyValuePair<UInt16, ProjectAssetEntry> lEntry in maDisplayedProjectEntries)
                {
                    // An indicator is built for every row, but it is only attached to the first
                    // cell when the entry is locked.
                    ListViewCellIndicator lLockIndicator = new ListViewCellIndicator(Screen, "", ProjectPane.Manager.LockIcon);
                    lLockIndicator.Frame = mIndicatorFrame;
                    lLockIndicator.FrameCornerSize = siIndicatorFrameCornerSize;

                    mAssetListView.Rows.Add(new ListViewRow(new ListViewCell[] 
                    {  
                        new ListViewTextCell(mAssetListView, lEntry.Value.Name),
                        new ListViewTextCell(mAssetListView, DisplayParentFolder(lEntry.Value)),
                        new ListViewTextCell(mAssetListView, lEntry.Value.Type.ToString()) 
                    }, 
                    lEntry.Value));

                    if (lEntry.Value.IsLocked)
                    {
                        mAssetListView.Rows.Last().Cells[0].Indicators.Insert(0, lLockIndicator);
                    }
                }

                // Selecting and focusing the first row lets Enter open it right away and sets the
                // footer to match that entry.
                if (mAssetListView.Rows.Count != 0)
                {
                    mAssetListView.SelectedRow = mAssetListView.FocusedRow = mAssetListView.Rows[0];
                    UpdateOpenButton();
                }
            }
            else
            {
                // Rows were already cleared above, so a too-broad search shows only this warning.
                mSearchWarningLabel.Text = i18n.Common.RefineAssetSearchCriteria;
            }
        }

        /// <summary>
        /// Builds the folder path by walking ParentId links until 65535, which ends the walk as
        /// having no parent. An asset in folder B inside folder A starts with "B", then inserts
        /// "A/" to give "A/B"; a top-level asset gives "". Every parent id on the chain must exist
        /// in EntriesById, or the lookup throws KeyNotFoundException.
        /// </summary>
        private string DisplayParentFolder(ProjectEntry _entry)
        {
            if (_entry.ParentId == 65535)
            {
                return "";
            }
            _entry = ProjectPane.Project.EntriesById[_entry.ParentId];
            StringBuilder lStrBuilder = new StringBuilder(_entry.Name);

            while (_entry.ParentId != 65535)
            {
                _entry = ProjectPane.Project.EntriesById[_entry.ParentId];
                lStrBuilder.Insert(0, _entry.Name + "/");
            }
            return lStrBuilder.ToString();
        }

        /// <summary>
        /// Sound and Database assets cannot be opened from here: the button is hidden and an error
        /// is shown. Any other type shows the button, and no selection clears the footer.
        /// </summary>
        private void UpdateOpenButton()
        {
            ProjectAssetEntry lAssetEntry = null;
            if(mAssetListView.SelectedRow != null)
            {
                // The Tag was set to the ProjectAssetEntry when the row was built in
                // DisplayEntries.
                lAssetEntry = (ProjectAssetEntry)mAssetListView.SelectedRow.Tag;
            }
            if(lAssetEntry == null)
            {
                ResetFooter();
                return;
            }
            
            if (lAssetEntry.Type == ProjectEntryType.Sound || lAssetEntry.Type == ProjectEntryType.Database)
            {
                HideOpenButton();
                mOpenErrorLabel.Text = i18n.Common.AssetCannotBeOpened;
            }
            else
            {
                ShowOpenButton();
                mOpenErrorLabel.Text = "";
            }
        }

        private void ShowOpenButton()
        {
            // The Parent check keeps the button from being added twice.
            if (mOpenButton.Parent == null)
            {
                mActionsGroup.AddChild(mOpenButton, 0);
            }
        }

        private void HideOpenButton()
        {
            // The Parent check avoids removing a button that is not in the group.
            if (mOpenButton.Parent != null)
            {
                mActionsGroup.RemoveChild(mOpenButton);
            }
        }

        private void ResetFooter()
        {
            HideOpenButton();
            mOpenErrorLabel.Text = "";
        }

        /// <summary>
        /// Clears the matches, then keeps cached entries whose names contain the text as a
        /// case-insensitive substring under the current culture, so "tre" matches "Street". Text
        /// shorter than three characters matches nothing and shows the prompt. The list is redrawn
        /// in every case.
        /// </summary>
        private void DoSearch(string _strText)
        {
            maDisplayedProjectEntries.Clear();
            mSearchWarningLabel.Text = "";
            

            if (_strText.Length >= 3)
            {
                foreach (KeyValuePair<UInt16, ProjectAssetEntry> lEntry in maCachedProjectEntries)
                {
                    if (lEntry.Value.Name.IndexOf(_strText, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        maDisplayedProjectEntries.Add(lEntry.Key, lEntry.Value);
                    }
                }

                // A valid search with no hits leaves no selection, so the footer is reset.
                if (maDisplayedProjectEntries.Count == 0)
                {
                    mSearchWarningLabel.Text = i18n.Common.AssetCriteriaMismatch;
                    ResetFooter();
                }
            }
            else
            {
                mSearchWarningLabel.Text = i18n.Common.AtLeastThreeLetterSearch;
                ResetFooter();                
            }
            
            DisplayEntries();  
        }

        /// <summary>
        /// Applies the same type rule as UpdateOpenButton. It opens the tab and then closes the
        /// popup, and does nothing when there is no selection or the type cannot be opened.
        /// </summary>
        private void OpenAsset()
        {
            if (mAssetListView.SelectedRow != null)
            {
                ProjectAssetEntry lAssetEntry = (ProjectAssetEntry)mAssetListView.SelectedRow.Tag;
                if (lAssetEntry.Type != ProjectEntryType.Sound && lAssetEntry.Type != ProjectEntryType.Database)
                {
                    ProjectPane.OpenAssetTab(lAssetEntry);
                    Close();
                }
            }
        }

        /// <summary>
        /// Replaces the cache with the received list, keyed by each entry's own Id, and reruns the
        /// current search so the rows match the new list.
        /// </summary>
        public void OnProjectEntryListReceived(List<ProjectEntry> _lProjectEntries)
        {
            if (!IsOpen)
            {
                return;
            }
            mAssetListView.Rows.Clear();
            maCachedProjectEntries.Clear();

            foreach(ProjectEntry lEntry in _lProjectEntries)
            {
                ProjectAssetEntry lAssetEntry = lEntry as ProjectAssetEntry;

                if (lAssetEntry != null && !lAssetEntry.IsTrashed)
                {
                    maCachedProjectEntries.Add(lAssetEntry.Id, lAssetEntry);
                }
            }

            DoSearch(mSearchEditBox.Text);
        }

        /// <summary>
        /// Returns false only when the popup is closed, and true otherwise, even for entries that
        /// are not assets. Dictionary.Add throws if the id is already cached. The name test has no
        /// three-letter minimum, and IndexOf with an empty string returns 0, so with empty search
        /// text every added asset is listed.
        /// </summary>
        public bool OnProjectEntryAdded(ProjectEntry _projectEntry)
        {
            if (!IsOpen)
            {
                return false;
            }
            ProjectAssetEntry lAssetEntry = _projectEntry as ProjectAssetEntry;

            if (lAssetEntry != null)
            {
                maCachedProjectEntries.Add(lAssetEntry.Id, lAssetEntry);
                if (lAssetEntry.Name.IndexOf(mSearchEditBox.Text, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    maDisplayedProjectEntries.Add(lAssetEntry.Id, lAssetEntry);
                    DisplayEntries();
                }
            }

            return true;
        }

        /// <summary>
        /// Renames the cached entry, then handles three cases: a newly matching entry is added to
        /// the matches, a still-matching entry is redrawn, and an entry that no longer matches is
        /// dropped. An entry that did not match before and still does not only has its name
        /// updated.
        /// </summary>
        public void OnProjectEntryNameChanged(UInt16 _uiEntryId, string _strName)
        {
            if (!IsOpen)
            {
                return;
            }
            if (maCachedProjectEntries.ContainsKey(_uiEntryId))
            {
                maCachedProjectEntries[_uiEntryId].Name = _strName;

                if (!maDisplayedProjectEntries.ContainsKey(_uiEntryId) && _strName.IndexOf(mSearchEditBox.Text, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    maDisplayedProjectEntries.Add(_uiEntryId, maCachedProjectEntries[_uiEntryId]);
                    DisplayEntries();
                }
                else if (maDisplayedProjectEntries.ContainsKey(_uiEntryId) && _strName.IndexOf(mSearchEditBox.Text, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    maDisplayedProjectEntries[_uiEntryId].Name = _strName;
                    DisplayEntries();
                }
                else if (maDisplayedProjectEntries.ContainsKey(_uiEntryId) && _strName.IndexOf(mSearchEditBox.Text, StringComparison.CurrentCultureIgnoreCase) == -1)
                {
                    maDisplayedProjectEntries.Remove(_uiEntryId);
                    DisplayEntries();
                }
            }
        }

        /// <summary>
        /// The parent path is computed when rows are drawn, so only a displayed entry needs a
        /// redraw after it moves.
        /// </summary>
        public void OnProjectEntryParentChanged(UInt16 _uiEntryId, UInt16 _uiParentEntryId, UInt16 _uiInsertIndex)
        {
            if (!IsOpen)
            {
                return;
            }
            if (maCachedProjectEntries.ContainsKey(_uiEntryId))
            {
                maCachedProjectEntries[_uiEntryId].ParentId = _uiParentEntryId;

                if (maDisplayedProjectEntries.ContainsKey(_uiEntryId))
                {
                    maDisplayedProjectEntries[_uiEntryId].ParentId = _uiParentEntryId;
                    DisplayEntries();
                }
            }
        }

        /// <summary>
        /// Removes the entry from both sets and redraws only if it was visible.
        /// </summary>
        public void OnProjectEntryTrashed(UInt16 _uiEntryId)
        {
            if (!IsOpen)
            {
                return;
            }
            if(maCachedProjectEntries.ContainsKey(_uiEntryId))
            {
                maCachedProjectEntries.Remove(_uiEntryId);

                if(maDisplayedProjectEntries.ContainsKey(_uiEntryId))
                {
                    maDisplayedProjectEntries.Remove(_uiEntryId);
                    DisplayEntries();
                }
            }
        }

        /// <summary>
        /// Looks the entry up in the project again and sends it through the add path, which runs
        /// the name test.
        /// </summary>
        public void OnAssetUntrashed(UInt16 _uiAssetId)
        {
            if (!IsOpen)
            {
                return;
            }
            ProjectEntry lProjectEntry;
            if (!ProjectPane.Project.EntriesById.TryGetValue(_uiAssetId, out lProjectEntry))
            {
                return;
            }
            OnProjectEntryAdded(lProjectEntry);
        }

        /// <summary>
        /// A deleted entry is removed exactly as a trashed one is.
        /// </summary>
        public void OnProjectEntryDeleted(UInt16 _uiEntryId)
        {
            OnProjectEntryTrashed(_uiEntryId);
        }

        /// <summary>
        /// Stores the new lock state and redraws a displayed entry, so its lock icon appears or
        /// disappears.
        /// </summary>
        public void OnProjectEntryLockUpdated(UInt16 _uiEntryId, bool _bIsLocked)
        {
            if (!IsOpen)
            {
                return;
            }
            if (maCachedProjectEntries.ContainsKey(_uiEntryId))
            {
                maCachedProjectEntries[_uiEntryId].IsLocked = _bIsLocked;

                if (maDisplayedProjectEntries.ContainsKey(_uiEntryId))
                {
                    maDisplayedProjectEntries[_uiEntryId].IsLocked = _bIsLocked;
                    DisplayEntries();
                }
            }
        }
    }
}
