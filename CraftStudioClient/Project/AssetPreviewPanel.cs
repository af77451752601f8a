/*
 * Shows a read-only preview of a selected project asset: models and model animations as a 3D view
 * framed by a third-person camera, maps as a chunk-streamed view, and scripts as highlighted text.
 * SetupAssetPreview picks the layout for the entry type and starts asynchronous downloads through
 * the asset data provider. The ticket id of each request is stored, and the matching callback
 * drops any reply whose ticket no longer matches; ushort.MaxValue means no request is pending.
 * Maps take two hops: the map data arrives first, then its tile set, and only then is a streaming
 * channel opened whose chunks fill the map as they arrive. Animations also need the model named by
 * AnimationModelId, which is downloaded alongside them, and the current frame's pose is written
 * into a clone of that model's node tree.
 */
using System;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudio.i18n;
using CraftStudio.Render;
using CraftStudio.Render.Model;
using CraftStudio.Render.Map;
using CraftStudio.Render.Camera;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using System.IO;

namespace CraftStudio.Project
{
	class AssetPreviewPanel : Group
	{
		UIManager	mManager;
		Panel		mViewportPanel;
		Label		mViewportInformationLabel;
		TextArea	mTextArea;
		SpinningWheel
					mAssetPreviewSpinningWheel;
		IAssetDataProvider
					mAssetDataProvider;
		CraftStudioCommon.ProjectData.Map			mPreviewedMap;
		BoxGroup	mAnimControlsGroup;
		Slider		mAnimFrameSlider;
		Label		mAnimFrameLabel;
		Button		mPlayOrPauseButton;
		CraftStudioCommon.ProjectData.ModelAnimation
					mModelAnimation;
		ModelAnimationPlayback
					mAnimationPlayback;
		CraftStudioCommon.ProjectData.Model		mModelForAnimationPreview;
		NodeTree<ModelNode>
					mAnimatedNodeTree;

		/// <summary>
		/// Ticket ids of pending downloads. ushort.MaxValue marks none pending, and each callback
		/// compares its ticket against these so that replies for a replaced preview are dropped.
		/// </summary>
		ushort		muiPreviewAssetDataTicketId			= ushort.MaxValue;
		ushort		muiModelForAnimationPreviewAssetDataTicketId
														= ushort.MaxValue;
		ushort		muiPreviewTileSetDataTicketId		= ushort.MaxValue;
		/// <summary>
		/// Id of the open map chunk streaming channel, or ushort.MaxValue when none is open.
		/// ClearAssetPreview cancels it and resets it.
		/// </summary>
		ushort		muiMapStreamingChannelId			= ushort.MaxValue;

		public AssetPreviewViewport Viewport { get; private set; }
		public Renderer Renderer { get; private set; }
		public MapRenderer MapRenderer { get; private set; }
		/// <summary>
		/// Current frame of the loaded animation, or 0 when none is loaded. The setter pushes the
		/// value into playback, then reads the getter back into the slider and label, so the
		/// controls show the frame playback reports rather than the raw value passed in.
		/// </summary>
		public ushort ActiveAnimationFrameIndex
		{
			get
			{
				return mAnimationPlayback == null ? (ushort)0 : mAnimationPlayback.CurrentFrame;
			}
			set
			{
				if (mAnimationPlayback != null)
					mAnimationPlayback.CurrentFrame = value;
				mAnimFrameSlider.Value = ActiveAnimationFrameIndex;
				mAnimFrameLabel.Text = mAnimFrameSlider.Value.ToString();
			}
		}
		public bool IsAnimationPlaying { get; private set; }
		/// <summary>
		/// Model used to display animation previews. While it is ushort.MaxValue, animation entries
		/// show only the not-implemented message.
		/// </summary>
		public ushort AnimationModelId = ushort.MaxValue;

