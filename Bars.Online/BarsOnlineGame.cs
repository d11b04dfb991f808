/*
 * Constants that identify the game to the online service: the push app id, pool and game id, three
 * platform names, and a connection-lost message.
 */
namespace Bars.Online
{
  public static class BarsOnlineGame
  {
    public const string PushAppId = "bars-or-badge-3d";
    public const string Pool = "3d";
    public const string GameId = "bars-or-badge";
    public static readonly string[] Platforms = new[] { "android", "windows", "xbox" };
    public const string ConnectionLostMessage = "The connection to the institution dropped before the server answered. Nothing was changed. Try again in a moment.";
  }
}
