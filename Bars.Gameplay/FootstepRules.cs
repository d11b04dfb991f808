using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bars.Gameplay
{
    // The footfalls' rules: which floor and gait and shoe map to which sound takes, and where in a
    // clip each footfall falls.
    public static class FootstepRules
    {
        /// <summary>The sound folder and its decision map's resource name.</summary>
        public const string Directory = "footsteps";
        public const string MapName = "footsteps-map";

        public const float Level = 0.50f;

        public const string Concrete = "concrete";
        public const string Steel = "steel";
        public const string WetTile = "wet-tile";
        public const string QuarryTile = "quarry-tile";
        public const string Gym = "gym";
        public const string Vinyl = "vinyl";
        public const string Asphalt = "asphalt";
        public const string Dirt = "dirt";
        public static readonly string[] Floors = { Concrete, Steel, WetTile, QuarryTile, Gym, Vinyl, Asphalt, Dirt };

        public const string Walk = "walk";
        public const string Run = "run";
        public const string Limp = "limp";
        public const string Boots = "boots";
        public const string Canvas = "canvas";

        // The rooms' floors, with the footnote each one gets. The Warden's Office and the Children
        // Area are the two vinyl stands in for.
        public static readonly (string room, string floor, string note)[] RoomFloors =
        {
            ("Shower Row", WetTile, "a wet floor with a trench drain in its photograph; the art research's shower block is tile and grout under standing water"),
            ("Segregation Shower", WetTile, "a wet floor round a drain in its photograph"),
            ("Kitchen Line", QuarryTile, "red quarry tile in its photograph"),
            ("Upper Tier", Steel, "the tier's steel walkway and stair in its photograph"),
            ("Weight Cage", Gym, "the rubber mat under the weights in its photograph; the art research's rubber floor"),
            ("Fitness Room", Gym, "rubber sports flooring in its photograph"),
            ("Running Track", Asphalt, "the room kit's asphalt track (the federal handbook's paved track, research 9.2)"),
            ("Visitor Parking", Asphalt, "the room builder's asphalt lot"),
            ("Staff Parking", Asphalt, "the room builder's asphalt lot"),
            ("Transport Apron", Asphalt, "the room builder's asphalt apron"),
            ("Loading Yard", Asphalt, "the room builder's asphalt yard"),
            ("Vehicle Sally Port", Asphalt, "the asphalt drive in its photograph"),
            ("Patrol Road", Dirt, "the room builder's gravel, crushed stone: of the eight floors, packed dirt's grit is the nearest"),
            ("Fence Line", Dirt, "the room builder's gravel, crushed stone: of the eight floors, packed dirt's grit is the nearest"),
            ("Warden's Office", Vinyl, "a wood floor under a rug in its photograph: no wood was made, and vinyl is the nearest soft, damped floor (needs list item 1)"),
            ("Children Area", Vinyl, "carpet in its photograph: no carpet was made, and vinyl is the nearest soft, damped floor (needs list item 1)"),
        };

        // A zone's floor for rooms without one of their own: vinyl in the health and education zones,
        // concrete elsewhere.
        public static string ZoneFloor(string zoneId)
            => zoneId == "health" || zoneId == "education" ? Vinyl : Concrete;

        public static string FloorFor(string roomShortName, string zoneId)
            => RoomFloors.FirstOrDefault(info => info.room == roomShortName) is { floor: { } floor } ? floor : ZoneFloor(zoneId);

        // Officers walk in boots; detained people in canvas shoes.
        public static string ShoeFor(bool officer) => officer ? Boots : Canvas;

        // The footfalls of a clip, in its own normalized fraction of its length, each tagged with the
        // foot that lands there and the gait it is heard in: the limp's right foot is the limp, its
        // left the walk.
        public sealed class Footfall
        {
            public float phase;
            public string foot;
            public string gait;
        }

        public static Footfall[] Footfalls(string clip) => clip switch
        {
            "Walk" => new[] { new Footfall { phase = 0f, foot = "r", gait = Walk }, new Footfall { phase = 0.5f, foot = "l", gait = Walk } },
            "LimpWalk" => new[] { new Footfall { phase = 0f, foot = "r", gait = Limp }, new Footfall { phase = LimpSoundFootPhase, foot = "l", gait = Walk } },
            _ => Array.Empty<Footfall>(),
        };

        public const float LimpSoundFootPhase = 0.4274f;

        // The footfalls a clip of the given length crosses between two of its times, in time order:
        // after `before` and no later than `after`, so a footfall the previous call already played
        // does not come again.
        public static Footfall[] Crossed(string clip, float length, float before, float after)
        {
            // An empty or backward span gives nothing, so a call with no time gone by cannot play
            // a footfall twice.
            if (length <= 0 || after <= before)
                return Array.Empty<Footfall>();
            var crossed = new System.Collections.Generic.List<(float seconds, Footfall footfall)>();
            foreach (Footfall footfall in Footfalls(clip))
            {
                // Every cycle index whose footfall time lies in (before, after] is counted, so a
                // span covering several loops gives each footfall once per loop. For example,
                // length 1, phase 0.5, before 0.2 and after 2.7 give times 0.5, 1.5 and 2.5.
                double start = before / length - footfall.phase, end = after / length - footfall.phase;
                for (double cycle = Math.Floor(start) + 1; cycle <= Math.Floor(end); cycle++)
                    crossed.Add(((float)((cycle + footfall.phase) * length), footfall));
            }
            return crossed.OrderBy(c => c.seconds).Select(c => c.footfall).ToArray();
        }

        // A walking step is half the walk's stride; a running step is the run speed over its cadence.
        public static float PlayerStepMetres(bool running) => running ? 1.0776361f : 0.6586f;

        // Running from half way between the walk speed and the run speed.
        public static bool Running(float groundSpeed) => groundSpeed > 2.225f;

        public const float WalkerStature = 1.78f;
        public const float WalkerWalkSpeed = 1.35f;
        public const float WalkerRunSpeed = 3.1f;
        public const float WalkStrideOfStature = 0.74f;
        public const float RunStepsPerMinute = 172.6f;

        public sealed class Map
        {
            public Dictionary<string, Dictionary<string, Dictionary<string, string[]>>> floors = new(StringComparer.Ordinal);

            // An unmapped floor, gait, or shoe takes no footfall rather than throwing.
            public string[] Takes(string floor, string gait, string shoe) =>
                floors.TryGetValue(floor ?? "", out Dictionary<string, Dictionary<string, string[]>> byGait)
                && byGait.TryGetValue(gait ?? "", out Dictionary<string, string[]> byShoe)
                && byShoe.TryGetValue(shoe ?? "", out string[] takes) ? takes : Array.Empty<string>();
        }

        // The map's floors, gaits and shoes, each level read with FightContactRules.ObjectBody and
        // Members, the takes as the quoted strings of their list. A map that cannot be read is empty.
        public static Map Parse(string text)
        {
            Map map = new();
            try
            {
                string floors = FightContactRules.ObjectBody(text, "floors");
                if (floors is null)
                    return map;
                foreach ((string floor, string gaitBody) in FightContactRules.Members(floors))
                {
                    var byGait = map.floors[floor] = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.Ordinal);
                    // Each level's value has its outer braces cut off before its members are read.
                    // A value that is not an object is read as garbage or throws, and the catch
                    // then gives an empty map.
                    foreach ((string gait, string shoeBody) in FightContactRules.Members(gaitBody[1..^1]))
                    {
                        var byShoe = byGait[gait] = new Dictionary<string, string[]>(StringComparer.Ordinal);
                        foreach ((string shoe, string take) in FightContactRules.Members(shoeBody[1..^1]))
                            byShoe[shoe] = Regex.Matches(take, "\"([^\"]*)\"")
                                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                    }
                }
                return map;
            }
            catch (Exception)
            {
                return new Map();
            }
        }
    }
}