		public AssetPreviewPanel(Screen _screen, UIManager _manager, IAssetDataProvider _assetDataProvider)
			: base(_screen)
		{
			mManager = _manager;
			mAssetDataProvider = _assetDataProvider;
			Padding = new Box(10);
			
			// One renderer is reused across previews; each preview swaps its Renderable and its
			// cameras.
			Renderer = new Renderer(mManager.Game, mManager.Content);

			mViewportPanel = new Panel(Screen, mManager.ViewPanelTex, Screen.Style.PanelCornerSize);
			mViewportPanel.Padding = new Box(6);

				Viewport = new AssetPreviewViewport(Screen, this);
				mViewportPanel.AddChild(Viewport);

				// Only configured here; SetupAssetPreview attaches it for script entries alone.
				mTextArea = new TextArea(Screen);
				mTextArea.Style = mManager.ScriptTextAreaStyle;
				mTextArea.EnableLuaHighlight = true;
				mTextArea.IsReadOnly = true;

				mViewportInformationLabel = new Label(Screen, Common.SelectAssetToPreview, Anchor.Center);
				mViewportInformationLabel.Color = Color.White * 0.5f;
				mViewportInformationLabel.WrapText = true;
				mViewportPanel.AddChild(mViewportInformationLabel);

			AddChild(mViewportPanel);
			
			// Created detached; ShowAssetPreviewSpinningWheel adds it when needed.
			mAssetPreviewSpinningWheel = new SpinningWheel(Screen, Screen.Style.SpinningWheel);

			CreateAnimationControls();
		}
		/// <summary>
		/// Builds the top control bar, 40 units high, for animation previews. SetupAssetPreview
		/// offsets the viewport panel by the same 40 when it shows this bar.
		/// </summary>
		private void CreateAnimationControls()
		{
			mAnimControlsGroup = new BoxGroup(Screen, Orientation.Horizontal);
			mAnimControlsGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);

			// The 0–30 range is only the starting range; UpdateAnimationDurationUI sets the
			// maximum to the animation's duration.
			mAnimFrameSlider = new Slider(Screen, 0, 30, 0, 1);
			mAnimFrameSlider.AnchoredRect = AnchoredRect.CreateFull();

			Group leftLabelGroup = new Group(Screen);
			leftLabelGroup.Width = 70;

				mAnimFrameLabel = new Label(Screen, "0");
				leftLabelGroup.AddChild(mAnimFrameLabel);

			// Dragging the slider sets the frame and poses the model right away.
			mAnimFrameSlider.ChangeHandler = () =>
			{
				ActiveAnimationFrameIndex = (ushort)mAnimFrameSlider.Value;
				UpdateAnimatedNodeTree();
			};

			mPlayOrPauseButton = new Button(Screen, "", mManager.PlayButtonTex, Anchor.Center);
			mPlayOrPauseButton.IconColor = Screen.Style.DefaultTextColor * 0.8f;
			// Toggles only the flag and the icon. Time is advanced by AdvanceAnimationPlayback,
			// which nothing in this class calls.
			mPlayOrPauseButton.ClickHandler = (Button e) =>
			{
				if (mModelAnimation != null)
				{
					IsAnimationPlaying = !IsAnimationPlaying;
					mPlayOrPauseButton.Icon = IsAnimationPlaying ? mManager.PauseButtonTex : mManager.PlayButtonTex;
					UpdateAnimatedNodeTree();
				}
			};

			Button previousFrameButton = new Button(Screen, "", mManager.Content.Load<Texture2D>("Sprites/Menu/Icons/TimeControls/StepBackward"), Anchor.Center);
			previousFrameButton.IconColor = Screen.Style.DefaultTextColor * 0.8f;
			Button nextFrameButton = new Button(Screen, "", mManager.Content.Load<Texture2D>("Sprites/Menu/Icons/TimeControls/StepForward"), Anchor.Center);
			nextFrameButton.IconColor = Screen.Style.DefaultTextColor * 0.8f;
			
			previousFrameButton.ClickHandler = (Button e) =>
			{
				if (mModelAnimation != null)
				{
					// Stepping wraps and includes Duration in the range. With Duration 30,
					// stepping back from 0 lands on 30, and stepping forward from 30 lands on 0.
					if (ActiveAnimationFrameIndex > 0)
						ActiveAnimationFrameIndex--;
					else
						ActiveAnimationFrameIndex = mModelAnimation.Duration;
					UpdateAnimatedNodeTree();
				}
			};

