/*
 * Callback contract for roster events: entries added, confirmed and removed, user presence changes
 * and incoming chat, each keyed by user or roster entry id.
 */
using CraftStudioMasterCommon;

namespace CraftStudio {
	/**
	 * Called from the master thread.
	 **/
	interface IRosterHandler {
		void OnRosterEntryAdded( RosterEntry _entry, UserPresence _presence );
		void OnRosterEntryConfirmed( long _userId );
		void OnRosterEntryRemoved( long _userId );
		void OnUserPresenceUpdated( long _userId, UserPresence _presence );

		void OnChatMessageReceived( long _rosterEntryId, string _strUsername, string _strText );
	}
}
