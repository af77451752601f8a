/*
 * Shows a welcome popup with localized text, a "create first project" button, a skip button and an
 * animated 3D model preview on its left. The create button dismisses the popup, shows a
 * "connecting" message and connects the query client to the local machine; a successful connection
 * opens a project-creation popup, while cancel, back or disconnection resets the client and brings
 * the welcome popup back through Open. The constructor loads the model and five animations from
 * files under the client path. A per-frame viewport handler moves one shared timeline forward and
 * uses it to schedule the clips, ending in a dance with a rotating camera after 20 seconds. Open
 * sets the playback the handler reads, and it resets the timeline and camera, so it is the entry
 * point for showing the popup.
 */
#region Using Directives

using System;
using System.IO;
using CraftStudio.Project;
using CraftStudio.Render.Camera;
using CraftStudio.Render.Model;




using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;

#endregion
namespace CraftStudio.Popups
{
	internal class WelcomePopup : Popup<UIManager>
	{

		#region Constructor

		public WelcomePopup(UIManager _manager) : base(_manager)
		{
			AnchoredRect.Width = 850;
			AnchoredRect.Height = 400;

			// Create and add a title.
			Label title = new Label(Screen, i18n.Common.WelcomeToCraftStudio);
			title.Font = Screen.Style.LargeFont;
			title.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, Screen.Style.DefaultButtonHeight);
			AddChild(title);

			var groupRight = new BoxGroup(Screen, Orientation.Vertical, 0, Anchor.Top) ;
			// The 250 left offset matches the view panel's width, and the top and bottom offsets
			// leave room for the title and the button row.
			groupRight.AnchoredRect = AnchoredRect.CreateFull(250, Screen.Style.DefaultButtonHeight + 10, 0, Screen.Style.DefaultButtonHeight + 10);
			AddChild(groupRight);

			// Create and add welcome text.
			Label welcomeText = new Label(Screen, i18n.Common.WelcomeText);
			welcomeText.WrapText = true;
			welcomeText.Padding = new NuclearWinter.UI.Box(10);
            welcomeText.Font = Screen.Style.ParagraphFont;
            groupRight.AddChild(welcomeText);

			// Add the 'next' and 'skip' buttons.
			BoxGroup nextGroup = new BoxGroup(Screen, Orientation.Horizontal, 0, Anchor.Bottom);
			// Starts at x = 250 so the buttons sit to the right of the view panel rather than
			// under it.
			nextGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(250, 0, 0, Screen.Style.DefaultButtonHeight);
			AddChild(nextGroup);

			this.mNextButton = new Button(Screen, i18n.Common.CreateFirstProject)
			{
				ClickHandler = e =>
				{
					// The welcome popup leaves the stack here, so every failure or back path below
					// has to reopen it through Open.
					Dismiss();

					// Show the 'create project' popup.
					var createProjectPopup = new CreateProjectPopup(this.Manager, i18n.Common.CreateFirstProject, string.Format(i18n.Common.MyFirstProject, this.Manager.Game.Authentication.Username));

					// The new entry goes into the list, the GUID lookup and the main menu.
					// Resetting the client then ends the connection that was only needed for
					// creation.
					createProjectPopup.ProjectCreatedHandler = (_entry) =>
					{
						this.Manager.Game.ProjectEntries.Add(_entry);
						this.Manager.Game.ProjectEntriesByGuid[_entry.Address.ProjectGUID] = _entry;
						this.Manager.MainMenu.AppendProjectEntry(_entry);

						this.Manager.QueryClient.Reset();
					};

					createProjectPopup.BackHandler = () =>
					{
						this.Manager.QueryClient.Reset();
						this.Open();
					};

					// The cancel callback drops the pending connection and returns to the welcome
					// popup.
					this.Manager.MessagePopup.Setup(i18n.Common.ConnectingToServer, "", i18n.Common.Cancel, true, () =>
					{
						this.Manager.QueryClient.Reset();
						this.Open();
					});
					this.Manager.MessagePopup.Open(600, 300);

					// Both handlers are set before Connect is called, so they are in place for
					// whatever the connection attempt reports.
					this.Manager.QueryClient.ConnectedHandler = (_bIsServerAdministrator) =>
					{
						this.Manager.MessagePopup.Close();

						createProjectPopup.Open();
					};

					this.Manager.QueryClient.DisconnectedHandler = (_strReason, _bIsReachable) =>
					{
						this.Manager.QueryClient.Reset();

						// Only whichever of the two popups is topmost gets closed. The error
						// message then replaces it, and closing that message reopens the welcome
						// popup.
						if (this.Manager.TopMostPopup == createProjectPopup)
						{
							createProjectPopup.Close();
						}
						else if (this.Manager.TopMostPopup == this.Manager.MessagePopup)
						{
							this.Manager.MessagePopup.Close();
						}

						this.Manager.MessagePopup.Setup(i18n.Common.CouldNotConnectToServer, string.Format(i18n.Common.Reason, _strReason), i18n.Common.Close, false, () =>
						{
							Open();
						});
						this.Manager.MessagePopup.Open(600, 300);
					};

					this.Manager.QueryClient.Connect("127.0.0.1", 4232);
				}
			};
			nextGroup.AddChild(this.mNextButton);

