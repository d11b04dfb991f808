/*
 * Enumerates the online session stages, from Start through Joining and Naming to Playing.
 */
using System.Net.Http;

namespace Bars.Online
{
    public enum BarsOnlineStage
    {
        Start,
        Disconnected,
        Joining,
        Naming,
        Waiting,
        Playing,
    }
}
