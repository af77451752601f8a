/*
 * Numbers the messages a client sends to a project server. Members take implicit values counting
 * up from 0 in declaration order. Inserting, removing or reordering any member shifts every value
 * after it, and both ends must then use the same order.
 */
namespace CraftStudioCommon.Network
{
    // Sent as one byte, first of every message to the project server.
    public enum ClientMessageType : byte
    {
        // Server-level
        QueryProjectList,
        QueryProjectTemplateList,
        ListProjects,
        CreateProject,
        DeleteProject,

        // Project opening, settings and whiteboard
        OpenProject,
        /// <summary>
        /// OpenProject is 5 and this is 6. By comparison, ServerMessageType's OpenProject is 6,
        /// because the two enums are numbered independently.
        /// </summary>
        RequestProjectMembership,
        SetProjectType,
        SetProjectName,
        SetProjectStartupScene,
        SetProjectScriptAPIVersion,
        SetProjectMembershipPolicy,
        SetProjectDefaultMemberRole,
        SetProjectDescription,
        MutateProjectWhiteboard,

        // Members
        SetProjectMemberRole,
        WhitelistProjectMember,
        BlacklistProjectMember,
        RemoveProjectMember,

        // Game controls
        AddGameControl,
        /// <summary>
        /// AddGameControl is 19 and this is 20. The game-control setters run through
        /// SetGameControlAxisSnap at 32.
        /// </summary>
        RemoveGameControl,
        SetGameControlOrder,
        SetGameControlName,
        SetGameControlType,
        SetGameControlSource,
        SetGameControlKey,
        SetGameControlButtonIndex,
        SetGameControlJoystickIndex,
        SetGameControlJoystickAxisIndex,
        SetGameControlJoystickAxisDeadZone,
        SetGameControlAxisSensitivity,
        SetGameControlAxisGravity,
        SetGameControlAxisSnap,

        // Rooms and chat
        Subscribe,
        Unsubscribe,
        /// <summary>
        /// This is 35 here but 43 in ServerMessageType, so a value must be read against the enum
        /// for the direction it travels.
        /// </summary>
        SendChatMessage,
        UpdateCamera,
        UpdateDocumentSubscriberCaret,

        // Project entries
        CreateProjectEntry,
        DuplicateProjectEntry,
        SetProjectEntryName,
        SetProjectEntryParent,
        SetProjectEntryLock,
        TrashProjectEntry,
        UntrashProjectEntry,
        DeleteProjectEntry,
        CreateProjectEntryRevision,
        RestoreProjectEntryRevision,

        // Asset data transfer
        CreateProjectEntryDownloadTicket,
        CloseProjectEntryDownloadTicket,
        CreateProjectEntryUploadTicket,
        CreateProjectEntryRevisionUploadTicket,
        /// <summary>
        /// AssetUploadChunk is 52.
        /// </summary>
        AssetUploadChunk,
        CancelAssetStreaming,
        RequestMapStreaming,
        MoveMapStreamingChannel,
        StopMapStreaming,

        // Nodes (model and scene)
        CreateProjectNode,
        /// <summary>
        /// Duplication is split by asset kind (DuplicateModelNode 58, DuplicateSceneNode 59), while
        /// the name, parent, delete and transform setters that follow (60 to 65) have no model or
        /// scene variant.
        /// </summary>
        DuplicateModelNode,
        DuplicateSceneNode,
        SetNodeName,
        SetNodeParent,
        DeleteNode,
        SetNodePosition,
        SetNodeOrientation,
        SetNodeScale,
        SetModelNodePivotOffset,

        // Model
        SetModelBlockSize,
        SetBlockUVUnwrapMode,
        SetBlockUVQuadOffset,
        SetBlockUVQuadTransform,
        AddAnimationToModel,
        RemoveAnimationFromModel,

        // Texture (model, tile set, font)
        SetTextureSize,
        SetTexelRect,
        SetTexelDataRect,

        // Tile set
        SetTileSetTileSize,
        SetBlockTypeShape,
        SetBlockTypeUVUnwrapMode,
        SetBlockTypeUVQuadOffset,
        SetBlockTypeUVQuadTransform,

        // Map
        SetMapTileSetId,
        SetMapBlockCuboidAt,

        // Model animation
        SetModelAnimationDuration,
        SetModelAnimationHoldLastKeyframe,
        SetModelAnimationNodeKeyFrame,
        RemoveModelAnimationNodeKeyFrame,
        MoveModelAnimationNodeKeyFrame,

        // Scene components
        AddGameObjectComponent,
        RemoveGameObjectComponent,
        MutateGameObjectComponent,

        // Script (text, properties, visual)
        MutateScript,
        MutateScriptAddInput,
        MutateScriptRemoveInput,
        MutateScriptInputName,
        MutateScriptInputType,
        MutateScriptInputDefaultValue,
        MutateScriptCreateNode,
        MutateScriptDuplicateNodeString,
        MutateScriptDeleteNodeString,
        MutateScriptSetNodePosition,
        MutateScriptAttachNodeString,
        MutateScriptDetachNodeString,
        MutateScriptAttachNodePiece,
        MutateScriptDetachNodePiece,
        MutateScriptSetNodeHoleValue,

        // Document, sound, font
        MutateDocument,
        MutateSoundRawData,
        MutateFontBaseCharacterSize,
        /// <summary>
        /// The last member is 109, well within the single byte.
        /// </summary>
        MutateFontCharacterOffset,
    }
}
