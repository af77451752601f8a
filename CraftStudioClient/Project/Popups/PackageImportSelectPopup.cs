using System;
using System.Collections.Generic;
using System.Linq;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using CraftStudioCommon;
using CraftStudioCommon.ProjectData;
using Ionic.Zip;

namespace CraftStudio.Project.Popups
{
    /// <summary>
    /// A popup that allows selecting the the assets from a project package
    /// and import them to the current project (ala video editing interface)
    /// </summary>
    class PackageImportSelectPopup : Popup<UIManager>, IAssetDataProvider
    {
        /// <summary>
        /// Handler for import (callback on all selected entries)
        /// </summary>
        public Action<List<ushort>> ImportHandler;

        /// <summary>
        /// The project pane we are working for
        /// </summary>
        public Panes.ProjectPane ProjectPane { get; private set; }

        /// <summary>
        /// Handler for cancel
        /// </summary>
        public Action CancelHandler;

        /// <summary>
        /// Asset preview panel on right
        /// </summary>
        private AssetPreviewPanel mAssetPreview;

        /// <summary>
        /// Project entry list on left
        /// </summary>
        private ProjectEntryList mPackageEntryList;

        /// <summary>
        /// The package file data
        /// </summary>
        private DataPackage mDataPackage;

        /// <summary>
        /// The zip file of the data package
        /// </summary>
        private ZipFile mPackageZipFile;

        /// <summary>
        /// List of selected asset ids
        /// </summary>
        private List<UInt16> mlSelectedAssetIds;

        /// <summary>
        /// Map stream instance (for map preview)
        /// </summary>
        private MapStream mMapStream;

        /// <summary>
        /// Map streaming callback for map preview
        /// </summary>
        private Action<CraftStudioCommon.IntVector3, byte[], uint> mMapStreamingCallback;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_projectPane">The project pane that we are working for</param>
        /// <param name="_dataPackage">Data package for which we want to select assets to import</param>
        /// <param name="_zipFile">Zip file in which these data packages exist</param>
        public PackageImportSelectPopup(Panes.ProjectPane _projectPane, DataPackage _dataPackage, ZipFile _zipFile)
            : base(_projectPane.Manager)
        {
            ProjectPane = _projectPane;
            mDataPackage = _dataPackage;
            mPackageZipFile = _zipFile;

            // base incorporation
            AnchoredRect.Width = 1000;
            AnchoredRect.Height = 600;

            // Title label on top
            Label lbl = new Label(this.Screen, CraftStudio.i18n.Common.SelectAssetsToImport);
            lbl.Font = this.Screen.Style.LargeFont;
            lbl.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, this.Screen.Style.DefaultButtonHeight);
            this.AddChild(lbl);

            // create the main splitter for the layout
            Splitter splitter = new Splitter(this.Screen, Direction.Left, false);
            this.AddChild(splitter);
            splitter.SplitterOffset = 350;
            // The splitter leaves one button height plus 10 at the top for the title and at the
            // bottom for the button row.
            splitter.AnchoredRect = AnchoredRect.CreateFull(0, this.Screen.Style.DefaultButtonHeight + 10, 0, this.Screen.Style.DefaultButtonHeight + 10 );

            mPackageEntryList = new ProjectEntryList(ProjectPane, this.Screen, true, true, false);
            splitter.FirstPane = mPackageEntryList;
            splitter.FirstPaneMinSize = 350;

            mAssetPreview = new AssetPreviewPanel(this.Screen, ProjectPane.Manager, this);
            splitter.SecondPane = mAssetPreview;
            // The two minimum pane sizes total 700, which fits in the 1000-wide popup.
            splitter.SecondPaneMinSize = 350;
          
            // Bottom row with cancel button
            BoxGroup BottomRow = new BoxGroup(this.Screen, Orientation.Horizontal, 0, Anchor.Right);
            BottomRow.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 0, 0, this.Screen.Style.DefaultButtonHeight);
            this.AddChild(BottomRow);

