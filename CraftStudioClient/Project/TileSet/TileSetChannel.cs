/*
 * Keeps a client-side copy of one tile set asset in step with the server and passes each change on
 * to every map tab in MapTabs. A full data message replaces TileSet by deserializing the asset.
 * Incremental server messages change the texture size, the tile size, texels, or one block type's
 * shape and UV settings in place, then notify the tabs. Message kinds not handled here fall
 * through to the base channel. The incremental cases dereference TileSet, so asset data has to
 * arrive before them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CraftStudio.Panes;
using CraftStudio.Project.Map;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Lidgren.Network.Xna;

namespace CraftStudio.Project.TileSet
{
	internal class TileSetChannel : AssetChannel
	{
		public CraftStudioCommon.ProjectData.TileSet TileSet { get; private set; }
		
		public TileSetChannel(ProjectPane _projectPane, ProjectAssetEntry _assetEntry) : base(_projectPane, _assetEntry)
		{
			// Starts empty; every tab in it is told about each change.
			this.MapTabs = new List<MapTab>();
		}
		
		public override void OnAssetRevisionCreated(ushort _uiRevisionId, string _strRevisionName)
		{
			foreach (var tab in this.MapTabs)
				tab.OnTileSetRevisionCreated(_uiRevisionId, _strRevisionName);
		}
		
		public override void OnAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
		{
			// TileSet is replaced before the tabs are notified, so they receive the new instance.
			// Base handling comes last.
			this.TileSet = (CraftStudioCommon.ProjectData.TileSet)Asset.Deserialize(_uiAssetId, _data, true);
			
			foreach (var tab in this.MapTabs)
				tab.OnTileSetReceived(_uiAssetId, _uiRevisionId, this.TileSet);
			
			base.OnAssetDataReceived(_uiAssetId, _uiRevisionId, _data, _uiTicketId);
		}
		
		public List<MapTab>			MapTabs;
		
		public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
		{
			switch (_msgType)
			{
			case ServerMessageType.AssetTextureSize:
				{
					// Fields are read in the order of the message layout.
					var width = _msg.ReadUInt16();
					var height = _msg.ReadUInt16();
					this.TileSet.Texture.SetSize(width, height);
					
					foreach (var mapTab in this.MapTabs)
						mapTab.OnTileSetTextureSizeUpdated(width, height);
					break;
				}
				
			case ServerMessageType.AssetTileSize:
				{
					var tileSize = _msg.ReadUInt16();
					this.TileSet.TileSize = tileSize;
					
					foreach (var mapTab in this.MapTabs)
						mapTab.OnTileSetTileSizeUpdated();
					break;
				}
				
			case ServerMessageType.AssetTexelRect:
				{
					ushort left = _msg.ReadUInt16();
					ushort top = _msg.ReadUInt16();
					ushort width = _msg.ReadUInt16();
					ushort height = _msg.ReadUInt16();
					int iColor = _msg.ReadInt32();
					
					// The 32-bit colour is read as ARGB through System.Drawing, stored in the
					// asset in that form, and converted to an XNA Color for the tabs.
					var c = System.Drawing.Color.FromArgb(iColor);
					this.TileSet.SetTexelRect(new Rectangle(left, top, width, height), System.Drawing.Color.FromArgb(iColor));
					
					foreach (var mapTab in this.MapTabs)
						mapTab.OnTileSetTexelRectUpdated(new Rectangle(left, top, width, height), new Color(c.R, c.G, c.B, c.A));
					break;
				}
				
			case ServerMessageType.AssetTexelData:
				{
					ushort left = _msg.ReadUInt16();
					ushort top = _msg.ReadUInt16();
					uint cbLength = _msg.ReadUInt32();
					// If the declared length is larger than the bytes left in the message, the
					// message is dropped. The bytes left are the bits from Position to LengthBits,
					// divided by 8.
					if (cbLength > (_msg.LengthBits - _msg.Position) / 8)
						break;
					var data = _msg.ReadBytes((int)cbLength);
					// The payload is encoded image data. It is stored in the asset texture as it
					// is, then decoded once to learn its width and height and to read its pixels
					// for the tabs.
					this.TileSet.Texture.SetRect(left, top, data);
					
					using (var stream = new MemoryStream(data))
					{
						var tex = Texture2D.FromStream(this.ProjectPane.Manager.Game.GraphicsDevice, stream);
						var colors = new Color[tex.Width * tex.Height];
						tex.GetData(colors);

						var updateRect = new Rectangle(left, top, tex.Width, tex.Height);
						// The temporary texture is released once its colours and size have been
						// copied out.
						tex.Dispose();
						
						foreach (var mapTab in this.MapTabs)
							mapTab.OnTileSetTexelDataRectUpdated(updateRect, colors);
					}
					break;
				}
				
			case ServerMessageType.AssetBlockTypeShape:
				{
					byte iIndex = _msg.ReadByte();
					BlockShape shape = (BlockShape)_msg.ReadByte();
					// Block indices out of range are ignored, and no tab is notified.
					if (iIndex >= this.TileSet.BlockTypes.Count())
						break;
					var blockType = this.TileSet.BlockTypes[iIndex];
					blockType.Shape = shape;
					// A new shape rebuilds the UV quads from the current unwrap mode, the first
					// quad offset and the tile size.
					blockType.SetupUVQuads(blockType.UVUnwrapMode, blockType.UVQuadOffsets[0], this.TileSet.TileSize);
					foreach (var mapTab in this.MapTabs)
						mapTab.OnBlockTypeUpdated(iIndex);
					break;
				}
				
			case ServerMessageType.AssetBlockTypeUVUnwrapMode:
				{
					byte iIndex = _msg.ReadByte();
					BlockUVUnwrapMode unwrapMode = (BlockUVUnwrapMode)_msg.ReadByte();
					if (iIndex >= this.TileSet.BlockTypes.Count())
						break;
					var blockType = this.TileSet.BlockTypes[iIndex];
					// The new unwrap mode is applied through SetupUVQuads, which keeps the first
					// quad offset.
					blockType.SetupUVQuads(unwrapMode, blockType.UVQuadOffsets[0], this.TileSet.TileSize);
					foreach (var mapTab in this.MapTabs)
						mapTab.OnBlockTypeUpdated(iIndex);
					break;
				}
				
			case ServerMessageType.AssetBlockTypeUVQuadOffset:
				{
					byte iIndex = _msg.ReadByte();
					byte index = _msg.ReadByte();
					Point offset = _msg.ReadPoint();
					// Both the block index and the quad index are bounds-checked, and only the
					// offset of the addressed quad changes.
					if (iIndex >= this.TileSet.BlockTypes.Count() || index >= this.TileSet.BlockTypes[iIndex].UVQuadOffsets.Count())
						break;
					this.TileSet.BlockTypes[iIndex].UVQuadOffsets[index] = offset;
					foreach (var mapTab in this.MapTabs)
						mapTab.OnBlockTypeUpdated(iIndex);
					break;
				}
				
			case ServerMessageType.AssetBlockTypeUVQuadTransform:
				{
					byte iIndex = _msg.ReadByte();
					byte index = _msg.ReadByte();
					BlockUVQuadTransform transform = (BlockUVQuadTransform)_msg.ReadByte();
					if (iIndex >= this.TileSet.BlockTypes.Count() || index >= this.TileSet.BlockTypes[iIndex].UVQuadTransforms.Count())
						break;
					this.TileSet.BlockTypes[iIndex].UVQuadTransforms[index] = transform;
					foreach (var mapTab in this.MapTabs)
						mapTab.OnBlockTypeUpdated(iIndex);
					break;
				}
				
			default:
				base.ApplyAssetMessage(_msgType, _msg);
				break;
			}
		}
	}
}
