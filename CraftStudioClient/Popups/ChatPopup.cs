/*
 * Shows a one-to-one chat with a single roster entry as a popup. The constructor builds the
 * picture, the name, a read-only history area and an input box, and the input box's validate
 * handler drives sending. Lines starting with '/' are first tried as local commands, and anything
 * else goes to the master client addressed by the roster entry's Id. Incoming messages arrive
 * through OnChatMessageReceived, and every line, sent or received, becomes a TextBlock in the
 * history area with links created from its text. Open pushes the popup onto the manager's stack,
 * and Close removes it and then calls CloseHandler.
 */
using System;
using System.IO;
using System.Linq;
using CraftStudioCommon.Network;
using CraftStudioMasterCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using CraftStudio.i18n;

namespace CraftStudio.Popups
{
	internal class ChatPopup : Popup<UIManager>
	{
		/// <summary>
		/// Close invokes this after the base close with no null check, so it has to be assigned
		/// before the popup can be closed.
		/// </summary>
		public System.Action		CloseHandler;
		
		private RosterEntry			mRosterEntry;
		private Image				mUserPicture;
		private RichTextArea		mChatTextArea;
		private EditBox				mChatEditBox;
		
		/// <summary>
		/// True only while this popup is on the manager's popup stack, that is between Open and
		/// Close.
		/// </summary>
		public bool					IsOpen { get { return this.Manager.PopupStack.Contains(this); } }
		
		public ChatPopup(UIManager _manager, RosterEntry _entry) : base(_manager)
		{
			this.mRosterEntry = _entry;
			
			this.Texture = null;
			
			this.Padding = new Box(0);
			
			var panel = new Panel(this.Screen, this.Manager.Content.Load<Texture2D>("Sprites/Panels/SimplePanel"), this.Screen.Style.PanelCornerSize);
			panel.AnchoredRect = new AnchoredRect(null, null, null, -10, 640, 400);
			panel.Padding = new Box(10, 10, 15, 10);
			this.AddChild(panel);
	
			var pictureFrame = new Panel(this.Screen, this.Manager.Content.Load<Texture2D>("Sprites/UserPictures/UserPictureFrame"), 10);
			pictureFrame.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-5, -5, 80, 80);
			panel.AddChild(pictureFrame);
			
			// The picture is fetched asynchronously by user name. Until the callback brings a
			// non-null buffer, mUserPicture keeps the manager's default picture, and a null buffer
			// leaves it unchanged.
			UserAccount.GetPicture(_entry.Name, _buffer => { if (_buffer != null) this.mUserPicture.Texture = Texture2D.FromStream(this.Manager.Game.GraphicsDevice, new MemoryStream(_buffer)); });
			this.mUserPicture = new Image(this.Screen, this.Manager.DefaultUserPicture, false);
			this.mUserPicture.Stretch = true;
			pictureFrame.AddChild(this.mUserPicture);

			var onlineStateBox = new BoxGroup(this.Screen, Orientation.Horizontal, 0, Anchor.TopLeft);
			onlineStateBox.AnchoredRect = AnchoredRect.CreateTopAnchored(70, 5, 10, 20);
			panel.AddChild(onlineStateBox);
			
			var friendLabel = new Label(this.Screen, Common.Friend, Anchor.TopLeft);
			friendLabel.Font = this.Screen.Style.MediumFont;
			onlineStateBox.AddChild(friendLabel);
			
			var onlineStateImage = new Image(this.Screen, null, false);
			onlineStateBox.AddChild(onlineStateImage);
			
			var nameLabel = new Label(this.Screen, _entry.Name, Anchor.TopLeft);
			nameLabel.Font = this.Screen.Style.LargeFont;
			nameLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(70, 25, 10, 40);
			panel.AddChild(nameLabel);
			
