/*
 * Receives project events parsed off the network, grouped by the channel they came from: project
 * metadata, members, project entries, game controls, asset rooms and a firehose of chat and asset
 * messages. Members and entries come as packs followed by a completion call, while game controls
 * come as one list. Most calls identify their subject by a ushort id for a member, entry, asset,
 * channel or game control.
 */
using Lidgren.Network;
using CraftStudioCommon;
using CraftStudioCommon.Network;
using CraftStudioMasterCommon;
using NuclearOT;
using System.Collections.Generic;

namespace CraftStudio.Project {
	/**
	 * Definite callback functions from the project thread.
	 **/
	internal interface IProjectHandler {
		//Messages from the metadata channel.
		void OnProjectMembershipRequestRequired();
		/// <summary>
		/// Hands over the raw incoming message, leaving its reading to the implementer, unlike the
		/// typed change notifications that follow.
		/// </summary>
		void OnProjectMetadataReceived( NetIncomingMessage _msg );
		void OnProjectTypeChanged( ProjectType _type );
		void OnProjectNameChanged( string _strName );
		void OnProjectStartupSceneChanged( ushort _uiSceneId );
		void OnProjectScriptAPIVersionChanged( ushort _uiScriptAPIVersion );
		void OnProjectMembershipPolicyChanged( CraftStudioCommon.Project.ProjectMembershipPolicy _membershipPolicy );
		void OnProjectDefaultMemberRoleChanged( ProjectMember.MemberRole _role );
		void OnProjectDescriptionChanged( string _strDescription );
		void OnProjectWhiteboardReceived( byte[] _data );
		/// <summary>
		/// Whiteboard edits arrive as a document transform tagged with the id of the member who
		/// made them.
		/// </summary>
		void OnProjectWhiteboardMutated( ushort _uiMemberId, DocTransform _transform );

		//Messages from the member channel.
		void OnMemberListPackReceived( List<ProjectMember> _lMembers );
		/// <summary>
		/// Signals that the member list packs have ended.
		/// </summary>
		void OnMemberListComplete();
		void OnMemberAdded( ProjectMember _member );
		void OnMemberRemoved( ushort _uiMemberId );
		void OnMemberPresenceUpdated( ushort _uiMemberId, ProjectMember.MemberPresence _presence );
		void OnMemberRoleUpdated( ushort _uiMemberId, ProjectMember.MemberRole _role );
		void OnMemberAccountTypeUpdated( ushort _uiMemberId, UserAccountType _accountType );

		//Messages from the entry channel.
		void OnProjectEntryListPackReceived( List<ProjectEntry> _lEntries );
		/// <summary>
		/// Signals that the entry list packs have ended.
		/// </summary>
		void OnProjectEntryListComplete();
		void OnProjectEntryAdded( ProjectEntry _entry );
		/// <summary>
		/// Trashing and deletion are separate notifications; an untrashed asset is reported through
		/// OnAssetUntrashed on the asset channel.
		/// </summary>
		void OnAssetTrashed( ushort _uiEntryId );
		void OnProjectEntryDeleted( ushort _uiEntryId );
		void OnProjectEntryNameChanged( ushort _uiEntryId, string _strEntryName );
		/// <summary>
		/// Carries the new parent and the position to insert at within it.
		/// </summary>
		void OnProjectEntryParentChanged( ushort _uiEntryId, ushort _uiParentId, ushort _uiInsertIndex );
		void OnProjectEntryLockUpdated( ushort _uiEntryId, bool _bIsLocked );

		//Messages from the GameControl channel.
		void OnGameControlsListReceived( List<GameControl> _lGameControls );
		void OnGameControlAdded( GameControl _gameControl );
		void OnGameControlRemoved( ushort _uiGameControlId );
		void OnGameControlReordered( ushort _uiGameControlId, ushort _uiIndex );
		void OnGameControlNameUpdated( ushort _uiGameControlId, string _strName );
		void OnGameControlTypeUpdated( ushort _uiGameControlId, GameControl.ControlType _type );
		void OnGameControlSourceUpdated( ushort _uiGameControlId, GameControl.ControlSource _source );
		/// <summary>
		/// The flag picks the positive or the negative binding of the control.
		/// </summary>
		void OnGameControlKeyUpdated( ushort _uiGameControlId, bool _bPositive, Microsoft.Xna.Framework.Input.Keys _key );
		void OnGameControlButtonIndexUpdated( ushort _uiGameControlId, bool _bPositive, byte _uiButtonIndex );
		void OnGameControlJoystickIndexUpdated( ushort _uiGameControlId, byte _uiJoystickIndex );
		void OnGameControlJoystickAxisIndexUpdated( ushort _uiGameControlId, byte _uiJoystickAxisIndex );
		void OnGameControlJoystickAxisDeadZoneUpdated( ushort _uiGameControlId, float _fDeadZone );
		void OnGameControlAxisSensitivityUpdated( ushort _uiGameControlId, float _fSensitivity );
		void OnGameControlAxisGravityUpdated( ushort _uiGameControlId, float _fGravity );
		void OnGameControlAxisSnapUpdated( ushort _uiGameControlId, bool _bSnap );

		//Messages from the asset channels.
		void OnRoomSubscriberListReceived( MessageRoomType _roomType, ushort _uiChannelId, List<AssetSubscriber> _lSubscribers );
		void OnRoomSubscriberAdded( MessageRoomType _roomType, ushort _uiChannelId, ushort _uiMemberId );
		void OnRoomSubscriberRemoved( MessageRoomType _roomType, ushort _uiChannelId, ushort _uiMemberId );
		void OnAssetRevisionCreated( ushort _uiAssetId, ushort _uiRevisionId, string _strRevisionName );
		void OnAssetUntrashed( ushort _uiAssetId );

		//Messages from the firehose channel.
		void OnChatMessageReceived( MessageRoomType _roomType, ushort _uiChannelId, string _strUsername, string _strText );
		/// <summary>
		/// Asset messages are passed raw with their message type, so the implementer decodes each
		/// one for its asset.
		/// </summary>
		void OnAssetChannelMessageReceived( ushort _uiAssetId, ServerMessageType _msgType, NetIncomingMessage _msg );
	}
}
