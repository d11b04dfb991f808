using System.Linq;

namespace Bars.Online
{
    /// <summary>Reads wardrobe from the decoded game document.</summary>
    public static class BarsLiveWardrobeReader
    {
        /// <summary>
        /// A missing document or section gives an empty wardrobe; garments without an id or a slot
        /// are dropped, since an action needs both.
        /// </summary>
        public static BarsLiveWardrobe Read(BarsJsonValue game)
        {
            var wardrobe = game?.OptObject("wardrobe");
            if (wardrobe == null) return new BarsLiveWardrobe();
            return new BarsLiveWardrobe
            {
                present = true,
                summary = wardrobe.OptString("summary"),
                garments = (wardrobe.OptArray("garments")?.Items ?? Enumerable.Empty<BarsJsonValue>())
                    .Where(g => g.kind == BarsJsonKind.Object)
                    .Select(g => new BarsLiveWardrobeGarment
                    {
                        id = g.OptString("id"), name = g.OptString("name"), slot = g.OptString("slot"), worn = g.OptBoolean("worn"),
                    })
                    .Where(g => !BarsCareerReader.Blank(g.id) && !BarsCareerReader.Blank(g.slot))
                    .ToArray(),
            };
        }
    }
}
