/*
 * Holds an action-id pattern: 12 to 96 letters, digits, underscores or hyphens.
 */
using System.Text.RegularExpressions;

namespace Bars.Online
{
  public static class BarsOnlineCommands
  {
    static readonly Regex ActionId = new Regex("^[A-Za-z0-9_-]{12,96}$", RegexOptions.CultureInvariant);
  }
}