            Button ImportButton = new Button(this.Screen, CraftStudio.i18n.Common.Import);
            // Import closes with true, which calls ImportHandler. Cancel goes through Dismiss,
            // which closes with false and calls CancelHandler.
            ImportButton.ClickHandler = (e) => { this.Close(true); };
            BottomRow.AddChild(ImportButton);

            Button CancelButton = new Button(this.Screen, CraftStudio.i18n.Common.Cancel);
            CancelButton.ClickHandler = (e) => { this.Dismiss(); };
            BottomRow.AddChild(CancelButton);

            // register events from entry list
            mPackageEntryList.AssetCheckHandler = (_assetEntry, _bChecked) =>
                {
                    if (_bChecked)
                    {
                        // There is no duplicate check, so checking the same asset twice adds its
                        // id twice.
                        mlSelectedAssetIds.Add(_assetEntry.Id);
                    }
                    else
                    {
                        // Removes only the first matching id. Removing an id that is not in the
                        // list does nothing.
                        mlSelectedAssetIds.Remove(_assetEntry.Id);                        
                    }
                };

            mPackageEntryList.AssetFilterChangeHandler = () => { mAssetPreview.ClearAssetPreview(); };

            mPackageEntryList.EntrySelectHandler = (_entry) =>
                {
                    mAssetPreview.ClearAssetPreview();
                    // A preview is only set up while the client is connected. Otherwise the panel
                    // stays cleared.
                    if (_entry != null && ProjectPane.Client.IsConnected)
                    {
                        ProjectAssetEntry entry = _entry as ProjectAssetEntry;
                        if (entry != null)
                        {
                            mAssetPreview.SetupAssetPreview(entry);
                        }
                    }

                };
        }


        /// <summary>
        /// Open the popup
        /// </summary>
        /// <param name="_lEntries">Entries to display in the asset list</param>
        public void Open(ICollection<ProjectEntry> _lEntries)
        {
            Manager.PushPopup(this);
            Screen.Focus(this.GetFirstFocusableDescendant(Direction.Down));

            // The selection list is created here, so Open must run before any entry can be
            // checked. Every Open starts with an empty selection.
            mlSelectedAssetIds = new List<UInt16>();

            mPackageEntryList.ClearAssets();
            mPackageEntryList.OnProjectEntryListReceived(_lEntries);
        }
  

        /// <summary>
        /// Handler of the dismiss, which calls the handlers and then closes
        /// </summary>
        protected override void Dismiss()
        {
            this.Close(false);
        }

        /// <summary>
        /// Close the popup, call the handlers and reset state
        /// </summary>
        /// <param name="_bDoImport">true to do the import</param>
        private void Close(bool _bDoImport)
        {
            // clear the asset preview and the entry list
            mAssetPreview.ClearAssetPreview();
            mPackageEntryList.ClearAssets();

            // The popup is closed before the handlers run. ImportHandler receives this same list
            // instance, which is not cleared here.
            base.Close();

            if (_bDoImport)
            {
                if (ImportHandler != null)
                {
                    ImportHandler(mlSelectedAssetIds);
                }
            }
            else
            {
                if (CancelHandler != null)
                {
                    CancelHandler();
                }
            }
        }



        // from IAssetDataProvider : download the data for an asset
        public UInt16 DownloadAsset(UInt16 _uiAssetId, byte[] _hash, Action<UInt16, UInt16, byte[], UInt16> _dataReceivedCallback, Action<UInt16, UInt16, int, int, UInt16> _progressCallback)
        {
            // The cast throws if the package entry for this id is not a ProjectAssetEntry.
            ProjectAssetEntry entry = (ProjectAssetEntry)mDataPackage.EntriesById[_uiAssetId];
            
            // Asset 42 becomes "42.<type extension>", looked up in the zip under Assets/<type
            // directory>.
            string strFileName = entry.Id.ToString() + "." + CraftStudioCommon.ProjectData.Asset.AssetTypeExtensions[entry.Type];
            string strFilePath = System.IO.Path.Combine("Assets", CraftStudioCommon.ProjectData.Asset.AssetTypeDirectories[entry.Type]);

            // Retrieve file from zip
            byte[] arrData;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(1024))
            {
                this.mPackageZipFile[System.IO.Path.Combine(strFilePath, strFileName)].Extract(stream);
                arrData = stream.ToArray();
            }
            // The data comes from the zip, so the whole file reaches the callback synchronously
            // before this method returns. 0xffff fills the remaining id slots.
            _dataReceivedCallback(_uiAssetId, 0xffff, arrData, 0xffff);

            return 0xffff;
        }

        // from IAssetDataProvider : create a map streaming channel
        public UInt16 CreateMapStreamingChannel(UInt16 _uiMapId, UInt16 _uiRevisionId, IntVector3 _chunkCubeCenter, IntVector3 _chunkCubeDistance, Action<IntVector3, byte[], UInt32> _callback)
        {
            // download the chunks file
            string strFileName = _uiMapId.ToString() + "." + CraftStudioCommon.ProjectData.Asset.AssetTypeExtensions[ProjectEntryType.Map] + "chunks";
            // The chunks file is the map extension with "chunks" appended. Map 7 becomes "7.<map
            // extension>chunks" under Assets/<map directory>.
            string strFilePath = System.IO.Path.Combine("Assets", CraftStudioCommon.ProjectData.Asset.AssetTypeDirectories[ProjectEntryType.Map]);

            // read and deserialize stream directly from zip file
            MapChunks chunks = new MapChunks();
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(1024))
            {
                this.mPackageZipFile[System.IO.Path.Combine(strFilePath, strFileName)].Extract(stream);
                // Extract leaves the stream positioned at its end, so it is rewound before
                // deserializing. Without this the reader would start past the data.
                stream.Position = 0;

                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
                {
                    chunks = MapChunks.Deserialize(reader);
                }
            }

            // create a map stream instance and chunk queue, then send just like a server would
            mMapStream = new MapStream(chunks);
            // The callback must be stored before sending, because SendAllNearMapChunks reads this
            // field.
            mMapStreamingCallback = _callback;
            mMapStream.SetupChunkQueue(_chunkCubeCenter, _chunkCubeDistance);
            // All chunks queued around the center are delivered before this method returns.
            SendAllNearMapChunks();

            return 0xffff;
        }

        // upated the location of the map streaming channel
        public void UpdateMapStreamingChannelLocation(UInt16 _uiChannelId, IntVector3 _chunkCubeCenter, IntVector3 _chunkCubeDistance)
        {
            // A channel must have been created and not cancelled, since mMapStream is null
            // otherwise.
            mMapStream.SetupChunkQueue(_chunkCubeCenter, _chunkCubeDistance);
            SendAllNearMapChunks();
        }

        // send all queued map chunks to the streaming callback
        private void SendAllNearMapChunks()
        {
            while (!mMapStream.IsChunkQueueEmpty)
            {
                MapChunk chunk;
                // The queue size passed below is read after this dequeue, so it counts the chunks
                // still pending. The last chunk reports the emptied queue's size.
                IntVector3 vPosition = mMapStream.GetChunkFromQueue(out chunk);
                // A position with no chunk is still reported, with an empty byte array.
                mMapStreamingCallback(vPosition, chunk != null ? chunk.CompressedChunkData : new byte[0], mMapStream.ChunkQueueSize);
            }
        }

        // cancel a map streaming channel
        public void CancelMapStreamingChannel(UInt16 _uiChannelId)
        {
            // After this, updating the channel location needs a new CreateMapStreamingChannel
            // first.
            mMapStreamingCallback = null;
            mMapStream = null;
        }
    }
}
