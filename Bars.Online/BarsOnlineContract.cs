/*
 * Plain data classes that carry the online service's session, join pass, server health,
 * matchmaking, action-resolution and live-game state. Each resolution type pairs a
 * BarsLiveGameSummary named game with result fields, so callers receive the updated game together
 * with what happened. BarsLiveGameSummary is the aggregate: it holds turn and timing counters,
 * actions, locations, residents, and the career and work-requirement types that BarsCareerReader
 * builds. The classes hold fields only and compute nothing.
 */
using System;

namespace Bars.Online
{
  /// <summary>
  /// Fields without an initialiser start as null or zero, while the string fields from expiresAt
  /// onward start empty.
  /// </summary>
  public sealed class BarsPlayerSession
  {
    public string playerId;
    public string displayName;
    public string accessToken;
    public int protocol;
    public int minimumProtocol;
    public int serverProtocol;
    public string expiresAt = "";
    public string pool = "";
    public string platform = "";
    public string profileId = "";
  }

  public sealed class BarsJoinPass
  {
    public string pass = "";
    public string serverId = "";
    public string url = "";
    public string expiresAt = "";
  }

  public sealed class BarsServerHealth
  {
    public bool selfHosted;
    public bool passwordRequired;
    public string serverName = "";
    public string worldName = "";
    public string serverId = "";
  }

  public sealed class BarsMatchPlayer
  {
    public string playerId;
    public string profileId;
    public string displayName;
    public string relationship;
    public string career;
    public bool canAddFriend;
    public bool ready;
    public bool you;
    public int slot;
  }

  public sealed class BarsMatchInfo
  {
    public string id;
    public string status;
    public int yourSlot;
    public int capacity;
    public int population;
    public bool persistent;
    public BarsMatchPlayer[] players;
  }

  /// <summary>
  /// The ticket nests a BarsMatchInfo in match, alongside its own waiting and required player
  /// counts.
  /// </summary>
  public sealed class BarsMatchTicket
  {
    public string id;
    public string status;
    public string career;
    public int waitingPlayers;
    public int requiredPlayers;
    public bool persistent;
    public BarsMatchInfo match;
  }

  public sealed class BarsMealResolution
  {
    public BarsLiveGameSummary game;
    public string summary;
    public string mode;
    public bool duplicate;
  }

  /// <summary>
  /// The staff-conduct, officer-life, hobby-craft and appointment resolutions share the same four
  /// fields, and each starts its text fields empty.
  /// </summary>
  public sealed class BarsStaffConductResolution
  {
    public BarsLiveGameSummary game;
    public string action = "";
    public string headline = "";
    public string notice = "";
  }

  public sealed class BarsOfficerLifeResolution
  {
    public BarsLiveGameSummary game;
    public string action = "";
    public string headline = "";
    public string notice = "";
  }

  public sealed class BarsHobbyCraftResolution
  {
    public BarsLiveGameSummary game;
    public string action = "";
    public string headline = "";
    public string notice = "";
  }

  public sealed class BarsAppointmentResolution
  {
    public BarsLiveGameSummary game;
    public string action = "";
    public string headline = "";
    public string notice = "";
  }

  /// <summary>
  /// Unlike the text-only resolutions, this one also reports an attention count and a
  /// BarsPropertyEnforcement value.
  /// </summary>
  public sealed class BarsPropertyActionResolution
  {
    public BarsLiveGameSummary game;
    public string summary;
    public string actionType;
    public int attention;
    public BarsPropertyEnforcement enforcement;
  }

  public sealed class BarsRoomSearchResolution
  {
    public BarsLiveGameSummary game;
    public string summary;
  }

  /// <summary>
  /// The string appearance fields start empty rather than null, while the numeric fields start at 0
  /// and present starts false.
  /// </summary>
  public sealed class BarsVisibleBody
  {
    public string modelId = "";
    public string sex = "";
    public bool present;
    public int heightCm;
    public int weightKg;
    public int muscle;
    public int shoulderWidth;
    public string hairStyle = "";
    public string hairColor = "";
    public string skinTone = "";
    public string faceShape = "";
  }

  public sealed class BarsKnownResident
  {
    public string id;
    public string playerId;
    public string kind;
    public string displayName;
    public string role;
    public string occupation;
    public string knowledgeLabel;
    public int slot;
    public int knowledgeLevel;
    public bool nearby;
    public BarsRelationship relationship;
    /// <summary>
    /// These start as an empty array and a fresh BarsVisibleBody, so a resident built without them
    /// still has non-null values to read.
    /// </summary>
    public BarsPersonAction[] availableActions = Array.Empty<BarsPersonAction>();
    public BarsVisibleBody appearance = new BarsVisibleBody();
  }

  public sealed class BarsLiveGameAction
  {
    public string key;
    public string label;
    public string description;
    public bool isDefault;
  }

  /// <summary>
  /// The fields with initialisers are yourLocationId, interactionIncidents, cellWriteUps,
  /// defaultActions, transferOptions and transferRule; these are non-null on construction. Every
  /// other reference field starts as null until it is assigned.
  /// </summary>
  public sealed class BarsLiveGameSummary
  {
    public string gameId;
    public string status;
    public string yourPlayerId;
    public string yourLocationId = "";
    public string prompt;
    public string instructions;
    public string deadlineAt;
    public int version;
    public int round;
    public int maxRounds;
    public int turnNumber;
    public int capacity;
    public int population;
    public int day;
    public int momentIndex;
    public int turnDurationSeconds;
    public bool persistent;
    public bool yourTurn;
    public bool duplicate;
    public BarsLiveGameAction[] actions;
    public BarsDecisionWindowSnapshot decisionWindow;
    public BarsJsonValue raw;
    public BarsMovementOption[] movementOptions;
    public BarsLocation[] locations;
    public BarsLocation yourLocation;
    public BarsRoomSimulation roomSimulation;
    public BarsInteractionIncidents interactionIncidents = new BarsInteractionIncidents();
    public BarsCellWriteUps cellWriteUps = new BarsCellWriteUps();
    public BarsKnownResident[] residentDirectory;
    public BarsHealthSummary health;
    public BarsOnlineHustles sideHustles;
    public BarsEconomySummary economy;
    public BarsDefaultAction[] defaultActions = Array.Empty<BarsDefaultAction>();
    public BarsOnlineCareer career;
    public BarsWorkRequirement workRequirement;
    public BarsInstitution institution;
    public BarsInstitution[] transferOptions = Array.Empty<BarsInstitution>();
    public string transferRule = "";
    public BarsOrganizationState organizations;
    public BarsOperationsState operations;
    public BarsLifeState life;
    public BarsCharacterRoster characters;
    public BarsRealWorldContext realWorld;
    public BarsMailState mail;
  }

  /// <summary>
  /// summary holds a generic request message until it is assigned, the counts start at 0, and
  /// configured starts false.
  /// </summary>
  public sealed class BarsPushTestResult
  {
    public bool configured;
    public int queued;
    public int sent;
    public string summary = "The notification test was requested.";
  }
}
