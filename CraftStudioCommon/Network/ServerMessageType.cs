/*
 * Numbers the messages a project server sends. Members count up from 0 in declaration order. An
 * alias such as ChatMessage takes the value of the member it names instead of a new one, and the
 * next plain member continues from the alias's value plus one. This is why the alias blocks below
 * must end on the alias of their block's last member.
 */
namespace CraftStudioCommon.Network
{
    // Sent as one byte, first of every message from the project server.
    // Aliases: names the tabs use for the same message share its value.
    public enum ServerMessageType : byte
    {
        /// <summary>
        /// AuthenticationRequest is 0.
        /// </summary>
        AuthenticationRequest,

        // Server-level
        ProjectList,
        ProjectAdded,
        ProjectRemoved,
        ProjectTemplateList,
        CreateProject,

        // Project opening, settings and whiteboard
        OpenProject,
        ProjectMembershipRequestRequired,
        RequestProjectMembership,
        ProjectMembershipSuccess,
        SetProjectType,
        SetProjectName,
        SetProjectStartupScene,
        SetProjectScriptAPIVersion,
        SetProjectMembershipPolicy,
        SetProjectDefaultMemberRole,
        SetProjectDescription,
        SetProjectWhiteboard,
        MutateProjectWhiteboard,

        // Members
        ProjectMemberList,
        AddProjectMember,
        RemoveProjectMember,
        SetProjectMemberPresence,
        SetProjectMemberRole,
        SetProjectMemberAccountType,

        // Game controls
        GameControlsList,
        GameControlAdded,
        GameControlRemoved,
        GameControlOrderSet,
        GameControlNameSet,
        GameControlTypeSet,
        GameControlSourceSet,
        GameControlKeySet,
        GameControlJoystickButtonIndexSet,
        GameControlJoystickIndexSet,
        GameControlJoystickAxisIndexSet,
        GameControlJoystickAxisDeadZoneSet,
        GameControlAxisSensitivitySet,
        GameControlAxisGravitySet,
        GameControlAxisSnapSet,

        // Rooms and chat
        SubscriberList,
        SubscriberAdded,
        SubscriberRemoved,
        SendChatMessage,
        /// <summary>
        /// ChatMessage equals SendChatMessage, 43, so ProjectEntryList continues at 44.
        /// </summary>
        ChatMessage = SendChatMessage,

        // Project entries
        ProjectEntryList,
        ProjectEntryListProcessed,
        AddProjectEntry,
        CreateProjectEntry,
        DuplicateProjectEntry,
        SetProjectEntryName,
        SetProjectEntryParent,
        SetProjectEntryLock,
        TrashProjectEntry,
        UntrashProjectEntry,
        RemoveProjectEntry,
        CreateProjectEntryRevision,
        ProjectEntryTicketCreationFailed,

        // Asset data transfer
        CreateProjectEntryDownloadTicket,
        CreateProjectEntryRevisionDownloadTicket,
        CloseProjectEntryDownloadTicket,
        CreateProjectEntryUploadTicket,
        MapStreamingChunks,

        // Asset messages (u16 asset id follows the type)
        ForceAssetReload,
        AssetEdited,
        AssetCameraUpdate,

        // Nodes (model and scene)
        CreateNode,
        DuplicateNode,
        SetNodeName,
        SetNodeParent,
        DeleteNode,
        SetNodePosition,
        SetNodeOrientation,
        SetNodeScale,
        /// <summary>
        /// These aliases repeat 65 to 72. Because the block ends on SetNodeScale's value,
        /// SetNodePivotOffset gets 73. Ending the block on an earlier value would make the next
        /// member collide with an existing one.
        /// </summary>
        AssetMessage_CreateNode = CreateNode,
        AssetMessage_DuplicateNode = DuplicateNode,
        AssetMessage_SetNodeName = SetNodeName,
        AssetMessage_SetNodeParent = SetNodeParent,
        AssetMessage_DeleteNode = DeleteNode,
        AssetMessage_SetNodePosition = SetNodePosition,
        AssetMessage_SetNodeOrientation = SetNodeOrientation,
        AssetMessage_SetNodeScale = SetNodeScale,
        SetNodePivotOffset,

        // Model
        SetModelBlockSize,
        SetModelBlockUVUnwrapMode,
        SetModelBlockUVQuadOffset,
        SetModelBlockUVQuadTransform,
        AddModelAnimation,
        RemoveModelAnimation,

        // Texture (model, tile set, font)
        SetAssetSurfaceSize,
        SetTexelRect,
        SetTexelDataRect,
        /// <summary>
        /// The aliases repeat 80 to 82, so AssetTileSize continues at 83.
        /// </summary>
        AssetTextureSize = SetAssetSurfaceSize,
        AssetTexelRect = SetTexelRect,
        AssetTexelData = SetTexelDataRect,

        // Tile set
        AssetTileSize,
        AssetBlockTypeShape,
        AssetBlockTypeUVUnwrapMode,
        AssetBlockTypeUVQuadOffset,
        AssetBlockTypeUVQuadTransform,

        // Map
        SetMapTileSetId,
        SetMapBlockCuboidAt,

        // Model animation
        ModelAnimationDurationChanged,
        ModelAnimationSetHoldLastKeyframe,
        ModelAnimationKeyFrameSet,
        ModelAnimationKeyFrameRemoved,
        ModelAnimationKeyFrameMoved,

        // Scene components
        AssetMessage_CreateGameObjectComponent,
        AssetMessage_DeleteComponent,
        AssetMessage_ApplyComponentMessage,

        // Script (text, properties, visual)
        TransformScriptContent,
        UpdateCaretPosition,
        AddScriptProperty,
        RemoveScriptProperty,
        SetScriptPropertyName,
        SetScriptPropertyType,
        SetScriptPropertyDefaultValue,
        CreateScriptNode,
        CreateScriptNodeString,
        DeleteScriptNodeString,
        MoveScriptNode,
        AttachScriptNode,
        DetachScriptNodeString,
        AttachScriptNodePiece,
        DetachScriptNodePiece,
        UpdateNodeHoleValue,

        // Document
        DocumentStateChanged,
        MemberCaretChanged,

        // Sound
        ReplaceSoundRawData,

        // Font
        SetFontBaseCharacterSize,
        SetFontCharacterOffset,

        // To the requester only, after the echo of a node creation: u16 ticket, u16 asset id, u32 new node id.
        NodeCreated,
    }
}
