using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Account property knobs. Lives beside CareerLoopState because
    /// the ledger's rule bag is pinned by digest.
    /// </summary>
    [Serializable]
    public sealed class CareerPropertyState
    {
        /// <summary>Keys of the fixtures this prisoner has already gone
        /// through in detail.</summary>
        public string[] searchedFixtureKeys = Array.Empty<string>();

        /// <summary>Keys of the fixtures tampered with, counted apart from
        /// the first look.</summary>
        public string[] tamperedFixtureKeys = Array.Empty<string>();
        public string propertyDigest;
        public long startedAtRevision;
        /// <summary>
        /// Counters carried beside the key arrays; Copy keeps them unchanged.
        /// </summary>
        public int searches;
        public int fixtureInspections;
        public int fixtureTampering;
        /// <summary>Where each held item came from, as the property rules recorded it.</summary>
        public PropertyOrigin[] itemOrigins = Array.Empty<PropertyOrigin>();

        /// <summary>
        /// The two key arrays are cloned so that marking a fixture in the copy does not mark it in
        /// this state.
        /// </summary>
        public CareerPropertyState Copy() => new CareerPropertyState
        {
            propertyDigest = propertyDigest,
            startedAtRevision = startedAtRevision,
            searches = searches,
            fixtureInspections = fixtureInspections,
            fixtureTampering = fixtureTampering,
            searchedFixtureKeys = (string[])searchedFixtureKeys.Clone(),
            tamperedFixtureKeys = (string[])tamperedFixtureKeys.Clone(),
            itemOrigins = itemOrigins.Select(o => o.Copy()).ToArray()
        };
    }

    public sealed class PropertyFixtureView
    {
        public string id;
        public string label;
        public string kind;
        /// <summary>How it sits against this prisoner right now, in
        /// plain words.</summary>
        public string state;
        public string searchPrompt;
        public string possibleFinds;
        public string tamperPrompt;
        public string riskLabel;
        public bool canSearch;
        public bool canTamper;
    }

    public sealed class PropertyItemView
    {
        public string id;
        public string name;
        public string category;
        public string description;
        public int combatPower;
        public int tradeValue;
        public int detectionRisk;
        public int space;
        public bool equipped;
    }

    public sealed class PropertyRequirementView
    {
        public string itemId;
        public string name;
        public bool held;
    }

    public sealed class PropertyRecipeView
    {
        public string id;
        public string name;
        public string description;
        public string weaponClass;
        public string weaponName;
        public int durationMinutes;
        public int attentionRisk;
        public int combatPower;
        public int detectionRisk;
        public bool ready;
        public PropertyRequirementView[] requirements;
    }

    public sealed class CareerPropertyView
    {
        public bool inmate;
        public string roomName;
        public bool canSearch;
        /// <summary>Why this prisoner cannot hold anything right now;
        /// empty otherwise.</summary>
        public string suspendedNotice;
        public string equippedItemId;
        public int searches;
        public int fixtureInspections;
        public int fixtureTampering;
        public PropertyFixtureView[] fixtures;
        public PropertyItemView[] items;
        public PropertyRecipeView[] recipes;
    }
}
