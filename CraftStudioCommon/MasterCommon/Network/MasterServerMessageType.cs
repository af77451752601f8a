namespace CraftStudioMasterCommon.Network
{
    // Sent as one byte, first of every message between the client and the master server.
    public enum MasterServerMessageType : byte
    {
        LiveProjectListRequest,
        LiveProjectList,
        ServerIntroduction,
        ServerAuthenticationKey,
        OnlinePlayersCount,

        FetchRoster,
        FetchRosterResponse,
        AddRosterEntry,
        AddRosterEntryResponse,
        AddedRosterEntry,
        ConfirmRosterEntry,
        ConfirmRosterEntryResponse,
        ConfirmedRosterEntry,
        RemoveRosterEntry,
        RemoveRosterEntryResponse,
        RemovedRosterEntry,
        UpdatedRosterEntry,

        SendChatMessage,
        SendChatMessageResponse,
        ChatMessageReceived,
    }
}
