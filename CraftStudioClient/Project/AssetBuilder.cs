/*
 * Tracks the state of asset transfers that move in chunks over a Lidgren connection. AssetDownload
 * holds the completion and progress callbacks and gathers incoming bytes into a memory stream.
 * SetupBuffer must be called before that stream is written. AssetUpload walks a byte array,
 * writing one chunk per outgoing message and advancing its position until the data runs out.
 */
using System;
using System.IO;
using Lidgren.Network;
using CraftStudio.Render;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace CraftStudio.Project
{
    class AssetDownload
    {
        public UInt16	AssetId;
		public UInt16	RevisionId;
        public int		Size;

        public MemoryStream		MemoryStream;
        public BinaryWriter		Writer;

		public Action<UInt16, UInt16, byte[], UInt16>	Callback;
		public Action<UInt16, UInt16, Int32, Int32, UInt16> ProgressCallback;

		public AssetDownload(UInt16 _uiAssetId, UInt16 _uiRevisionId, Action<UInt16, UInt16, byte[], UInt16> _callback, Action<UInt16, UInt16, Int32, Int32, UInt16> _progressCallback)
        {
			Callback		= _callback;
			ProgressCallback	= _progressCallback;
			AssetId			= _uiAssetId;
			RevisionId		= _uiRevisionId;
        }

        /// <summary>
        /// MemoryStream and Writer stay null until this runs, and _iSize only sets the stream's
        /// starting capacity.
        /// </summary>
        public void SetupBuffer(int _iSize)
        {
            Size = _iSize;
            MemoryStream = new MemoryStream(_iSize);
            Writer = new BinaryWriter(MemoryStream);
        }
    }
    
    class AssetUpload
    {
        public UInt16	AssetId;
        public byte[]	Data;
		/// <summary>
		/// Offset of the next unsent byte in Data; starts at 0 and only grows.
		/// </summary>
		int				miPosition;
        
        public AssetUpload(UInt16 _uiAssetId, byte[] _data)
        {
            AssetId = _uiAssetId;
            Data = _data;
        }

        public bool WriteNextChunkMessage(NetOutgoingMessage _msg, int _iLength)
        {
			// Tested before the position advances. With Data of 10 bytes and chunks of 4, calls
			// send 4, 4 and 2 bytes; the third gives 8+4>=10, so it is the last. Empty Data
			// returns true at once after writing zero bytes.
			bool bLast = miPosition + _iLength >= Data.Length;
			int iRead = Math.Min(_iLength, Data.Length - miPosition);

			_msg.Write((Byte) CraftStudioCommon.Network.ClientMessageType.AssetUploadChunk);
			_msg.Write(AssetId);
			_msg.Write(Data, miPosition, iRead);
            miPosition += iRead;
        	return bLast;
        }
    }
}
