/*
 * Asynchronous asset access: downloads an asset by id and hash with a data callback and an
 * optional progress callback, and opens map streaming channels delivering chunk data around a
 * center, movable and cancellable by channel id.
 */
using CraftStudioCommon;
using System;

namespace CraftStudio.Project {
	/**
	 * Threadsafe interface to request asset data.
	 **/
	interface IAssetDataProvider {
		ushort   DownloadAsset( ushort _uiAssetId, byte[] _hash, Action<ushort, ushort, byte[], ushort> _dataReceivedCallback, Action<ushort, ushort, int, int, ushort> _progressCallback = null );
		ushort   CreateMapStreamingChannel( ushort _uiMapId, ushort _uiRevisionId, IntVector3 _chunkCubeCenter, IntVector3 _chunkCubeDistance, Action<IntVector3, byte[], uint> _callback );
		void     UpdateMapStreamingChannelLocation( ushort _uiChannelId, IntVector3 _chunkCubeCenter, IntVector3 _chunkCubeDistance );
		void     CancelMapStreamingChannel( ushort _uiChannelId );
	}
}
