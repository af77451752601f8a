/*
 * Editor tab for a sound asset, with import, play and stop buttons, a hint panel, revision
 * controls and a chat pane in a splitter. An imported file is checked by decoding it as OGG, then
 * as a SoundEffect. Only if one succeeds are its raw bytes sent through SetSoundRawData. Received
 * asset data and ReplaceSoundRawData messages rebuild playback through SetupSoundEffect, which
 * keeps an OggSong or a SoundEffect with its instance. While data is cleared, a spinning wheel
 * replaces the main group in the splitter's first pane.
 */
using System;
using System.IO;
using CraftStudio.Panes;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.Audio;
using NuclearWinter.UI;

namespace CraftStudio.Project.Sound
{
	class SoundTab : AssetTabChannel
	{
		public CraftStudioCommon.ProjectData.Sound Sound { get; private set; }

		Splitter mMainSplitter;
		Group mMainGroup;

		SoundEffect mSoundEffect;
		SoundEffectInstance mSoundEffectInstance;
		OggSong mOggSong;

		/// <summary>
		/// One dialog shared by every tab, created in the static constructor, so the last chosen
		/// folder carries over between tabs.
		/// </summary>
		static object sSoundOpenDialog; // We use object so we don't have to reference System.Windows.Forms on Linux

		static SoundTab()
		{
			SetupNativeFileDialogs();
		}
		
		#region Native File Dialogs

		/// <summary>
		/// Note: this code is run only once for all SoundTabs, who therefore share the same OpenFileDialog.
		/// The idea is to remember the last selected directory for everyone.
		/// </summary>
		static void SetupNativeFileDialogs()
		{
			sSoundOpenDialog = new System.Windows.Forms.OpenFileDialog()
			{
				Filter = "Sound files (*.wav, *.ogg, *.oga)|*.wav;*.ogg;*.oga|All files (*.*)|*.*",
				InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
			};
		}

		#endregion
		
		public SoundTab(ProjectPane _projectPane, ProjectAssetEntry _assetEntry)
			: base(_projectPane, _assetEntry)
		{
			// Build main splitter
			mMainSplitter = new Splitter(NotebookTab.Screen, Direction.Right, false);
			// The top offset of 40 leaves room for the revision bar added to the same page group
			// below.
			mMainSplitter.AnchoredRect = AnchoredRect.CreateFull(10, 40, 10, 10);
			NotebookTab.PageGroup.AddChild(mMainSplitter);

			mMainGroup = new Group(NotebookTab.Screen);
			mMainSplitter.FirstPane = mMainGroup;
			mMainSplitter.FirstPaneMinSize = 300;

			var _editPanelBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal);
			_editPanelBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 40);
			mMainGroup.AddChild(_editPanelBoxGroup);
			
