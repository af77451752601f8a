/*
 * Shows a scene object's map in the scene editor and builds its inspector controls for choosing
 * the map and setting its opacity. Setup runs as a chain of downloads: SetupMap fetches the map
 * asset, OnMapDataReceived builds a renderer, RequestTileSet fetches the tile set, and
 * OnTileSetReceived opens a streaming channel whose chunks arrive in OnMapChunkReceived. Until the
 * tile set is attached, Update and Draw do nothing. Every frame, Update moves the channel when the
 * camera crosses into another chunk. Opacity edits are applied locally at once and sent to the
 * client, and ApplyMessage then ignores the matching acknowledgement so it does not overwrite the
 * local value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using CraftStudio.Project.Popups;
using CraftStudio.Render;
using CraftStudio.Render.Map;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using CraftStudioCommon.ProjectData.Components;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace CraftStudio.Project.Scene.Components {
	[Obfuscation(Feature = "renaming", ApplyToMembers = false)]
	class MapRendererInstance : ComponentInstance {
		public new CraftStudioCommon.ProjectData.Components.MapRenderer Component { get; private set; }
		public CraftStudio.Render.Map.MapRenderer MapRenderer { get; private set; }

		private Label mMapNameLabel;
		private CraftStudioCommon.ProjectData.Map mMap;
		/// <summary>
		/// Chunk at the centre of the proximity cube when the channel was last created or moved,
		/// compared each frame to detect a change.
		/// </summary>
		private IntVector3 mvPreviousProximityCubeCenterChunk;
		/// <summary>
		/// ushort.MaxValue means no streaming channel is open; SetupMap and Dispose check it before
		/// cancelling.
		/// </summary>
		private ushort muiMapStreamingChannelId = ushort.MaxValue;

		private Slider mAlphaSlider;
		private EditBox mAlphaEditBox;
		/// <summary>
		/// Set when a local opacity edit has been sent, so ApplyMessage can tell the returning
		/// acknowledgement from someone else's change.
		/// </summary>
		bool mbIsWaitingForOpacityAck;

		public MapRendererInstance(SceneNodeInstance _nodeInstance, CraftStudioCommon.ProjectData.Components.MapRenderer _component) : base(_nodeInstance) {
			Component = _component;

			// ushort.MaxValue is the "no map" value for MapId, so nothing is downloaded for an
			// empty component.
			if(Component.MapId != ushort.MaxValue) {
				SetupMap();
			}
		}

		public override void Dispose() {
			if(!mbDisposed) {
				// The channel is cancelled before the renderer is cleared, so no further chunks
				// are requested for a map that is going away.
				if(muiMapStreamingChannelId != ushort.MaxValue) {
					NodeInstance.SceneTab.ProjectPane.Client.CancelMapStreamingChannel(muiMapStreamingChannelId);
					muiMapStreamingChannelId = ushort.MaxValue;
				}

				ClearMapRenderer();
				mMap = null;
				Component = null;
			}
			base.Dispose();
		}

		private void ClearMapRenderer() {
			// The texture is only acquired once a tile set arrives in OnTileSetReceived, so it is
			// only released when TileSet is set.
			if(MapRenderer != null && MapRenderer.TileSet != null) {
				MapRenderer.ClearAllRenderedChunks();
				NodeInstance.SceneTab.TextureCache.ReleaseTexture(MapRenderer.TileSet.Id);
			}
			MapRenderer = null;
		}

		public override void BuildUI(Group _group) {
			_group.Height = 80;
			var nameGroup = new BoxGroup(_group.Screen, Orientation.Horizontal);
			nameGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
			_group.AddChild(nameGroup);
			mMapNameLabel = new Label(_group.Screen, "", Anchor.Center);
			nameGroup.AddChild(mMapNameLabel, true);
			UpdateMapName();

			Texture2D addOrRemoveIcon = NodeInstance.SceneTab.ProjectPane.Manager.AddOrRemoveIconTex;
			Button browseButton = new Button(_group.Screen, "", addOrRemoveIcon, Anchor.Start) {
				ClickHandler = (e) => {
					// The current map is passed as preselected only if it still exists and is not
					// trashed.
					var prevMapIds = new List<ushort>();
					ProjectEntry assetEntry;
					if(Component.MapId != ushort.MaxValue && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.MapId, out assetEntry) && !((ProjectAssetEntry)assetEntry).IsTrashed) {
						prevMapIds.Add(Component.MapId);
					}

					var selectMapPanel = new SelectAssetPopup(NodeInstance.SceneTab.ProjectPane);
					// The component is not changed here; the chosen id, or ushort.MaxValue when
					// the map was removed, is only sent through the client.
					selectMapPanel.Open(CraftStudio.i18n.Common.SelectMap, ProjectEntryType.Map, CraftStudio.i18n.Common.CreateMap, false, prevMapIds, this, (_uiMapId, _bAdded) => NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectMapRendererMapId(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, _bAdded ? _uiMapId : ushort.MaxValue));
				}
			};
			((Group)nameGroup).AddChild(browseButton);

			var alphaGroup = new BoxGroup(_group.Screen, Orientation.Horizontal);
			alphaGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 40, 0, 40);
			var alphaTitleLabel = new Label(_group.Screen, CraftStudio.i18n.Common.Opacity, Anchor.Start) {
				Font = _group.Screen.Style.SmallFont
			};
			mAlphaSlider = new Slider(_group.Screen, 0, 100) {
				ChangeHandler = () => {
					// The slider runs 0 to 100, while opacity is 0 to 1; for example, a slider
					// value of 40 becomes 0.4.
					float fAlpha = mAlphaSlider.Value / 100f;
					UpdateOpacity(fAlpha);
					mbIsWaitingForOpacityAck = true;
					NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectMapRendererOpacity(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, fAlpha);
				}
			};
			mAlphaEditBox = new EditBox(_group.Screen, "", EditBox.FloatValidator);
			mAlphaEditBox.ValidateHandler = mAlphaEditBox.BlurHandler = (e) => {
				float fAlpha;
				if(float.TryParse(mAlphaEditBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out fAlpha)) {
					// Typed values outside 0 to 1 are clamped, so "1.5" is sent as 1.
					fAlpha = MathHelper.Clamp(fAlpha, 0f, 1f);
					UpdateOpacity(fAlpha);
					mbIsWaitingForOpacityAck = true;
					NodeInstance.SceneTab.ProjectPane.Client.SetGameObjectMapRendererOpacity(NodeInstance.SceneTab.Scene.Id, NodeInstance.SceneNode.NodeId, Component.ComponentId, fAlpha);
				}
			};
			mAlphaEditBox.AnchoredRect = AnchoredRect.CreateLeftAnchored(0, 0, 0, 60);
			((Group)alphaGroup).AddChild(alphaTitleLabel);
			alphaGroup.AddChild(mAlphaSlider, true);
			((Group)alphaGroup).AddChild(mAlphaEditBox);
			_group.AddChild(alphaGroup);

			// A freshly built UI starts with no pending acknowledgement and shows the component's
			// stored opacity.
			mbIsWaitingForOpacityAck = false;
			UpdateOpacity(Component.Opacity);
		}

		public override void ClearUI() {
			mMapNameLabel = null;
			mAlphaSlider = null;
			mAlphaEditBox = null;
		}

		public override void Update(float _fElapsedTime) {
			if(MapRenderer == null || MapRenderer.TileSet == null) {
				return;
			}

			if(NodeInstance.SceneTab.ProjectPane.Client.IsConnected && NodeInstance.SceneTab.ProjectPane.HasReceivedProjectEntryList) {
				// Update proximity cube
				IntVector3 vCurrentProximityCubeCenterChunk = MapRenderer.GetProximityCubeCenterChunk(GetMapCameraPosition());
				// Only a change of centre chunk triggers a network update; small camera moves
				// inside one chunk send nothing.
				if(vCurrentProximityCubeCenterChunk != mvPreviousProximityCubeCenterChunk) {
					NodeInstance.SceneTab.ProjectPane.Client.UpdateMapStreamingChannelLocation(muiMapStreamingChannelId, vCurrentProximityCubeCenterChunk, MapRenderer.ProximityCubeChunkDistance);
				}
				mvPreviousProximityCubeCenterChunk = vCurrentProximityCubeCenterChunk;
			}
		}

		public override void Draw() {
			if(MapRenderer != null && MapRenderer.TileSet != null) {
				MapRenderer.Draw();
			}
		}

		public override void ApplyMessage(bool _bIsAck, NetBuffer _msg) {
			// PeekByte reads the type without consuming it, so Component.ApplyMessage still parses
			// the whole message.
			CraftStudioCommon.ProjectData.Components.MapRenderer.MessageType messageType = (CraftStudioCommon.ProjectData.Components.MapRenderer.MessageType)_msg.PeekByte();
			Component.ApplyMessage(_msg);
			switch(messageType) {
				case CraftStudioCommon.ProjectData.Components.MapRenderer.MessageType.MapId: {
						SetupMap();
						break;
					}
				case CraftStudioCommon.ProjectData.Components.MapRenderer.MessageType.Opacity: {
						// An acknowledgement of our own pending edit is skipped, since that value
						// was already applied locally; any other opacity message is shown and
						// clears the pending flag.
						if(!_bIsAck || !mbIsWaitingForOpacityAck) {
							mbIsWaitingForOpacityAck = false;
							UpdateOpacity(Component.Opacity);
						}
						break;
					}
			}
		}

		/// <summary>
		/// Cancels any existing channel and renderer before downloading, so switching maps never
		/// leaves the old stream running.
		/// </summary>
		private void SetupMap() {
			if(muiMapStreamingChannelId != ushort.MaxValue) {
				NodeInstance.SceneTab.ProjectPane.Client.CancelMapStreamingChannel(muiMapStreamingChannelId);
				muiMapStreamingChannelId = ushort.MaxValue;
			}
			ClearMapRenderer();
			ProjectEntry assetEntry;
			if(Component.MapId != ushort.MaxValue && NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.MapId, out assetEntry) && !((ProjectAssetEntry)assetEntry).IsTrashed) {
				NodeInstance.SceneTab.ProjectPane.Client.DownloadAsset(Component.MapId, null, OnMapDataReceived);
			}
			UpdateMapName();
		}

		public void UpdateMapName() {
			if(mMapNameLabel != null) {
				string strMapName = CraftStudio.i18n.Common.NoMapSelected;
				mMapNameLabel.ClickHandler = null;
				if(Component.MapId != ushort.MaxValue) {
					ProjectEntry assetEntry;
					if(NodeInstance.SceneTab.ProjectPane.Project.EntriesById.TryGetValue(Component.MapId, out assetEntry) && !((ProjectAssetEntry)assetEntry).IsTrashed) {
						strMapName = NodeInstance.SceneTab.ProjectPane.Project.EntriesById[Component.MapId].Name;
						mMapNameLabel.ClickHandler = (e) => NodeInstance.SceneTab.ProjectPane.OpenAssetTab((ProjectAssetEntry)assetEntry);
					}
				}
				mMapNameLabel.Text = strMapName;
			}
		}

		private void UpdateOpacity(float fAlpha) {
			if(mAlphaSlider != null) {
				// Rounding is away from zero, so 0.125 shows as 13 on the slider, while the edit
				// box keeps up to six decimals and shows "0.125".
				mAlphaSlider.Value = (int)Math.Round(fAlpha * 100f, 0, MidpointRounding.AwayFromZero);
				mAlphaEditBox.Text = Math.Round(fAlpha, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture.NumberFormat);
			}
			if(MapRenderer != null) {
				MapRenderer.Opacity = fAlpha;
			}
		}

		private void OnMapDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId) {
			// The download completes later, so the node or component may already be disposed by
			// then.
			if(NodeInstance.IsDisposed || Component == null) {
				return;
			}

			mMap = (CraftStudioCommon.ProjectData.Map)Asset.Deserialize(_uiAssetId, _data, true);
			mMap.SetupEmptyChunks();
			// The renderer starts without a tile set, so Update and Draw skip it until
			// OnTileSetReceived fills it in.
			MapRenderer = new CraftStudio.Render.Map.MapRenderer(NodeInstance.SceneTab.Renderer, mMap);
			MapRenderer.Opacity = Component.Opacity;
			// The renderer asks for a single centre chunk, worked out from the camera position in
			// map space.
			MapRenderer.GetCameraCenterChunks = () => {
				return new List<IntVector3> {
				  MapRenderer.GetProximityCubeCenterChunk(GetMapCameraPosition())
				};
			};

			RequestTileSet(mMap.TileSetId);
		}

		private void RequestTileSet(ushort _uiTileSetId) {
			NodeInstance.SceneTab.ProjectPane.Client.DownloadAsset(_uiTileSetId, null, (_uiAssetId, _uiRevisionId, _data, _uiTicketId) => OnTileSetReceived((CraftStudioCommon.ProjectData.TileSet)Asset.Deserialize(_uiAssetId, _data, true)));
		}

		private void OnTileSetReceived(CraftStudioCommon.ProjectData.TileSet _tileSet) {
			if(NodeInstance.IsDisposed) {
				return;
			}
			if(MapRenderer == null) {
				return;
			}

			MapRenderer.TileSet = _tileSet;
			MapRenderer.TileSetTexture = NodeInstance.SceneTab.TextureCache.GetTexture(_tileSet.Id, _tileSet.Texture.RawData);

			byte[] bChunksToStream = new byte[MapRenderer.ProximityCubeChunkCount];
			for(int i = 0; i < bChunksToStream.Length; i++) {
				bChunksToStream[i] = 1;
			}
			// The starting centre is recorded here so the first Update sends a move only if the
			// camera has since changed chunk.
			mvPreviousProximityCubeCenterChunk = MapRenderer.GetProximityCubeCenterChunk(GetMapCameraPosition());
			muiMapStreamingChannelId = NodeInstance.SceneTab.ProjectPane.Client.CreateMapStreamingChannel(Component.MapId, ushort.MaxValue, mvPreviousProximityCubeCenterChunk, MapRenderer.ProximityCubeChunkDistance, OnMapChunkReceived);
		}

		private Vector3 GetMapCameraPosition() {
			// Inverting the node's world matrix turns the scene camera position into the map's
			// local coordinates.
			Matrix worldInverse = Matrix.Invert(NodeInstance.SceneTab.SceneRenderer.ComputeNodeMatrix(NodeInstance.SceneNode));
			return Vector3.Transform(NodeInstance.SceneTab.Camera.Position, worldInverse);
		}

		private void OnMapChunkReceived(IntVector3 _vChunkLocation, byte[] _compressedChunkData, uint _uiQueueLength) {
			if(NodeInstance.IsDisposed) {
				return;
			}

			// Empty data marks an empty chunk, which is stored without decompressing.
			var mapChunk = new MapChunk(_compressedChunkData.Length == 0);

			if(_compressedChunkData.Length > 0) {
				mapChunk.SetupFromCompressedData(_compressedChunkData, 2, true);
			}
			// Replaces any chunk at that location, then drops the renderer's rendered copy so the
			// new data is drawn.
			mMap.Chunks[_vChunkLocation] = mapChunk;
			MapRenderer.ClearRenderedChunk(_vChunkLocation);
		}
	}
}
