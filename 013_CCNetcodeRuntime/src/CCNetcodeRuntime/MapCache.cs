using System.Collections;

namespace CCNetcodeRuntime
{
    // The map download side. It keeps no downloads of its own: the game fetches
    // its maps and MapTicket signs the requests, so a tick has nothing to do
    // and its host switches off; the summary carries the ticket's counts.
    public static class MapCache
    {
        public static bool Tick()
        {
            return false;
        }

        public static void Summarize(Hashtable h)
        {
            h[42] = MapTicket.Received;
            h[43] = MapTicket.Cleared;
            h[44] = MapTicket.Decorated;
        }
    }
}