			nextFrameButton.ClickHandler = (Button e) =>
			{
				if (mModelAnimation != null)
				{
					if (ActiveAnimationFrameIndex < mModelAnimation.Duration)
						ActiveAnimationFrameIndex++;
					else
						ActiveAnimationFrameIndex = 0;
					UpdateAnimatedNodeTree();
				}
			};
			
			mAnimControlsGroup.AddChild(mPlayOrPauseButton, false);
			mAnimControlsGroup.AddChild(previousFrameButton, false);
			mAnimControlsGroup.AddChild(nextFrameButton, false);
			mAnimControlsGroup.AddChild(new Label(Screen, Common.CurrentFrame), false);
			mAnimControlsGroup.AddChild(mAnimFrameSlider);
			mAnimControlsGroup.AddChild(leftLabelGroup, false);
		}

		public void ShowAssetPreviewSpinningWheel()
		{
			// The Parent check makes repeated calls harmless: the wheel is reset and added only
			// while it is detached.
			if (mAssetPreviewSpinningWheel.Parent == null)
			{
				mAssetPreviewSpinningWheel.Reset();
				AddChild(mAssetPreviewSpinningWheel);
			}
		}
		public void HideAssetPreviewSpinningWheel()
		{
			// Removes the wheel from whichever group currently holds it.
			if (mAssetPreviewSpinningWheel.Parent != null)
				((Group)mAssetPreviewSpinningWheel.Parent).RemoveChild(mAssetPreviewSpinningWheel);
		}

		/// <summary>
		/// Returns the panel to its empty state: no renderable or cameras, no pending map or tile
		/// set ticket, no open channel, and the placeholder message in a full-size viewport.
		/// </summary>
		public void ClearAssetPreview()
		{
			Renderer.Renderable = null;

			Renderer.Cameras.Clear();
			Viewport.Camera = null;

			muiPreviewAssetDataTicketId		= ushort.MaxValue;
			muiPreviewTileSetDataTicketId	= ushort.MaxValue;
			MapRenderer			= null;
			mPreviewedMap		= null;

			mTextArea.ReplaceContent("");

			// Cancels only a channel that was actually opened. Resetting the id afterwards makes a
			// second clear skip this step.
			if (muiMapStreamingChannelId != ushort.MaxValue)
			{
				mAssetDataProvider.CancelMapStreamingChannel(muiMapStreamingChannelId);
				muiMapStreamingChannelId = ushort.MaxValue;
			}

			HideAssetPreviewSpinningWheel();

			Clear();
			// The full rect undoes the 40-unit top offset set for animation previews.
			mViewportPanel.AnchoredRect = AnchoredRect.CreateFull();
			AddChild(mViewportPanel);
			Viewport.BackgroundColor = mManager.Game.Settings.DefaultBackgroundColor;
			mViewportInformationLabel.Text = Common.SelectAssetToPreview;
		}
		/// <summary>
		/// Chooses the layout by entry type and starts the downloads. Unlike ClearAssetPreview, it
		/// leaves the renderer, cameras and any streaming channel as they are. Storing a new ticket
		/// means a late reply for the previous asset is ignored.
		/// </summary>
		public void SetupAssetPreview(ProjectAssetEntry _entry)
		{
			Clear();
			mViewportInformationLabel.Text = "";
			mAssetPreviewSpinningWheel.Color = Color.White * 0.5f;

			switch (_entry.Type)
			{
				case ProjectEntryType.Model:
					AddChild(mViewportPanel);
					ShowAssetPreviewSpinningWheel();

					muiPreviewAssetDataTicketId = mAssetDataProvider.DownloadAsset(_entry.Id, null, OnAssetDataForPreviewReceived);
					// The fog colour matches the model background that the callback applies once
					// the data arrives.
					Renderer.FogColor = mManager.Game.Settings.ModelBackgroundColor;
					break;

				case ProjectEntryType.Map:
					AddChild(mViewportPanel);
					ShowAssetPreviewSpinningWheel();

					muiPreviewAssetDataTicketId = mAssetDataProvider.DownloadAsset(_entry.Id, null, OnAssetDataForPreviewReceived);
					Renderer.FogColor = mManager.Game.Settings.MapBackgroundColor;
					break;

				case ProjectEntryType.Script:
					AddChild(mTextArea);
					mAssetPreviewSpinningWheel.Color = Screen.Style.DefaultTextColor * 0.3f;
					ShowAssetPreviewSpinningWheel();

					muiPreviewAssetDataTicketId = mAssetDataProvider.DownloadAsset(_entry.Id, null, OnAssetDataForPreviewReceived);
					break;

				// Issues two downloads, each tracked by its own ticket field so the replies are
				// matched independently. The animation callback reads the model, so the model's
				// reply must have been handled first.
				case ProjectEntryType.ModelAnimation:
					if (AnimationModelId != ushort.MaxValue)
					{
						mPlayOrPauseButton.Icon = mManager.PlayButtonTex;

						AddChild(mAnimControlsGroup);
						mViewportPanel.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
						AddChild(mViewportPanel);
						mAssetPreviewSpinningWheel.Color = Color.White * 0.5f;
						ShowAssetPreviewSpinningWheel();

						muiModelForAnimationPreviewAssetDataTicketId = mAssetDataProvider.DownloadAsset(AnimationModelId, null, OnModelForAnimationAssetDataReceived);
						muiPreviewAssetDataTicketId = mAssetDataProvider.DownloadAsset(_entry.Id, null, OnAssetDataForPreviewReceived);
					}
					else
					{
						AddChild(mViewportPanel);
						mViewportInformationLabel.Text = Common.AssetPreviewNotYetImplemented;
					}
					break;

				default:
					AddChild(mViewportPanel);
					mViewportInformationLabel.Text = Common.AssetPreviewNotYetImplemented;
					break;
			}
		}

