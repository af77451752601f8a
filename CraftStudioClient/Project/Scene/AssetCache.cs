/*
 * Loads project assets by id through the client's download call and keeps one entry per id, so
 * requests for the same id share a single download. Callers that arrive before the data is in are
 * queued on the entry. When the data arrives, each queued callback gets the deserialized asset;
 * later callers get it at once. Dispose empties the map, and a download that finishes afterwards
 * is ignored.
 */
using CraftStudioCommon.ProjectData;
using System;
using System.Collections.Generic;

namespace CraftStudio.Project.Scene {
	internal class AssetCache : IDisposable {
		private class AssetEntry {
			public int Users;
			public Asset Asset;
			public ushort TicketId;

			/// <summary>
			/// Callbacks are stored untyped and cast back to Action&lt;T&gt; when the download
			/// completes.
			/// </summary>
			public List<Object> PendingCallbacks = new List<Object>();
		}

		private bool mbIsDisposed;
		private Dictionary<ushort, AssetEntry> mAssetCache = new Dictionary<ushort, AssetEntry>();
		private Client mClient;

		public AssetCache(Client _client) {
			mClient = _client;
		}

		public bool IsEmpty() {
			return mAssetCache.Count == 0;
		}

		public void GetAsset<T>(ushort _id, Action<T> _callback)
		where T : Asset {
			AssetEntry assetEntry;
			if (!mAssetCache.TryGetValue(_id, out assetEntry)) {
				assetEntry = new AssetEntry {
						Users = 1,
						Asset = null
					};
				assetEntry.PendingCallbacks.Add(_callback);
				mAssetCache[_id] = assetEntry;
				mClient.DownloadAsset(_id, null, (_uiAssetId, _uiRevisionId, _data, _uiTicketId) => {
					// Drops the result if the cache was disposed or the id was removed before the
					// download finished.
					if (mbIsDisposed || !mAssetCache.ContainsKey(_id)) {
						return;
					}
					var asset = (T)Asset.Deserialize(_uiAssetId, _data, true);
					assetEntry.Asset = asset;
					foreach (var callback in assetEntry.PendingCallbacks) {
						((Action<T>)callback)(asset);
					}
					// Clearing the queue leaves the entry holding only the asset, so later calls
					// take the immediate branch.
					assetEntry.PendingCallbacks.Clear();
				}, null);
			} else if (assetEntry.Asset != null) {
				_callback((T)assetEntry.Asset);
			} else {
				assetEntry.PendingCallbacks.Add(_callback);
			}
		}


		public void Dispose() {
			if (!mbIsDisposed) {
				mAssetCache.Clear();
				mbIsDisposed = true;
			}
		}
	}
}
