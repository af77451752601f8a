/*
 * Holds callback objects under 16-bit ticket ids so a later reply can fetch the callback stored
 * when its ticket was created; consuming a ticket removes it, so each callback is returned at most
 * once.
 */
using System.Collections.Generic;

namespace CraftStudio
{
    internal class TicketDispenser
    {
        private Dictionary<ushort, object> maTickets;
        private ushort muiNextTicketId;

        public TicketDispenser()
        {
            maTickets = new Dictionary<ushort, object>();
        }

        public void Clear()
        {
            maTickets.Clear();
        }

        public ushort CreateTicket(object _callback)
        {
            ushort lTicketId = muiNextTicketId;
            // Wraps modulo 0xFFFF, so ids run 0 to 65534 and 65534 is followed by 0; a reused id
            // overwrites any unconsumed callback.
            muiNextTicketId = (ushort)((muiNextTicketId + 1)%0xFFFF);
            maTickets[lTicketId] = _callback;
            return lTicketId;
        }

        public bool TryConsumeTicket<T>(ushort _uiTicketId, out T _callback)
        {
            object lCallback;
            if (maTickets.TryGetValue(_uiTicketId, out lCallback))
            {
                maTickets.Remove(_uiTicketId);
                // The entry is removed before the cast, so a mismatched T throws and the callback
                // is lost.
                _callback = (T)lCallback;
                return true;
            }
            _callback = default(T);
            return false;
        }
    }
}