			var importButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.ImportIcon, Anchor.Center, CraftStudio.i18n.Common.ImportSound);
			importButton.ClickHandler = btn => PrepareImportSound();
			var playButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.PlayButtonTex, Anchor.Center, CraftStudio.i18n.Common.PlaySound);
			playButton.IconColor = NotebookTab.Screen.Style.DefaultTextColor * 0.8f;
			// Play and Stop act on whichever playable object SetupSoundEffect built; if neither
			// exists, the click does nothing.
			playButton.ClickHandler = e =>
			                          {
			                          	if (mSoundEffectInstance != null)
			                          		mSoundEffectInstance.Play();
			                          	else if (mOggSong != null)
			                          		mOggSong.Play();
			                          };
			var stopButton = new Button(NotebookTab.Screen, "", ProjectPane.Manager.StopButtonTex, Anchor.Center, CraftStudio.i18n.Common.StopSound);
			stopButton.IconColor = NotebookTab.Screen.Style.DefaultTextColor * 0.8f;
			stopButton.ClickHandler = e =>
			                          {
			                          	if (mSoundEffectInstance != null)
			                          		mSoundEffectInstance.Stop();
			                          	else if (mOggSong != null)
			                          		mOggSong.Stop();
			                          };
			_editPanelBoxGroup.AddChild(importButton, true);
			_editPanelBoxGroup.AddChild(playButton, true);
			_editPanelBoxGroup.AddChild(stopButton, true);
			
			var toolPanel = new Panel(NotebookTab.Screen, ProjectPane.Manager.ToolPanelTex, NotebookTab.Screen.Style.PanelCornerSize);
			toolPanel.AnchoredRect = AnchoredRect.CreateFull(0, 40, 0, 0);
			mMainGroup.AddChild(toolPanel);
						
			var label = new Label(NotebookTab.Screen, "You can import Wave PCM and OGG Vorbis sounds.");
			label.WrapText = true;
			toolPanel.AddChild(label);

			// Attach asset version and button
			var assetVersionBoxGroup = new BoxGroup(NotebookTab.Screen, Orientation.Horizontal);
			assetVersionBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(10, 10, 10, 30);
			NotebookTab.PageGroup.AddChild(assetVersionBoxGroup);

			assetVersionBoxGroup.AddChild(mAssetRevisionDropDownBox, true);
			assetVersionBoxGroup.AddChild(mSaveOrRestoreRevisionButton);
			
			// Attach everything
			
			mMainSplitter.SecondPane = mChatRoom;
			mChatRoom.ToggleChat(true);

			mSpinningWheel.Color = NotebookTab.Screen.Style.DefaultTextColor * 0.3f;
			
			Subscribe();
		}
		
		/// <summary>
		/// Stops any playback before the modal dialog opens.
		/// </summary>
		void PrepareImportSound()
		{
			if (mSoundEffectInstance != null)
				mSoundEffectInstance.Stop();
			if (mOggSong != null)
				mOggSong.Stop();
			
			PrepareImportSoundWindows();
		}
		
		void PrepareImportSoundWindows()
		{
 			var dlg = (System.Windows.Forms.OpenFileDialog)sSoundOpenDialog;

        	var result = dlg.ShowDialog();

        	if (result != System.Windows.Forms.DialogResult.OK)
        		return;

        	// Remembers the chosen file's folder for the next import in any tab.
        	dlg.InitialDirectory = Path.GetDirectoryName(dlg.FileName);
			
			ImportSound(dlg.FileName);   	
		}
		
		/// <summary>
		/// Validates by decoding: the OGG attempt opens the file by path, and only if it throws is
		/// the byte array tried as a SoundEffect. The decoded objects are disposed at once, because
		/// they serve only as a check. A WAV file fails the first attempt and passes the second, so
		/// it is uploaded. When both fail, only the second error is shown.
		/// </summary>
		void ImportSound(string strFilename)
		{
			var data = File.ReadAllBytes(strFilename);
		
			Exception strErrorMessage = null;
			
			try
			{
				var oggSong = new OggSong(strFilename);
				oggSong.Dispose();
				strErrorMessage = null;
			}
			catch (Exception e)
			{
				strErrorMessage = e;
			}
				
			if (strErrorMessage != null)
			{
				strErrorMessage = null;
				try
				{
					using (var ms = new MemoryStream(data))
					{
						var se = SoundEffect.FromStream(ms);
						se.Dispose();
					}
					strErrorMessage = null;
				}
				catch (Exception e)
				{
					strErrorMessage = e;
				}
			}
			
			if (strErrorMessage != null)
			{
				ProjectPane.Manager.MessagePopup.Setup(CraftStudio.i18n.Common.CouldNotLoadSoundTitle,
				                                       string.Format(CraftStudio.i18n.Common.CouldNotLoadSound, strErrorMessage.Message),
				                                       CraftStudio.i18n.Common.Close, false, null);
				ProjectPane.Manager.MessagePopup.Open(600, 300);
				return;
			}
			
			// Local playback stays empty until new raw data arrives through OnAssetDataReceived or
			// ApplyAssetMessage.
			ClearSoundEffect();
				
			ProjectPane.Client.SetSoundRawData(AssetEntry.Id, data);
		}

		public override void OnTabClosed()
		{
			ClearSoundEffect();
			base.OnTabClosed();
		}

		public override void OnAssetDataReceived(ushort _uiAssetId, ushort _uiRevisionId, byte[] _data, ushort _uiTicketId)
		{
			// Clearing first also shows the spinning wheel, which is hidden only after the new
			// sound is deserialized and set up.
			ClearAssetData();

			this.Sound = (CraftStudioCommon.ProjectData.Sound)Asset.Deserialize(_uiAssetId, _data, true);

			SetupSoundEffect();

			HideSpinningWheel();

			base.OnAssetDataReceived(_uiAssetId, _uiRevisionId, _data, _uiTicketId);
		}
		
		protected override void ClearAssetData()
		{
			this.Sound = null;
			ClearSoundEffect();
			ShowSpinningWheel();
		}

		public override void ApplyAssetMessage(ServerMessageType _msgType, NetBuffer _msg)
		{
			// Live raw-data replacement applies only when muiRevisionId equals ushort.MaxValue and
			// a Sound is loaded; otherwise the message goes straight to the base class.
			if (muiRevisionId != ushort.MaxValue || Sound == null)
			{
				base.ApplyAssetMessage(_msgType, _msg);
				return;
			}

			switch (_msgType)
			{
				case ServerMessageType.ReplaceSoundRawData:
					// Payload is a 32-bit length followed by that many bytes; other message types
					// reach only the base handler.
					var rawLength = _msg.ReadUInt32();
					var rawData = _msg.ReadBytes((int)rawLength);
					Sound.ReplaceRawData(rawData);
					SetupSoundEffect();
					break;
			}

			base.ApplyAssetMessage(_msgType, _msg);
		}

		void ClearSoundEffect()
		{
			if (mSoundEffect != null)
			{
				// The instance is released before its SoundEffect; SetupSoundEffect assigns them
				// together.
				mSoundEffectInstance.Dispose();
				mSoundEffectInstance = null;
				mSoundEffect.Dispose();
				mSoundEffect = null;
			}
			if (mOggSong != null)
			{
				mOggSong.Dispose();
				mOggSong = null;
			}
		}

		/// <summary>
		/// Tries the raw data as OGG first; on success the stream is left to the OggSong and not
		/// disposed here. On failure the stream is disposed and a fresh one is tried as a
		/// SoundEffect. If both fail, nothing is kept and no error is shown.
		/// </summary>
		void SetupSoundEffect()
		{
			ClearSoundEffect();

			if (Sound.RawData == null)
				return;

			var stream = new MemoryStream(Sound.RawData);

			try
			{
				mOggSong = new OggSong(stream);
			}
			catch
			{
				stream.Dispose();

				try
				{
					using (var ms = new MemoryStream(Sound.RawData))
					{
						mSoundEffect = SoundEffect.FromStream(ms);
						mSoundEffectInstance = mSoundEffect.CreateInstance();
					}
				}
				catch
				{
				}
			}
		}

		protected override void ShowSpinningWheel()
		{
			// Only resets and swaps in the wheel when it is not already shown, so repeated calls
			// do not restart it.
			if (mSpinningWheel.Parent == null)
			{
				mSpinningWheel.Reset();
				mMainSplitter.FirstPane = mSpinningWheel;
			}
		}

		protected override void HideSpinningWheel()
		{
			if (mSpinningWheel.Parent != null)
				mMainSplitter.FirstPane = mMainGroup;
		}
	}
}