		/// <summary>
		/// Dispatches on the first byte of the data, read as the entry type, then deserializes the
		/// asset and builds its view.
		/// </summary>
		void OnAssetDataForPreviewReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _assetData, ushort _uiTicketId)
		{
			if (muiPreviewAssetDataTicketId != _uiTicketId)
				return;

			// Clearing the ticket makes any later reply carrying the same ticket be ignored.
			muiPreviewAssetDataTicketId = ushort.MaxValue;

			switch ((ProjectEntryType)_assetData[0])
			{
				case ProjectEntryType.Model:
					CraftStudioCommon.ProjectData.Model model = (CraftStudioCommon.ProjectData.Model)Asset.Deserialize(_uiAssetId, _assetData);
					MemoryStream textureStream = new MemoryStream(model.Texture.RawData);
					Texture2D texture = Texture2D.FromStream(mManager.Game.GraphicsDevice, textureStream);
					textureStream.Dispose();
					
					Renderer.Renderable = new ModelRenderer(Renderer, model.NodeTree, texture);

					BoundingBox boundingBox = ((ModelRenderer)Renderer.Renderable).BoundingBox;

					float fWidth = boundingBox.Max.X - boundingBox.Min.X;
					float fHeight = boundingBox.Max.Y - boundingBox.Min.Y;
					float fDepth = boundingBox.Max.Z - boundingBox.Min.Z;

					// Aims the camera at the box centre. It backs off far enough for the larger of
					// width and height to fill the field of view, plus half the depth to clear the
					// front. Example: a box 4 wide, 2 high and 2 deep with FOV π/2 gives
					// tan(π/4)=1, so the distance is 2/1 + 1 = 3.
					ThirdPersonCamera camera = new ThirdPersonCamera(Renderer, Vector3.Zero, 0);
					camera.Offset = new Vector3(boundingBox.Min.X + fWidth / 2, boundingBox.Min.Y + fHeight / 2, boundingBox.Min.Z + fDepth / 2);
					camera.Distance = camera.DefaultCameraDistance = (Math.Max(fWidth, fHeight) / 2) / (float)Math.Tan(camera.FOV / 2) + fDepth / 2;
					camera.Stabilize();
					
					Viewport.Camera = camera;
					Renderer.Cameras.Add(camera);
					Viewport.BackgroundColor = mManager.Game.Settings.ModelBackgroundColor;
					HideAssetPreviewSpinningWheel();
					break;

				case ProjectEntryType.Map:
					mPreviewedMap = (CraftStudioCommon.ProjectData.Map)Asset.Deserialize(_uiAssetId, _assetData);
					mPreviewedMap.SetupEmptyChunks();

					// Without a tile set nothing more is requested: no map renderer or camera is
					// created, and only the background changes.
					if (mPreviewedMap.TileSetId != ushort.MaxValue)
						muiPreviewTileSetDataTicketId = mAssetDataProvider.DownloadAsset(mPreviewedMap.TileSetId, null, OnTileSetAssetDataReceived);
					else
						HideAssetPreviewSpinningWheel();

					Viewport.BackgroundColor = mManager.Game.Settings.MapBackgroundColor;
					break;

				case ProjectEntryType.Script:
					CraftStudioCommon.ProjectData.Script script = (CraftStudioCommon.ProjectData.Script)Asset.Deserialize(_uiAssetId, _assetData);
					mTextArea.ReplaceContent(script.Content);

					HideAssetPreviewSpinningWheel();
					break;

				case ProjectEntryType.ModelAnimation:
					// Reads mModelForAnimationPreview below, so that model must already have
					// arrived through OnModelForAnimationAssetDataReceived.
					mModelAnimation = (CraftStudioCommon.ProjectData.ModelAnimation)Asset.Deserialize(_uiAssetId, _assetData);
					mAnimationPlayback = new ModelAnimationPlayback(mModelAnimation);
					ActiveAnimationFrameIndex = 0;
					IsAnimationPlaying = false;
					// The clone is what gets posed and rendered. The original tree stays untouched
					// and serves as the source pose in UpdateAnimatedNodeTree.
					mAnimatedNodeTree = mModelForAnimationPreview.NodeTree.Clone();

					MemoryStream modelTextureStream = new MemoryStream(mModelForAnimationPreview.Texture.RawData);
					Texture2D modelTexture = Texture2D.FromStream(mManager.Game.GraphicsDevice, modelTextureStream);
					modelTextureStream.Dispose();
					
					Renderer.Renderable = new ModelRenderer(Renderer, mAnimatedNodeTree, modelTexture);

					BoundingBox animationBoundingBox = ((ModelRenderer)Renderer.Renderable).BoundingBox;

					float fWdth = animationBoundingBox.Max.X - animationBoundingBox.Min.X;
					float fHght = animationBoundingBox.Max.Y - animationBoundingBox.Min.Y;
					float fDpth = animationBoundingBox.Max.Z - animationBoundingBox.Min.Z;

					ThirdPersonCamera camr = new ThirdPersonCamera(Renderer, Vector3.Zero, 0);
					camr.Offset = new Vector3(animationBoundingBox.Min.X + fWdth / 2, animationBoundingBox.Min.Y + fHght / 2, animationBoundingBox.Min.Z + fDpth / 2);
					camr.Distance = camr.DefaultCameraDistance = (Math.Max(fWdth, fHght) / 2) / (float)Math.Tan(camr.FOV / 2) + fDpth / 2;
					camr.Stabilize();
					
					Viewport.Camera = camr;
					Renderer.Cameras.Add(camr);
					Viewport.BackgroundColor = mManager.Game.Settings.ModelBackgroundColor;
					HideAssetPreviewSpinningWheel();

					// Poses frame 0, then sets the slider's maximum to the animation's duration.
					UpdateAnimatedNodeTree();
					UpdateAnimationDurationUI();
					break;

				default:
					throw new NotSupportedException();
			}
		}
		/// <summary>
		/// Builds the map view: a renderer holding the tile set and its texture, and a first-person
		/// camera 5 units back. It then opens a streaming channel centred on the chunk around that
		/// camera.
		/// </summary>
		void OnTileSetAssetDataReceived(ushort _uiTileSetId, ushort _uiTileSetRevisionId, byte[] _data, ushort _uiTicketId)
		{
			if (muiPreviewTileSetDataTicketId != _uiTicketId)
				return;

			muiPreviewTileSetDataTicketId = ushort.MaxValue;

			MapRenderer = new MapRenderer(Renderer, mPreviewedMap);
			MapRenderer.TileSet = (CraftStudioCommon.ProjectData.TileSet)Asset.Deserialize(_uiTileSetId, _data);

			MemoryStream textureStream = new MemoryStream(MapRenderer.TileSet.Texture.RawData);
			MapRenderer.TileSetTexture = Texture2D.FromStream(mManager.Game.GraphicsDevice, textureStream);
			textureStream.Dispose();

			Renderer.Renderable = MapRenderer;

			Viewport.Camera = new FirstPersonCamera(Renderer, Vector3.Backward * 5);
			Renderer.Cameras.Add(Viewport.Camera);
			HideAssetPreviewSpinningWheel();

			muiMapStreamingChannelId = mAssetDataProvider.CreateMapStreamingChannel(mPreviewedMap.Id, ushort.MaxValue, MapRenderer.GetProximityCubeCenterChunk(Viewport.Camera.Position), MapRenderer.ProximityCubeChunkDistance, OnChunkDataReceived);
		}
		/// <summary>
		/// A zero-length payload becomes an empty chunk; any other payload is decompressed into the
		/// chunk. The chunk replaces whatever was stored at that location, and the cached render
		/// for that location is cleared.
		/// </summary>
		void OnChunkDataReceived(IntVector3 _chunkLocation, byte[] _compressedChunkData, uint _uiQueueLength)
		{
			MapChunk chunk = new MapChunk(_compressedChunkData.Length == 0);
				
			if (_compressedChunkData.Length > 0)
				chunk.SetupFromCompressedData(_compressedChunkData, 2);

			mPreviewedMap.Chunks[_chunkLocation] = chunk;

			MapRenderer.ClearRenderedChunk(_chunkLocation);
		}
		/// <summary>
		/// Moves the streaming channel's centre. It does nothing until the tile set has arrived and
		/// a map renderer exists.
		/// </summary>
		public void UpdateMapStreamingChannel(IntVector3 proximityCubeCenterChunk)
		{
			if (MapRenderer != null)
				mAssetDataProvider.UpdateMapStreamingChannelLocation(muiMapStreamingChannelId, proximityCubeCenterChunk, MapRenderer.ProximityCubeChunkDistance);
		}

		/// <summary>
		/// Only stores the deserialized model. The animation callback later clones its node tree
		/// and uses its texture.
		/// </summary>
		public void OnModelForAnimationAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _assetData, ushort _uiTicketId)
		{
			if (muiModelForAnimationPreviewAssetDataTicketId != _uiTicketId)
				return;

			muiModelForAnimationPreviewAssetDataTicketId = ushort.MaxValue;

			mModelForAnimationPreview = (CraftStudioCommon.ProjectData.Model)Asset.Deserialize(_uiAssetId, _assetData);
		}

		private void UpdateAnimationDurationUI()
		{
			// Sets the slider maximum to the duration, then re-applies the playback frame so the
			// slider and label match it.
			mAnimFrameSlider.MaxValue = mModelAnimation.Duration;
			ActiveAnimationFrameIndex = mAnimationPlayback.CurrentFrame;
		}

		/// <summary>
		/// Does nothing until an animation is loaded. Otherwise it writes the current frame's pose
		/// from the source tree into the cloned tree. It then refreshes the pose on the Renderable,
		/// which it assumes is the ModelRenderer built in the animation case.
		/// </summary>
		private void UpdateAnimatedNodeTree()
		{
			if (mModelAnimation == null)
				return;

			mAnimationPlayback.SetupNodeTree(mAnimatedNodeTree, mModelForAnimationPreview.NodeTree);
			((ModelRenderer)Renderer.Renderable).UpdatePose();
		}

		/// <summary>
		/// Requires a loaded animation and does not check IsAnimationPlaying itself. The slider is
		/// updated directly rather than through the ActiveAnimationFrameIndex setter, so the frame
		/// computed from the new time is not written back into playback.
		/// </summary>
		public void AdvanceAnimationPlayback(float _fElapsedTime)
		{
			mAnimationPlayback.SetTime(mAnimationPlayback.Time + _fElapsedTime);
			UpdateAnimatedNodeTree();

			mAnimFrameSlider.Value = ActiveAnimationFrameIndex;
			mAnimFrameLabel.Text = mAnimFrameSlider.Value.ToString();
		}
	}
}