			this.mChatTextArea = new RichTextArea(this.Screen);
			this.mChatTextArea.IsReadOnly = true;
			// Keeps the newest message in view as blocks are appended.
			this.mChatTextArea.Scrollbar.ScrollToBottom = true;
			this.mChatTextArea.TextBlocks.Clear();
			this.mChatTextArea.AnchoredRect = AnchoredRect.CreateFull(
				0, 70, 
				0, this.Screen.Style.DefaultButtonHeight);
			panel.AddChild(this.mChatTextArea);
			
			this.mChatEditBox = new EditBox(this.Screen, "", null);
			this.mChatEditBox.PlaceholderText = Common.TypeToChat;
			this.mChatEditBox.MaxLength = 500;
			// Validating the edit box is the only path into SendChatMessage.
			this.mChatEditBox.ValidateHandler = e => this.SendChatMessage();
			this.mChatEditBox.AnchoredRect = AnchoredRect.CreateBottomAnchored(
				0, 0, 
				0, this.Screen.Style.DefaultButtonHeight);
			panel.AddChild(this.mChatEditBox);
		}
		
		private void SendChatMessage()
		{
			// Empty input and a disconnected master client are ignored without clearing the box,
			// so the typed text stays for another try.
			if (this.mChatEditBox.Text == "" || this.Manager.Game.MasterClient.IsConnected == false)
				return;
			
			var strText = this.mChatEditBox.Text;
			if (this.HandleChatCommand(strText))
			{
			}
			else
			{
				// On a failed delivery the callback echoes the captured text in the default colour
				// at half strength, e.g. "Message could not be delivered: hi". A successful send
				// adds nothing here.
				this.Manager.Game.MasterClient.SendChatMessage(this.mRosterEntry.Id, strText,
					(ushort _uiTicketId, bool _bSent) =>
					{
						if (_bSent == false)
							this.AppendToChat("Message could not be delivered: " + strText, this.Screen.Style.DefaultTextColor * 0.5f);
					});
			}
			
			// The box is cleared after a handled command and after a send attempt.
			this.mChatEditBox.Text = "";
		}
		
		private bool HandleChatCommand(string _strText)
		{
			// Indexing [0] relies on the caller having already rejected empty text.
			if (_strText[0] != '/')
				return false;
			
			// Splits at the first space only, so "/clear all of it" gives "clear" as the command
			// and leaves the rest in args[1], which the single handled command ignores.
			var args = _strText.Split(new [] {' '}, 2);
			var strCommand = args[0].Substring(1);
			switch (strCommand)
			{
			case "clear":
				this.ClearChat();
				break;
			default:
				// Unknown commands return false, so text such as "/me waves" is sent as an
				// ordinary message.
				return false;
			}
			
			return true;
		}
		
		private void ClearChat()
		{
			this.mChatTextArea.TextBlocks.Clear();
		}
		
		public void Open()
		{
			this.Manager.PushPopup(this);
			// The anchors are set after pushing: 270 from the left, 10 from the right, and the
			// full height.
			this.AnchoredRect.Left = 270;
			this.AnchoredRect.Right = 10;
			this.AnchoredRect.Top = 0;
			this.AnchoredRect.Bottom = 0;
			this.Screen.Focus(mChatEditBox);
		}
		
		override public void Close()
		{
			base.Close();
			
			this.CloseHandler();
		}
		
		internal void OnChatMessageReceived(string _strUsername, string _strText)
		{
			// Prefixes local time and sender, e.g. "[09:30] <sender> hello".
			this.AppendToChat(string.Format("[{0}] <{1}> ", DateTime.Now.ToString("HH:mm"), _strUsername) + _strText);
		}
		
		private void AppendToChat(string _strText)
		{
			// Unlike the overload that takes a colour, this one uses the plain Text block style.
			this.mChatTextArea.TextBlocks.Add(new TextBlock(this.mChatTextArea, RichTextSerialization.CreateLinks(_strText), TextBlockType.Text));
		}

		internal void AppendToChat(string _strText, Color _color)
		{
			this.mChatTextArea.TextBlocks.Add(new TextBlock(this.mChatTextArea, RichTextSerialization.CreateLinks(_strText), _color));
		}
	}
}
