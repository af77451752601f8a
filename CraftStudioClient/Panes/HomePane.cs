/*
 * Builds the home screen pane with three areas: an account strip (picture, account type, project
 * counts and a premium-purchase button), a grid of link buttons, and a splitter. The splitter's
 * first pane is a library of hard-coded featured games, and its second pane shows the selected
 * game's description beside its downloaded news. Selecting a game updates the title and
 * description and starts a news download keyed by the game's slug. Launching a game plays it
 * unless it is the CraftStudio entry. News goes through one WebClient field whose previous request
 * is cancelled, so only the latest slug fills the panel, with a spinner and status label shown
 * meanwhile. Open refreshes the account display and installs the pane into the manager's right
 * pane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using CraftStudio.i18n;
using CraftStudio.Store;
using CraftStudioMasterCommon;
using CraftStudioMasterCommon.Store;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;

namespace CraftStudio.Panes
{
    class HomePane : ManagerPane<UIManager>
    {
        /// <summary>
        /// Holds the description column, the wooden title panel and the news panel, and is the
        /// splitter's second pane.
        /// </summary>
        Group mGameInfoContainer;
        Panel mNewsPanel;
        BoxGroup mNewsBoxGroup;
        /// <summary>
        /// The status label and spinner below are created once, then attached to and detached from
        /// mNewsPanel as a download starts, fails or returns nothing.
        /// </summary>
        Label mNewsStatusLabel;
        SpinningWheel mNewsSpinningWheel;

        Label mGameTitleLabel;
        RichTextArea mGameInfoTextArea;
        BoxGroup mGameInfoBoxGroup;
        /// <summary>
        /// Shown in the description column only while the CraftStudio entry is selected; the hover
        /// closures in the constructor swap its texture.
        /// </summary>
        Image mSolrenoImage;

        Panel mMePanel;
        Image mAccountTypeIcon;
        Label mAccountTypeLabel;
        Label mAccountDetailsLabel;
        Image mUserPicture;
        /// <summary>
        /// Holds the purchase button; UpdateAccountTypeLabel attaches it to or detaches it from
        /// mMePanel depending on account type.
        /// </summary>
        BoxGroup mPremiumBoxGroup;

        /// <summary>
        /// Built once in the constructor. Index 0 supplies the initial title and description, and
        /// Length feeds the account details text.
        /// </summary>
        GameInfo[] maFeaturedGames;

        /// <summary>
        /// The current news download. ShowGameNews cancels and replaces it, so a late reply for an
        /// older slug arrives with Cancelled set and is ignored.
        /// </summary>
        WebClient mGameNewsClient;

        public HomePane(UIManager _manager): base(_manager)
        {
            // Each entry pairs a slug, used for the news address and for PlayGame, with a display
            // title and a rich-text description. The description is serialized here and
            // deserialized into mGameInfoTextArea whenever the game is selected.
            maFeaturedGames = new GameInfo[]
            {
                new GameInfo("CraftStudio", "CraftStudio", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData("Hey! Welcome to CraftStudio, the cubic cooperative game-making platform that lets you craft your own games together with friends!"),
                    new TextBlockData("Have fun playing and creating and if you like it, tell your friends about it! Thanks :)"),
                    new TextBlockData("— Alex", indentationLevel: 1)
                })),

                new GameInfo("DoomsdayCarrotRampage", "Doomsday Carrot Rampage", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("A top-down survival shooter made by the "),
                        new TextSpan("community-site.example", "http://community-site.example"),
                        new TextSpan(" community in 24h over the first edition of the Chronomaking gamejam."),
                    }),
                })),

                new GameInfo("PorteParLeVent", "Porté par le Vent", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("A flight game created by over 10 people from the community-site.example community over 72 hours "),
                        new TextSpan("for Ludum Dare #24", "http://www.ludumdare.com/compo/ludum-dare-24/?action=preview&uid=6780"),
                        new TextSpan(". The game ranked 4th out of 400 in the Jam category!"),
                    }),
                })),

                new GameInfo("Badass", "Inspector Badass", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("A rogue-like created by "),
                        new TextSpan("Pixel Forge", "http://pixelforge.example/"),
                        new TextSpan(" over 72h "),
                        new TextSpan("for Ludum Dare #29", "http://www.ludumdare.com/compo/ludum-dare-29/?action=preview&uid=6780"),
                        new TextSpan("."),
                    }),
                })),

                new GameInfo("CraftFighter", "CraftFighter", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("A Street Fighter clone set in the Minecraft universe, created by "),
                        new TextSpan("Pixel Forge", "http://pixelforge.example/"),
                        new TextSpan(" to celebrate Minecon 2012! It was downloaded over 160.000 times."),
                    }),
                })),

                new GameInfo("BeachPlease", "Beach, please!", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("Beach, please! is a shooter in which you play as misanthropic dictator who just wants to keep his desert island to himself."),
                    }),
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("Made by 10 people over 72 hours "),
                        new TextSpan("for Ludum Dare #25", "http://www.ludumdare.com/compo/ludum-dare-25/?action=preview&uid=6780"),
                        new TextSpan(". The game ranked #7 in the Fun category (out of 425 entries)!"),
                    })
                })),

                new GameInfo("MineMatcher", "MineMatcher", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("A polished Minecraft-themed match-3 puzzle game created by PlayerOne, Sam Porter and Jo Miles for Minecon 2012."),
                    })
                })),

                new GameInfo("Spherunner", "Spherunner", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("Take control of your sphere and finish all of the fourteen levels. Try to unlock all of the 54 stars in classic mode, or play for fun with the easy version. The game require a mouse to work fine!"),
                    }),
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("Made by "),
                        new TextSpan("Northwind Team (northwind-team.example)", "http://northwind-team.example/"),
                    })
                })),

                new GameInfo("IrishSushiSmuggler", "Irish Sushi Smuggler", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("Place gold to lure the leprechaun towards it and grab all the sushi but be careful not to get caught by the samurai!"),
                    }),
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("Made by "),
                        new TextSpan("PlayerOne", "https://twitter.com/PlayerOne"),
                    })
                })),

                new GameInfo("FoodyFastCoding", "FoodyFast Coding", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("The second-ever game made with CraftStudio by a bunch of cool folks from the "),
                        new TextSpan("community-site.example", "http://community-site.example"),
                        new TextSpan(" community, led by "),
                        new TextSpan("@ModelMaker", "http://modelmaker.example/en/foodyfast-coding-mon-premier-jeu-craftstudio/"),
                        new TextSpan("."),
                    }),
                    new TextBlockData("Your goal is to help Alex progress on CraftStudio by collecting delicious bacon and shandy while avoiding gross vegetables.")
                })),

                new GameInfo("PenguinDash", "Penguin Dash", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("You control a penguin through ice blocks and special blocks that cause various effects. Reach the earth block to win a level but be careful not to fall... ice is slippery!"),
                    }),
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("Made by "),
                        new TextSpan("IceFan", "http://forums.games-portal.example/index.php?threads/penguin-dash.207/"),
                    })
                })),

                new GameInfo("CraftStudioKart", "CraftStudioKart", RichTextSerialization.Serialize(new List<TextBlockData>
                {
                    new TextBlockData(new List<TextSpan>
                    {
                        new TextSpan("The first ever mini-game made with CraftStudio over a week-end."),
                    }),
                })),
            };

            // Declared outside the block below so the image UpdateHandler later in the constructor
            // can poll its IsHovered state every frame.
            Button getPremiumButton;

            {
                mMePanel = new Panel(Screen, Manager.Content.Load<Texture2D>("Sprites/Panels/SimplePanel"), Screen.Style.PanelCornerSize) { AnchoredRect = AnchoredRect.CreateTopAnchored(5, 5, 265, 80) };
                AddChild(mMePanel);

                {
                    // The negative offsets make the frame overhang the panel's top-left corner.
                    // The stretched picture inside starts as the manager's default and is replaced
                    // once Open fetches the user's picture.
                    var imgSurroundPanel = new Panel(Screen, Manager.Content.Load<Texture2D>("Sprites/UserPictures/UserPictureFrame"), 10) { AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-10, -10, 80, 80) };
                    mMePanel.AddChild(imgSurroundPanel);

                    mUserPicture = new Image(Screen, Manager.DefaultUserPicture);
                    mUserPicture.Stretch = true;
                    imgSurroundPanel.AddChild(mUserPicture);

                    mUserPicture.ClickHandler = (Image e) => CraftStudioClient.OpenURL("http://games-portal.example/account");
                }

                // Lays out, left to right, the account type label, its icon and the details label;
                // the details label is appended last, after the username label is placed
                // separately.
                var accountBoxGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Start) { AnchoredRect = AnchoredRect.CreateTopAnchored(65, 0, 5, 20) };
                mMePanel.AddChild(accountBoxGroup);

                mAccountTypeLabel = new Label(Screen, "");
                mAccountTypeLabel.Font = Screen.Style.MediumFont;
                accountBoxGroup.AddChild(mAccountTypeLabel);

                mAccountTypeIcon = new Image(Screen);
                accountBoxGroup.AddChild(mAccountTypeIcon);

                {
                    var label = new Label(Screen, Manager.Game.Authentication.Username) { AnchoredRect = AnchoredRect.CreateTopAnchored(65, 20, 5, 40), Font = Screen.Style.LargeFont };
                    mMePanel.AddChild(label);
                }

                // Formats the featured-game count and the project count into the localized details
                // string; UpdateAccountDetails rebuilds the same text later.
                mAccountDetailsLabel = new Label(Screen, string.Format(Common.AccountDetails, maFeaturedGames.Length, Manager.Game.ProjectEntries.Count)) { Color = Color.Black * 0.5f };
                accountBoxGroup.AddChild(mAccountDetailsLabel);

                {
                    // Uses the screen's default overlays and padding but swaps in premium-specific
                    // frame textures.
                    var style = new Button.ButtonStyle(Screen.Style.ButtonCornerSize,
                        Manager.Content.Load<Texture2D>("Sprites/Home/PremiumButtonFrame"),
                        Manager.Content.Load<Texture2D>("Sprites/Home/PremiumButtonDownFrame"),
                        Screen.Style.ButtonHoverOverlay,
                        Screen.Style.ButtonDownOverlay,
                        Screen.Style.ButtonFocusOverlay,
                        Screen.Style.ButtonVerticalPadding,
                        Screen.Style.ButtonHorizontalPadding);
                    getPremiumButton = new Button(Screen, style, Common.GetPremiumAccount, null, Anchor.Center);
                    getPremiumButton.TextColor = Color.White;
                    getPremiumButton.Padding = new Box(0, 5);
                    getPremiumButton.Font = Manager.Game.MediumBoldFont;
                    getPremiumButton.ClickHandler = (Button e) => CraftStudioClient.OpenURL("http://games-portal.example/purchase");

                    // Anchored to the panel's top-right with negative offsets so the button
                    // overhangs that corner.
                    mPremiumBoxGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.End) { AnchoredRect = AnchoredRect.CreateTopRightAnchored(-10, -10, 200, 40) };
                    mPremiumBoxGroup.AddChild(getPremiumButton);
                    mMePanel.AddChild(mPremiumBoxGroup);
                }
            }

            {
                // All four cells of this 2 by 2 grid get filled: three text link buttons and, in
                // the last cell, a row of three icon-only social buttons with tooltips.
                var navBar = new GridGroup(Screen, 2, 2) { AnchoredRect = AnchoredRect.CreateTopRightAnchored(5, 5, 260, 80) };
                AddChild(navBar);

                var forumsButton = new Button(Screen, Common.ForumsLinkText) { ClickHandler = (Button e) => CraftStudioClient.OpenURL(Common.ForumsAddress) };
                navBar.AddChildAt(forumsButton, 0, 0);

                var blogButton = new Button(Screen, Common.BlogLinkText) { ClickHandler = (Button e) => CraftStudioClient.OpenURL("http://blog.games-maker.example/") };
                navBar.AddChildAt(blogButton, 1, 0);

                var cStudioButton = new Button(Screen, "games-portal.example") { ClickHandler = (Button e) => CraftStudioClient.OpenURL("http://games-portal.example") };
                navBar.AddChildAt(cStudioButton, 0, 1);

                {
                    var boxGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Center);
                    navBar.AddChildAt(boxGroup, 1, 1);
                    {
                        var style = Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Social/Facebook");
                        var toolTip = Common.FacebookPage;
                        var button = new Button(Screen, "", style, Anchor.Center, toolTip) { IconColor = Color.Black * 0.3f, ClickHandler = (Button e) => CraftStudioClient.OpenURL("https://www.facebook.com/ExampleGameMakers") };
                        boxGroup.AddChild(button, true);
                    }
                    {
                        var style = Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Social/Twitter");
                        var toolTip = Common.TwitterPage;
                        var button = new Button(Screen, "", style, Anchor.Center, toolTip) { IconColor = Color.Black * 0.3f, ClickHandler = (Button e) => CraftStudioClient.OpenURL("https://twitter.com/ExampleGameMakers") };
                        boxGroup.AddChild(button, true);
                    }
                    {
                        var style = Manager.Content.Load<Texture2D>("Sprites/Menu/Icons/Social/GooglePlus");
                        var toolTip = Common.GooglePlusPage;
                        var button = new Button(Screen, "", style, Anchor.Center, toolTip) { IconColor = Color.Black * 0.3f, ClickHandler = (Button e) => CraftStudioClient.OpenURL("https://plus.google.com/+ExampleGameMakers") };
                        boxGroup.AddChild(button, true);
                    }
                }
            }

            // Splits the area below the 85-pixel header downward. The featured library starts 200
            // pixels tall and cannot shrink below 140, while the info area keeps at least 200.
            var splitter = new Splitter(Screen, Direction.Down, false) { SplitterOffset = 200, AnchoredRect = AnchoredRect.CreateFull(5, 85, 5, 5) };
            AddChild(splitter);

            {
                var featuredLibrary = new GameLibrary(Screen, Manager, maFeaturedGames);
                featuredLibrary.SelectedHandler = OnGameWidgetClicked;
                featuredLibrary.LaunchHandler = LaunchGameWidget;
                splitter.FirstPane = featuredLibrary;
                splitter.FirstPaneMinSize = 140;

                mGameInfoContainer = new Group(Screen);
                splitter.SecondPane = mGameInfoContainer;
                splitter.SecondPaneMinSize = 200;

                // The description column is about 300 pixels wide, matching the 300 left offset of
                // the news panel so news sits beside it. The 20 top padding plus the 30 top offset
                // keep the text clear of the 60-tall title panel added over it.
                var gameInfoPanel = new Panel(Screen, Manager.ClearPanelTex, Screen.Style.PanelCornerSize) { AnchoredRect = AnchoredRect.CreateLeftAnchored(2, 30, 2, 296), Padding = new Box(20, 6, 6, 6), EnableScrolling = true, DoClipping = true };
                mGameInfoContainer.AddChild(gameInfoPanel);

                // Dynamic height lets the box grow with the description and image so the scrolling
                // panel around it can scroll.
                mGameInfoBoxGroup = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Start) { HasDynamicHeight = true };
                gameInfoPanel.AddChild(mGameInfoBoxGroup);

                {
                    mGameInfoTextArea = new RichTextArea(Screen) { Padding = new Box(10) };
                    mGameInfoBoxGroup.AddChild(mGameInfoTextArea);
                    mGameInfoTextArea.PanelTex = null;
                    mGameInfoTextArea.IsReadOnly = true;
                    // Starts on entry 0's description, matching the "CraftStudio" title label set
                    // below.
                    mGameInfoTextArea.ReplaceContent(RichTextSerialization.Deserialize(mGameInfoTextArea, maFeaturedGames[0].Description));
                }

                var titlePanel = new Panel(Screen, Manager.Content.Load<Texture2D>("Sprites/Panels/WoodenTitlePanel"), Screen.Style.PanelCornerSize) { Padding = new Box(10, 10, 20, 10), AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, 300, 60) };
                mGameInfoContainer.AddChild(titlePanel);

                {
                    mGameTitleLabel = new Label(Screen, "CraftStudio");
                    mGameTitleLabel.Font = Screen.Style.ExtraLargeFont;
                    mGameTitleLabel.OutlineColor = Color.White;
                    mGameTitleLabel.OutlineRadius = 2;
                    titlePanel.AddChild(mGameTitleLabel);
                }

                mNewsPanel = new Panel(Screen, Screen.Style.Panel, Screen.Style.PanelCornerSize) { DoClipping = true, EnableScrolling = true, Padding = new Box(6), AnchoredRect = AnchoredRect.CreateFull(300, 0, 0, 0) };
                mGameInfoContainer.AddChild(mNewsPanel);

                // Not attached here; SetupGameNews adds it to mNewsPanel only once items have been
                // built.
                mNewsBoxGroup = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Start) { Padding = new Box(4) };

                mNewsSpinningWheel = new SpinningWheel(Screen, Screen.Style.SpinningWheel);
                mNewsSpinningWheel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 100, 0, mNewsSpinningWheel.ContentHeight);
                // The label sits 10 pixels under the spinner. For example, with a 32-pixel wheel
                // the label's top is 100 + 32 + 10 = 142.
                mNewsStatusLabel = new Label(Screen, "", Anchor.Center) { WrapText = true, AnchoredRect = AnchoredRect.CreateTopAnchored(0, 100 + mNewsSpinningWheel.ContentHeight + 10, 0, 120) };
                // Must run after the spinner, status label and news box group exist, since
                // ShowGameNews attaches or clears all three.
                ShowGameNews("CraftStudio");

                mSolrenoImage = new Image(Screen, Manager.Content.Load<Texture2D>("Sprites/Home/solreno")) { AnchoredRect = AnchoredRect.CreateTopRightAnchored(10, 0, 160, 155)  };
                mGameInfoBoxGroup.AddChild(mSolrenoImage);

                // Shared by the three closures below. 0 means the default texture, 1 the texture
                // set on mouse enter, and 4 the texture shown while the premium button is hovered.
                // fTimer accumulates elapsed seconds for the timed branch of the update handler.
                int iImageStatus = 0;
                float fTimer = 0;

                mSolrenoImage.MouseEnterHandler = (Image e) => 
                { 
                    mSolrenoImage.Texture = Manager.Content.Load<Texture2D>("Sprites/Home/solrenoHmpf"); 
                    iImageStatus = 1; 
                    fTimer = 0;
                };

                // Restores the default only for states below 3, so leaving the image while state 4
                // is active keeps the premium-hover texture.
                mSolrenoImage.MouseOutHandler = (Image e) => 
                { 
                    if (iImageStatus < 3)
                    {
                        mSolrenoImage.Texture = Manager.Content.Load<Texture2D>("Sprites/Home/solreno"); 
                        iImageStatus = 0;
                        fTimer = 0;
                    }
                };

                // Runs on every update. Hovering the premium button overrides the mouse state and
                // sets 4, and when that hover ends, state 4 falls back to 0. The texture is
                // reloaded only on these transitions, not every frame.
                mSolrenoImage.UpdateHandler = (Image _image, float _fElapsedTime) =>
                {
                    if (!getPremiumButton.IsHovered && iImageStatus == 4)
                    {
                        iImageStatus = 0;
                        mSolrenoImage.Texture = Manager.Content.Load<Texture2D>("Sprites/Home/solreno");
                    }
                    else if (getPremiumButton.IsHovered && iImageStatus != 4)
                    {
                        iImageStatus = 4;
                        mSolrenoImage.Texture = Manager.Content.Load<Texture2D>("Sprites/Home/solrenoGha"); 
                    }
                    else if (iImageStatus == 3)
                    {
                        fTimer += _fElapsedTime;
                        if (fTimer > 1)
                        {
                            iImageStatus = 0;
                            mSolrenoImage.Texture = Manager.Content.Load<Texture2D>("Sprites/Home/solreno");
                        }
                    }
                };

                // Clicking the image starts a fixed game slug through the same PlayGame call used
                // by the library.
                mSolrenoImage.ClickHandler = (Image e) => { Manager.Game.PlayGame("PacMan", "Pac-Man"); };
            }
        }

        public void OnMasterClientConnecting()
        {
        }

        public void OnMasterClientConnected()
        {
            // Re-reads the account type so the label, icon and premium button reflect
            // Authentication at connection time.
            UpdateAccountTypeLabel();
        }

        public void OnMasterClientDisconnected(string _strReason, bool _bWasConnected)
        {
        }

        public void Open()
        {
            string username = Manager.Game.Authentication.Username;
            // Keeps only the text after the first "@", so "abc@def" is looked up as "def". A name
            // without "@" is used whole.
            int atIndex = username.IndexOf("@");
            if (atIndex != -1) username = username.Substring(atIndex + 1);
            // The picture arrives through a callback; a null buffer falls back to the default
            // picture texture instead of decoding.
            UserAccount.GetPicture(username, (byte[] _buffer) =>
            {
                if (_buffer != null) mUserPicture.Texture = Texture2D.FromStream(Manager.Game.GraphicsDevice, new MemoryStream(_buffer));
                else mUserPicture.Texture = Manager.Content.Load<Texture2D>("Sprites/UserPictures/Default");
            });

            // Refreshes both account texts each time the pane opens, so the project count matches
            // the current ProjectEntries.
            UpdateAccountTypeLabel();
            UpdateAccountDetails();

            // Clearing first means the pane replaces whatever the right pane showed rather than
            // stacking beside it.
            Manager.RightPane.Clear();
            Manager.RightPane.AddChild(this);
        }

        void UpdateAccountTypeLabel()
        {
            // Free accounts are presented as Basic, so they get the Basic label, icon and purchase
            // button.
            var accountType = Manager.Game.Authentication.AccountType == UserAccountType.Free ? UserAccountType.Basic : Manager.Game.Authentication.AccountType;
            // Looks up a localized string named after the enum value, e.g. "AccountTypePremium"
            // for a Premium account.
            mAccountTypeLabel.Text = CraftStudio.i18n.Common.ResourceManager.GetString("AccountType" + accountType.ToString(), CraftStudio.i18n.Common.Culture);
            mAccountTypeIcon.Texture = Manager.GetPremiumIconForMember(Manager.Game.Authentication.Username, accountType);

            // Account types not listed in either group leave the purchase button's attachment
            // unchanged.
            switch (accountType)
            {
                case UserAccountType.Basic:
                case UserAccountType.BetaTester:
                    // The Parent checks make repeated calls harmless: the box group is added only
                    // if detached and removed only if attached.
                    if (mPremiumBoxGroup.Parent == null) mMePanel.AddChild(mPremiumBoxGroup);
                    break;

                case UserAccountType.Premium:
                case UserAccountType.Moderator:
                case UserAccountType.Administrator:
                case UserAccountType.Developer:
                case UserAccountType.CSStaff:
                case UserAccountType.OldUser:
                    if (mPremiumBoxGroup.Parent != null) mMePanel.RemoveChild(mPremiumBoxGroup);
                    break;
            }
        }

        public void UpdateAccountDetails()
        {
            mAccountDetailsLabel.Text = string.Format(Common.AccountDetails, maFeaturedGames.Length, Manager.Game.ProjectEntries.Count);
        }

        void OnGameWidgetClicked(GameWidget _gameWidget)
        {
            // Title and description come straight from the clicked widget's GameInfo, replacing
            // whatever the previous selection showed.
            mGameTitleLabel.Text = _gameWidget.GameInfo.Title;
            mGameInfoTextArea.ReplaceContent(RichTextSerialization.Deserialize(mGameInfoTextArea, _gameWidget.GameInfo.Description));

            // The image belongs only to the CraftStudio entry, and the Parent checks avoid double
            // adds or removes on repeated clicks.
            if (_gameWidget.GameInfo.Slug != "CraftStudio")
            {
                if (mSolrenoImage.Parent != null) mGameInfoBoxGroup.RemoveChild(mSolrenoImage);
            }
            else
            {
                if (mSolrenoImage.Parent == null) mGameInfoBoxGroup.AddChild(mSolrenoImage);
            }

            // Each selection restarts the news download, even when the same game is clicked again.
            ShowGameNews(_gameWidget.GameInfo.Slug);
        }

        void LaunchGameWidget(GameWidget _gameWidget)
        {
            // The CraftStudio entry only shows information; every other slug is launched with its
            // title.
            if (_gameWidget.GameInfo.Slug != "CraftStudio") Manager.Game.PlayGame(_gameWidget.GameInfo.Slug, _gameWidget.GameInfo.Title);
        }

        void ShowGameNews(string _strSlug)
        {
            // Cancelling makes the old client's completion handler see Cancelled and return, so it
            // cannot overwrite news for the new slug.
            if (mGameNewsClient != null)
            {
                mGameNewsClient.CancelAsync();
                mGameNewsClient = null;
            }

            mGameNewsClient = new WebClient();
            mGameNewsClient.Encoding = Encoding.UTF8;
            // A null Proxy makes WebClient connect directly instead of using a system proxy, and
            // UTF8 decodes the response text.
            mGameNewsClient.Proxy = null;
            mGameNewsClient.DownloadStringCompleted += (sender, e) =>
            {
                // A cancelled request belongs to an older selection, so the UI is left to the
                // newer request.
                if (e.Cancelled) return;

                // On a network or HTTP error, the spinner is stopped and detached, and the status
                // label, still attached, shows the exception message.
                if (e.Error != null)
                {
                    mNewsSpinningWheel.Reset();
                    mNewsPanel.RemoveChild(mNewsSpinningWheel);
                    mNewsStatusLabel.Text = string.Format(Common.CouldNotDownloadGameNews, e.Error.Message);
                    return;
                }

                List<GameNewsItem> lNewsItems;
                try
                {
                    // The reply must be a JSON array of news items. A parse failure reports
                    // "Invalid JSON" through the same localized message as download errors.
                    lNewsItems = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GameNewsItem>>(e.Result);
                }
                catch
                {
                    mNewsStatusLabel.Text = string.Format(Common.CouldNotDownloadGameNews, "Invalid JSON");
                    return;
                }

                SetupGameNews(lNewsItems);
            };

            // Each game's news lives under its slug on the store host, while the CraftStudio slug
            // uses the site-wide news file.
            Uri uri = new Uri("http://store.games-portal.example/games/" + _strSlug + "/News.json");
            if (_strSlug == "CraftStudio") uri = new Uri("http://store.games-portal.example/News.json");
            mGameNewsClient.DownloadStringAsync(uri);

            // Resets the panel to its loading state right after the request starts: old items are
            // cleared and detached, and the spinner and status label are shown.
            mNewsBoxGroup.Clear();
            mNewsStatusLabel.Text = Common.DownloadingLatestNews;
            if (mNewsBoxGroup.Parent != null) mNewsPanel.RemoveChild(mNewsBoxGroup);
            if (mNewsSpinningWheel.Parent == null) mNewsPanel.AddChild(mNewsSpinningWheel);
            if (mNewsStatusLabel.Parent == null) mNewsPanel.AddChild(mNewsStatusLabel);
        }

        void SetupGameNews(List<GameNewsItem> _lNewsItems)
        {
            // The spinner is reset and detached only if still attached, since the error path may
            // have removed it already.
            if (mNewsSpinningWheel.Parent != null)
            {
                mNewsSpinningWheel.Reset();
                mNewsPanel.RemoveChild(mNewsSpinningWheel);
            }

            mNewsBoxGroup.Clear();

            // An empty list shows a "no news" message in the status label instead of an empty box.
            if (_lNewsItems.Count == 0)
            {
                mNewsStatusLabel.Text = Common.NoNewsToDisplay;
                if (mNewsStatusLabel.Parent == null) mNewsPanel.AddChild(mNewsStatusLabel);
                return;
            }
            // With items to show, the status message is detached so only the list appears.
            if (mNewsStatusLabel.Parent != null) mNewsPanel.RemoveChild(mNewsStatusLabel);

            // Each item becomes a group holding a read-only rich text body, a title panel with a
            // label, and a date badge at the top right.
            foreach (var newsItem in _lNewsItems)
            {
                var newsItemGroup = new Group(Screen);

                {
                    var richTextArea = new RichTextArea(Screen) { PanelTex = Manager.Content.Load<Texture2D>("Sprites/Panels/ClearPanel") };

                    try
                    {
                        // Item text is parsed as Markdown. A parse failure shows a fixed
                        // placeholder for that item without affecting the others.
                        var markdownText = RichTextSerialization.ParseMarkdown(richTextArea, newsItem.Text);
                        richTextArea.ReplaceContent(markdownText);
                    }
                    catch
                    {
                        richTextArea.ReplaceContent(new List<TextBlock> { new TextBlock(richTextArea, "(Error while parsing news item text)") });
                    }

                    richTextArea.IsReadOnly = true;
                    richTextArea.Padding = new Box(20, 15, 15, 15);
                    // The body starts 30 pixels down, under the top of the 50-tall title panel;
                    // its extra top padding keeps text below the title strip.
                    richTextArea.AnchoredRect = AnchoredRect.CreateFull(2, 30, 2, 2);
                    newsItemGroup.AddChild(richTextArea);
                }

                {
                    var newsItemTitlePanel = new Panel(Screen, Manager.Content.Load<Texture2D>("Sprites/Panels/TitlePanel"), 20) { AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 50) };
                    newsItemGroup.AddChild(newsItemTitlePanel);

                    // Leaves 90 pixels on the right so the single-line title does not run under
                    // the 100-wide date badge.
                    var newsItemTitleLabel = new Label(Screen, newsItem.Title, Anchor.Start) { Color = Color.Black * 0.8f, WrapText = false, AnchoredRect = AnchoredRect.CreateTopAnchored(10, 0, 90, 40) };
                    newsItemGroup.AddChild(newsItemTitleLabel);

                    var newsItemDatePanel = new Panel(Screen, Manager.Content.Load<Texture2D>("Sprites/Panels/TitleIndicatorPanel"), 10) { Padding = new Box(5), AnchoredRect = AnchoredRect.CreateTopRightAnchored(5, 5, 100, 30) };
                    newsItemGroup.AddChild(newsItemDatePanel);

                    // The date shows only year, month and day, formatted through the localized
                    // NewsItemDate pattern.
                    var newsItemDateLabel = new Label(Screen, string.Format(Common.NewsItemDate, newsItem.DateTime.Year, newsItem.DateTime.Month, newsItem.DateTime.Day), Anchor.Center) { Color = Color.Black * 0.8f };
                    newsItemDatePanel.AddChild(newsItemDateLabel);
                }

                // Dynamic height lets each item size to its text so the vertical box stacks items
                // by content height.
                newsItemGroup.HasDynamicHeight = true;
                mNewsBoxGroup.AddChild(newsItemGroup);
            }

            // The box group is attached only here, after it is filled, so a pending download never
            // shows partial or stale items.
            if (mNewsBoxGroup.Parent == null) mNewsPanel.AddChild(mNewsBoxGroup);
        }

        protected override void OnKeyPress(Keys _key)
        {
            // Toggle main menu
            if (_key == Keys.OemQuotes && Manager.Game.InputMgr.IsShortcutKeyDown())
            {
                // Returning here keeps the shortcut from also reaching the base handler.
                Manager.ToggleMainMenu();
                return;
            }

            base.OnKeyPress(_key);
        }
    }
}