			Button skipButton = new Button(Screen, i18n.Common.Skip)
			{
				ClickHandler = e =>
				{
					Dismiss();
				}
			};
			nextGroup.AddChild(skipButton);

			// Add the view panel.
			var viewPanel = CreateViewPanel();

			viewPanel.Padding = new Box(10);
			// Left-anchored column 250 wide, starting 50 below the top to clear the title.
			viewPanel.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 50, 0, 250);
		
			AddChild(viewPanel);
		}
		#endregion

		#region Methods

		/// <summary>
		/// Creates the panel that displays the intro model, animated.
		/// </summary>
		Panel CreateViewPanel()
		{
			Panel viewPanel = new Panel(Screen, this.Manager.ViewPanelTex, Screen.Style.PanelCornerSize);

			// Load model and texture.
			CraftStudioCommon.ProjectData.Model pirateModel;
			// Nothing here catches I/O errors, so a missing or unreadable content file throws out
			// of the constructor.
			using (Stream stream = File.OpenRead(System.IO.Path.Combine(this.Manager.Game.ClientPath, @"Content/Models/Pirate.csmodel")))
			using (BinaryReader reader = new BinaryReader(stream))
			{
				pirateModel = CraftStudioCommon.ProjectData.Model.Deserialize(0, reader);
			}

			// Create a new texture on the fly.
			Texture2D texture;
			// The model stores its texture as encoded image bytes, which are decoded into a GPU
			// texture for this device.
			using (MemoryStream ms = new MemoryStream(pirateModel.Texture.RawData))
			{
				texture = Texture2D.FromStream(this.Manager.Game.GraphicsDevice, ms);
			}

			// Initialize renderer and camera.
			this.mRenderer = new CraftStudio.Render.Renderer(this.Manager.Game, this.Manager.Game.Content);
			// Animation writes poses into this clone, while pirateModel.NodeTree stays untouched
			// as the base passed to SetupNodeTree each frame.
			this.mPirateAnimatedNodeTree = pirateModel.NodeTree.Clone();
			CraftStudio.Render.Model.ModelRenderer pirate = new CraftStudio.Render.Model.ModelRenderer(this.mRenderer, this.mPirateAnimatedNodeTree, texture);
			this.mRenderer.Renderable = pirate;

			this.mCamera = new ThirdPersonCamera(this.mRenderer, Vector3.Zero, 10.0f);
			this.mRenderer.Cameras.Add(this.mCamera);

			// Load idle animation.
			using (Stream stream = File.OpenRead(System.IO.Path.Combine(this.Manager.Game.ClientPath, @"Content/Models/PirateIdle.csmodelanim")))
			using (BinaryReader reader = new BinaryReader(stream))
			{
				this.mIdleAnim = ModelAnimation.Deserialize(0, reader);
			}

			// Load look around animation.
			using (Stream stream = File.OpenRead(System.IO.Path.Combine(this.Manager.Game.ClientPath, @"Content/Models/PirateLookAround.csmodelanim")))
			using (BinaryReader reader = new BinaryReader(stream))
			{
				this.mLookAroundAnim = ModelAnimation.Deserialize(0, reader);
			}

			// Load salute animation.
			using (Stream stream = File.OpenRead(System.IO.Path.Combine(this.Manager.Game.ClientPath, @"Content/Models/PirateSalute.csmodelanim")))
			using (BinaryReader reader = new BinaryReader(stream))
			{
				this.mSaluteAnim = ModelAnimation.Deserialize(0, reader);
			}

			// Load dance transition animation.
			using (Stream stream = File.OpenRead(System.IO.Path.Combine(this.Manager.Game.ClientPath, @"Content/Models/PirateDanceTransition.csmodelanim")))
			using (BinaryReader reader = new BinaryReader(stream))
			{
				this.mDanceTransitionAnim = ModelAnimation.Deserialize(0, reader);
			}

			// Load dance animation.
			using (Stream stream = File.OpenRead(System.IO.Path.Combine(this.Manager.Game.ClientPath, @"Content/Models/PirateDance.csmodelanim")))
			using (BinaryReader reader = new BinaryReader(stream))
			{
				this.mDanceAnim = ModelAnimation.Deserialize(0, reader);
			}

			// Create viewport and add it to the panel.
			AssetViewport viewport = new AssetViewport(Screen, mRenderer, mCamera);
			viewPanel.AddChild(viewport);

			Random random = new Random();

			// Define update callback.
			viewport.UpdateHandler = (_fElapsedTime) =>
			{
				this.mPlayback.SetTime(this.mPlayback.Time + _fElapsedTime);

				// Fires in the single frame that crosses 0.5 s. For example, timeline 0.48 with
				// elapsed 0.033 gives 0.48 < 0.5 and 0.513 >= 0.5, so the salute starts.
				if (this.HasHitEvent(0.5f, _fElapsedTime))
				{
					this.mPlayback = new ModelAnimationPlayback(this.mSaluteAnim);
				}

				// At about 2.83 s the salute gives way to a non-looping idle, so the selection
				// logic below takes over when it ends.
				if (this.HasHitEvent(2.8333333f, _fElapsedTime))
				{
					this.mPlayback = new ModelAnimationPlayback(this.mIdleAnim);
					this.mPlayback.Loop = false;
				}

				// A new clip is chosen only once the current one has stopped. Past 20 s the
				// transition plays first and turns on camera rotation, and the dance follows when
				// the transition finishes.
				if (!this.mPlayback.IsAnimationPlaying)
				{
					if (this.mfTimeline > 20.0f)
					{
						if (this.mPlayback.Animation == this.mDanceTransitionAnim)
						{
							this.mPlayback = new ModelAnimationPlayback(this.mDanceAnim);
						}
						else
						{
							this.mPlayback = new ModelAnimationPlayback(this.mDanceTransitionAnim);
							this.mPlayback.Loop = false;
							this.mbAutoRotateCamera = true;
						}
					}
					else
					{
						// Next(100) returns 0–99, so values 0–79 (80%) pick idle and 80–99 (20%)
						// pick look-around.
						int iRand = random.Next(100);
						this.mPlayback = new ModelAnimationPlayback((iRand < 80)
							? this.mIdleAnim
							: this.mLookAroundAnim);
						this.mPlayback.Loop = false;
					}
				}

				// The timeline moves forward only after the event checks, because HasHitEvent
				// compares the frame's starting time against each event.
				this.mfTimeline += _fElapsedTime;
				// Writes the current playback pose into the animated tree, using the original tree
				// as the reference.
				this.mPlayback.SetupNodeTree(this.mPirateAnimatedNodeTree, pirateModel.NodeTree);

				if (this.mbAutoRotateCamera)
				{
					// Turns 45 degrees per second, in radians. At 1/60 s per frame that is about
					// 0.0131 rad.
					this.mCamera.AngleY += 45.0f * (float)Math.PI / 180.0f * _fElapsedTime;
				}
			};

			return viewPanel;
		}

		/// <summary>
		/// Checks whether an animation event is present within the specified time interval.
		/// </summary>
		/// <param name="_fEventTime">time (in seconds) of animation event.</param>
		/// <param name="_fElapsedTime">Elapsed time (in seconds).</param>
		/// <returns><i>true</i> if an animation hit event is present within the specified time interval.</returns>
		bool HasHitEvent(float _fEventTime, float _fElapsedTime)
		{
			// True when timeline < event <= timeline + elapsed. As the timeline only grows, each
			// event fires in exactly one frame, and a zero elapsed time never fires one. Open's
			// reset to 0 lets the events fire again.
			return (this.mfTimeline < _fEventTime) &&
				(this.mfTimeline + _fElapsedTime >= _fEventTime);
		}

		public void Open()
		{
			Manager.PushPopup(this);
			// Keyboard focus goes to the create button, so it is the default action.
			Screen.Focus(this.mNextButton);

			// The first playback has to be set here, since the update handler reads mPlayback
			// every frame.
			this.mPlayback = new ModelAnimationPlayback(this.mIdleAnim);
			this.mfTimeline = 0.0f;

			this.mbAutoRotateCamera = false;
			this.mCamera.Reset();
			// Opening view: distance 6, looking at a point 1.8 units up, yaw −30° and pitch −15°,
			// both converted to radians.
			this.mCamera.Distance = 6.0f;
			this.mCamera.Offset = Vector3.UnitY * 1.8f;
			this.mCamera.AngleY = -30.0f * (float)Math.PI / 180.0f;
			this.mCamera.AngleX = -15.0f * (float)Math.PI / 180.0f;
		}
		#endregion

		#region Fields

		Button mNextButton;
		CraftStudio.Render.Renderer mRenderer;
		ThirdPersonCamera mCamera;
		ModelAnimationPlayback mPlayback;
		NodeTree<ModelNode> mPirateAnimatedNodeTree;
		/// <summary>
		/// Seconds since the last Open. The update handler and HasHitEvent share it to schedule the
		/// clips.
		/// </summary>
		float mfTimeline;

		ModelAnimation mIdleAnim;
		ModelAnimation mLookAroundAnim;
		ModelAnimation mSaluteAnim;
		ModelAnimation mDanceTransitionAnim;
		ModelAnimation mDanceAnim;

		/// <summary>
		/// Set when the dance transition starts and cleared only by Open.
		/// </summary>
		bool mbAutoRotateCamera;
		#endregion
	}
}
