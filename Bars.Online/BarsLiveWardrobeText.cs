using System.Linq;

namespace Bars.Online
{
    /// <summary>The wardrobe page built from the section as read.</summary>
    public static class BarsLiveWardrobeText
    {
        /// <summary>
        /// The summary leads; each garment then offers the one thing that can be done with it: a
        /// worn one comes off, any other goes on in its slot.
        /// </summary>
        public static BarsLiveWardrobePage Page(BarsLiveWardrobe wardrobe) => new BarsLiveWardrobePage
        {
            visible = wardrobe.present,
            lines = !wardrobe.present ? System.Array.Empty<BarsLiveWardrobeLine>() : new[] { new BarsLiveWardrobeLine { text = wardrobe.summary } }
                .Concat(wardrobe.garments.Select(g => new BarsLiveWardrobeLine
                {
                    text = g.name + (g.worn ? " (worn)" : ""),
                    action = new BarsLiveWardrobeAction
                    {
                        label = (g.worn ? "Take off " : "Put on ") + g.name, action = g.worn ? "take-off" : "wear", slot = g.slot, garmentId = g.id,
                    },
                }))
                .ToArray(),
        };
    }
}
