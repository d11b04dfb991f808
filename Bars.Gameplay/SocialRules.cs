/*
 * Runs crew operations, saved career commands and person-to-person actions, and defines the social
 * data they exchange. OrganizationRules.Resolve works on copies of the world, meters, progress and
 * vitals, so the caller's objects stay unchanged, and it returns the changed copies in a
 * ConflictOutcome. PersistentCareer holds one live CareerSession and a save store. Each command
 * runs on a fresh session built from a snapshot, and that session replaces the live one only after
 * store.Save returns. PersonConsequences.Resolve turns an ordinary action into meter, vitals and
 * progress changes, and sends the player to Health Services when health reaches zero.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    public static class OrganizationRules
    {
        /// <summary>
        /// These are the operation strings that Resolve's switch matches; any other string makes
        /// Resolve throw after its checks pass.
        /// </summary>
        public const string Create = "create"; public const string Join = "join"; public const string Recruit = "recruit"; public const string Promote = "promote"; public const string GreenLight = "green-light"; public const string Clash = "clash";
        /// <summary>
        /// Any role other than exactly "Inmate", including null, gets the "Officer Unit" label.
        /// </summary>
        public static string CrewLabel(string role) => role == "Inmate" ? "Gang" : "Officer Unit";
        /// <summary>
        /// The index is clamped to 0..4, so -1 reads rank 0 and 7 reads rank 4; every role except
        /// "Officer" reads the inmate rank list.
        /// </summary>
        public static string Rank(OrganizationCatalog c, string role, int index)
        { var ranks = role == "Officer" ? c.officerOrganizationRanks : c.inmateOrganizationRanks; return ranks[Math.Max(0, Math.Min(4, index))]; }
        /// <summary>
        /// The hash is stable, so a given location and role always map to the same crew name.
        /// </summary>
        public static string LocalCrewName(OrganizationCatalog c, string locationId, string role) { var names = role == "Inmate" ? c.inmateCrews : c.officerUnits; return names[(int)(WorldRules.StableHash(locationId + "|" + (role == "Inmate" ? "INMATE" : "OFFICER") + "|crew") % names.Length)]; }
        /// <summary>
        /// The pattern matches runs of ASCII space, tab, newline, vertical tab, form feed and
        /// carriage return only.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Whitespace = new(@"[ \t\n\x0B\f\r]+");
        /// <summary>
        /// Null becomes empty, the text is trimmed, each whitespace run becomes one space, and the
        /// result is cut to max characters. For example, "  Red \t\n Dogs  " becomes "Red Dogs".
        /// </summary>
        static string Clean(string value, int max) { var text = Whitespace.Replace((value ?? "").Trim(), " "); return text.Length <= max ? text : text[..max]; }
        /// <summary>
        /// Any existing entry for the member is dropped before the new one is added, so a member
        /// never has two ranks; entries are sorted by ordinal id and a new array is returned.
        /// </summary>
        static DevelopmentValue[] WithRank(DevelopmentValue[] ranks, string member, int value) => ranks.Where(r => r.id != member).Append(new DevelopmentValue { id = member, value = value }).OrderBy(r => r.id, StringComparer.Ordinal).ToArray();
        /// <summary>
        /// Checks the context, copies every mutable input, then dispatches on the operation. Each
        /// branch ends through Com, so the world notice and the outcome notice always match.
        /// </summary>
        public static ConflictOutcome Resolve(GameplayCatalog game, OrganizationCatalog catalog, ConflictCatalog names, string operation, ConflictWorld before, string role, CareerMeters meters, ShiftProgress progress, CareerVitals vitals, ConflictResident[] population, string argumentName = "", string memberName = "", string targetId = "", int rewardCredits = 0, string reason = "")
        {
            // Role must be exactly "Inmate" or "Officer"; a null population, world, organization
            // catalog or conflict catalog also throws before anything is copied.
            if ((role != "Inmate" && role != "Officer") || population is null || before is null || catalog is null || names is null) throw new ArgumentException("Organization rules require a valid offline authority context");
            // The progress and vitals copies are built field by field, and the restrictions array
            // is cloned, so later edits here never reach the caller's objects.
            var w = before.Copy(); var s = meters.Copy(); var p = new ShiftProgress { xp = progress.xp, commissaryCredits = progress.commissaryCredits, decisions = progress.decisions }; var v = new CareerVitals { health = vitals.health, stamina = vitals.stamina, discipline = vitals.discipline, condition = vitals.condition, restrictions = (string[])vitals.restrictions.Clone() };
            // Level is read from XP before any award in this call, so XP gained here cannot unlock
            // a check in the same call.
            int level = game.LevelForXp(p.xp);
            // Recovery or segregation blocks create, join and recruit. Clash checks these two
            // counters separately with its own messages; promote and green-light do not check
            // them.
            bool movementRestricted = w.recoveryTurns > 0 || w.segregationTurns > 0;
            // This holds the crew as it was before the operation; branches replace w.crew with a
            // new object, and messages still use this earlier name.
            var crew = w.crew;
            string crewName = CrewLabel(role).ToLowerInvariant();
            // The local function reads w, s, p and v when it is called, so values that Clash
            // reassigns later are the ones returned.
            ConflictOutcome Com(string notice) { w.notice = notice; return new ConflictOutcome { world = w, stats = s, progress = p, vitals = v, notice = notice }; }
            switch (operation)
            {
                case Create:
                    // The checks run in a fixed order: movement, level, existing crew, then name
                    // length.
                    if (movementRestricted) return Com("You cannot organize a new group while movement is restricted.");
                    if (level < catalog.gangCreationLevel) return Com($"Reach level {catalog.gangCreationLevel} before creating your own {crewName}.");
                    if (crew.Active) return Com($"You already lead {crew.name}.");
                    // The name is cleaned and capped at 28 characters, and it must keep at least
                    // three characters after whitespace is collapsed.
                    string createdName = Clean(argumentName, 28); if (createdName.Length < 3) return Com("Enter a name with at least three characters.");
                    string founder = ConflictRules.PersonAt(names, population, w.locationId, 31);
                    // The founder starts at rank 0 and the player at index 4, the top index that
                    // Rank reads, which lets the founder promote members at once.
                    w.crew = new ConflictCrew { name = createdName, influence = 8, members = new[] { founder }, memberRanks = WithRank(Array.Empty<DevelopmentValue>(), founder, 0), playerRankIndex = 4, playerFounded = true };
                    // ClampStats runs after respect and heat rise, so the meters stay within the
                    // range that ConflictRules enforces.
                    w.actionSequence++; s.respect += 2; s.heat++; ConflictRules.ClampStats(s); p.xp += 30;
                    return Com($"You created {createdName} and recruited the first member. Build influence before challenging stronger groups.");
                case Join:
                    if (movementRestricted) return Com("You cannot join a group while movement is restricted.");
                    if (level < catalog.crewJoinLevel) return Com($"Reach level {catalog.crewJoinLevel} before a local group will accept you.");
                    if (crew.Active) return Com($"You already belong to {crew.name}.");
                    // The joined crew's name is a fixed hash of location and role, so joining from
                    // the same room and role always gives the same crew.
                    string joined = LocalCrewName(catalog, w.locationId, role);
                    // Distinct removes a repeat, so if both picks return the same person the crew
                    // starts with one member, and Clash then needs a recruit first.
                    var originalMembers = new[] { ConflictRules.PersonAt(names, population, w.locationId, 17), ConflictRules.PersonAt(names, population, w.locationId, 18) }.Distinct().ToArray();
                    // Aggregate threads each original member through WithRank at rank 0, which
                    // gives one sorted entry per member.
                    w.crew = new ConflictCrew { name = joined, influence = 5, members = originalMembers, memberRanks = originalMembers.Aggregate(Array.Empty<DevelopmentValue>(), (ranks, member) => WithRank(ranks, member, 0)) };
                    w.actionSequence++; s.respect++; s.heat++; ConflictRules.ClampStats(s); p.xp += 18;
                    return Com($"{joined} accepted you. Their members can support fights, extortion, and group operations.");
                case Recruit:
                    if (movementRestricted) return Com("You cannot recruit anyone while movement is restricted.");
                    if (!crew.Active) return Com($"Join or create a {crewName} before recruiting members.");
                    // The pick depends on member count plus interactions, and each attempt below
                    // raises interactions, so a refusal moves the next pick to another resident.
                    string candidate = ConflictRules.PersonAt(names, population, w.locationId, crew.members.Length + w.interactions + 40);
                    // This return happens before any counter changes.
                    if (crew.members.Contains(candidate)) return Com($"{candidate} has already joined {crew.name}.");
                    // For example, trust 4, respect 3 and level 5 give 12. With one member the
                    // threshold is 10 + 2 = 12, so the candidate accepts; with two members it is
                    // 14, so the candidate refuses.
                    bool accepted = s.trust + s.respect + level >= 10 + crew.members.Length * 2;
                    // The crew is copied and then replaced rather than edited in place. Influence
                    // rises by 2 and heat by 1 only on acceptance.
                    if (accepted) { var expanded = crew.Copy(); expanded.members = crew.members.Append(candidate).ToArray(); expanded.memberRanks = WithRank(expanded.memberRanks, candidate, 0); expanded.influence += 2; w.crew = expanded; s.heat++; }
                    // Both outcomes use up an interaction and a decision; acceptance gives 14 XP
                    // and refusal gives 4.
                    ConflictRules.ClampStats(s); w.interactions++; w.actionSequence++; p.xp += accepted ? 14 : 4; p.decisions++;
                    return Com(accepted ? $"{candidate} joined {crew.name}. The group can now exert more influence in fights and operations." : $"{candidate} refused. Build more trust, respect, or rank before asking again.");
                case Promote:
                    // The member must be named exactly as stored in members; an empty or unknown
                    // name fails here.
                    if (!crew.Active || !crew.members.Contains(memberName)) return Com("Choose a current member to promote.");
                    if (crew.playerRankIndex < 3) return Com("Reach organization leadership before promoting other members.");
                    // A member with no rank entry counts as rank 0.
                    int currentRank = crew.memberRanks.FirstOrDefault(r => r.id == memberName)?.value ?? 0;
                    int promotedRank = currentRank + 1;
                    // The new rank must stay below both the player's index and 4. At index 4 the
                    // highest grant is 3; at index 3 it is 2.
                    if (promotedRank >= crew.playerRankIndex || promotedRank >= 4) return Com($"{memberName} cannot be promoted to your rank or higher.");
                    // For example, promoting to rank 2 needs 8 + 12 = 20 influence. The crew must
                    // hold that amount, while the promotion itself deducts a flat 2.
                    int influenceCost = 8 + promotedRank * 6;
                    if (crew.influence < influenceCost) return Com($"{crew.name} needs {influenceCost} influence to assign {Rank(catalog, role, promotedRank)} responsibilities.");
                    var promoted = crew.Copy();
                    promoted.memberRanks = WithRank(promoted.memberRanks, memberName, promotedRank);
                    promoted.influence -= 2;
                    w.crew = promoted; w.actionSequence++; p.xp += 8; p.decisions++;
                    return Com($"{memberName} was promoted from {Rank(catalog, role, currentRank)} to {Rank(catalog, role, promotedRank)}. Their authority now affects group operations.");
                case GreenLight:
                    if (role != "Inmate") return Com("Green Lights are an inmate-gang system.");
                    if (!crew.Active) return Com("Join or create a gang before posting a Green Light.");
                    // The message calls rank index 2 Enforcer; indexes 0 and 1 are refused.
                    if (crew.playerRankIndex < 2) return Com("Reach Enforcer rank before authorizing a Green Light.");
                    // The target must match by id and hold the Inmate role. Membership is tested
                    // by display name, because members stores names, not ids.
                    var standing = population.FirstOrDefault(r => r.id == targetId && r.role == "Inmate" && !crew.members.Contains(r.displayName));
                    if (standing is null) return Com("Choose an inmate outside your gang.");
                    // A target can carry only one unclaimed Green Light at a time.
                    if (w.greenLights.Any(g => !g.claimed && g.targetResidentId == standing.id)) return Com($"{standing.displayName} already has an active Green Light from {crew.name}.");
                    // The reward is clamped to 25..250, so 10 becomes 25 and 400 becomes 250,
                    // before the funds check.
                    int reward = Math.Max(25, Math.Min(250, rewardCredits));
                    string cause = Clean(reason, 80);
                    if (cause.Length < 3) return Com("Give the gang a clear reason before posting the Green Light.");
                    // The check uses the clamped reward: a 25-credit light with 10 credits on hand
                    // reports 15 more needed.
                    if (p.commissaryCredits < reward) return Com($"You need {reward - p.commissaryCredits} more earned credits to fund that Green Light.");
                    // Claimed lights are dropped, open ones are copied, and the new light is
                    // appended last.
                    var lights = w.greenLights.Where(g => !g.claimed).Select(g => g.Copy()).Append(new ConflictGreenLight { targetResidentId = standing.id, targetName = standing.displayName, rewardCredits = reward, reason = cause }).ToArray();
                    // Only the newest 20 lights are kept; with 23 lights the 3 oldest are skipped.
                    // The reward leaves the player's credits at once.
                    w.greenLights = lights.Skip(Math.Max(0, lights.Length - 20)).ToArray(); w.actionSequence++; s.heat += 2; ConflictRules.ClampStats(s); p.commissaryCredits -= reward; p.decisions++;
                    return Com($"{crew.name} posted a {reward}-credit Green Light on {standing.displayName}. The reward is held until a gang member defeats that target.");
                case Clash:
                    // At least two members are needed.
                    if (!crew.Active || crew.members.Length < 2) return Com("Recruit at least two members before starting a group fight.");
                    if (w.recoveryTurns > 0) return Com("Medical has not cleared you for a group fight.");
                    if (w.segregationTurns > 0) return Com("You cannot assemble a group fight while isolated in segregation.");
                    // The rival is another crew of the same kind, never the player's own.
                    var rivals = (role == "Inmate" ? catalog.inmateCrews : catalog.officerUnits).Where(n => n != crew.name).ToArray();
                    // The rival depends only on location, so every clash in one room faces the
                    // same rival.
                    var rivalName = rivals[(int)(WorldRules.StableHash(w.locationId + "|rival") % rivals.Length)];
                    // The roll hashes location, action sequence and crew name, so repeating the
                    // same state gives the same result; the sequence rise below changes the next
                    // roll. For example, influence 10, three members (12), resolve 5, level 4 and
                    // technique 50 (10) give 41. With roll % 35 equal to 20 the threshold is 38,
                    // so the crew wins.
                    long roll = WorldRules.StableHash($"{w.locationId}|{w.actionSequence}|{crew.name}|clash"); bool won = crew.influence + crew.members.Length * 4 + s.resolve + level + w.fightTechnique / 5 >= 18 + (int)(roll % 35);
                    // Raw damage is 9 plus roll % 9 on a win, and 24 plus roll % 20 on a loss,
                    // passed through JacketRules.Blunt with the jacket. The payout is 45 plus roll
                    // % 55 on a win and 0 on a loss.
                    var damage = JacketRules.Blunt(won ? 9 + (int)(roll % 9) : 24 + (int)(roll % 20), w.jacket, true); int payout = won ? 45 + (int)(roll % 55) : 0;
                    string summary = won ? $"{crew.name} defeated {rivalName} in {game.Room(w.locationId).shortName}. The group secured {payout} earned credits, but the institution is watching." : $"{rivalName} defeated {crew.name}. You took {damage.dealt} health damage, and your group lost influence.";
                    // Influence changes by +5 or -4 and never goes below 0. A win adds half the
                    // payout to the treasury by integer division (99 gives 49); a loss removes up
                    // to 12 and never goes below 0.
                    var d = crew.Copy(); d.influence = Math.Max(0, crew.influence + (won ? 5 : -4)); d.treasury = Math.Max(0, crew.treasury + (won ? payout / 2 : -Math.Min(crew.treasury, 12))); w.crew = d;
                    // Technique rises by 2 on every clash, up to 100, and the jacket is credited
                    // with the part of the damage that Blunt reports as credited.
                    w.fightsWon += won ? 1 : 0; w.fightsLost += won ? 0 : 1; w.fightTechnique = Math.Min(100, w.fightTechnique + 2); w.jacket = JacketRules.Credit(w.jacket, damage.credited); w.actionSequence++;
                    // Heat rises by 5 and integrity falls by 1 whether the crew wins or loses.
                    s.respect += won ? 3 : -2; s.heat += 5; s.resolve += won ? 2 : 0; s.integrity--; ConflictRules.ClampStats(s);
                    // The player receives the full payout in credits, in addition to the half that
                    // goes to the treasury.
                    p.xp += won ? 48 : 14; p.commissaryCredits += payout; p.decisions++;
                    // Stamina drops by 28 and discipline rises by 3; NormalizeVitals decides the
                    // final values.
                    v = ShiftRules.NormalizeVitals(role, v.health - damage.dealt, v.stamina - 28, v.discipline + 3);
                    if (v.health > 0) return Com(summary);
                    // At zero health, the fields Stabilize needs are copied into a MedicalWorld,
                    // and its result decides the new location, treatment and meters.
                    var medical = MedicalRules.Stabilize(new MedicalWorld { locationId = w.locationId, notice = summary, hospitalVisits = w.hospitalVisits, recoveryTurns = w.recoveryTurns, roomSimulation = w.roomSimulation }, role, s, p, v, summary);
                    // The medical results are written back into w, s, p and v before Com runs, so
                    // the outcome reflects the hospital move.
                    w.locationId = medical.world.locationId; w.hospitalVisits = medical.world.hospitalVisits; w.recoveryTurns = medical.world.recoveryTurns; w.roomSimulation = medical.world.roomSimulation; s = medical.stats; p = medical.progress; v = medical.vitals;
                    return Com(medical.notice);
                default:
                    // Throwing leaves the caller's objects unchanged, because only copies were
                    // made.
                    throw new ArgumentException("Unknown organization operation");
            }
        }
    }
    /// <summary>
    /// Carries a command that Prepare has already run on a candidate session, until Commit saves it
    /// or rejects it.
    /// </summary>
    public sealed class PreparedCareerCommand
    {
        /// <summary>
        /// The internal fields are set only inside this assembly. Consumed makes a prepared command
        /// usable once, and the two room fields bound the incident response window in epoch
        /// milliseconds.
        /// </summary>
        internal PersistentCareer? owner; internal CareerSession? candidate; internal long expectedRevision; internal bool majorAction; internal bool consumed; internal long roomResponseStarted; internal long roomResponseDeadline;
        public CommandResult Result { get; internal set; } = null!;
        /// <summary>
        /// The view reads the candidate, so it shows the state after the command even before
        /// Commit.
        /// </summary>
        public CareerView View => candidate!.View();
        public ExtractionStandoff? Standoff { get; internal set; }
        public CutsceneTrigger[] Cutscenes { get; internal set; } = Array.Empty<CutsceneTrigger>();
    }

    /// <summary>
    /// Holds one live session and swaps in a new one only after its snapshot has been saved.
    /// </summary>
    public sealed class PersistentCareer
    {
        /// <summary>
        /// Weather is kept here so that every fresh session Fresh builds inherits it.
        /// </summary>
        readonly GameplayCatalog catalog; readonly CareerSaveStore store; CareerSession? session; CareerWeather weather;
        public bool RecoveredBackup { get; private set; }
        public PersistentCareer(GameplayCatalog catalog, CareerSaveStore store) { this.catalog = catalog; this.store = store; }
        /// <summary>
        /// The setter also updates the live session, so the current session and later candidates
        /// agree.
        /// </summary>
        public CareerWeather Weather { get => weather; set { weather = value; if (session is not null) session.Weather = value; } }
        CareerSession Fresh(CareerState s) => new(catalog, s) { Weather = weather };
        public CareerView? View() => session?.View();
        /// <summary>
        /// These two calls use the session without a null check, so before Create or Resume they
        /// throw a NullReferenceException.
        /// </summary>
        public ShiftAction[] Choices(CareerCommandTime? time) => session!.Choices(time);
        public RoomReactionChoice[] RoomChoices(CareerCommandTime? time) => session!.RoomChoices(time);
        public RoomSimulationEvent[] RoomEvents() => session?.RoomEvents() ?? Array.Empty<RoomSimulationEvent>();
        public ExtractionOfficer[] ShiftOfficers(string roomId) => session?.ShiftOfficers(roomId) ?? Array.Empty<ExtractionOfficer>();
        /// <summary>
        /// Runs the command on a candidate built from a snapshot and works out the standoff and
        /// cutscenes, but saves nothing.
        /// </summary>
        public PreparedCareerCommand Prepare(string id, long expectedRevision, string kind, string argument, CareerCommandTime? time = null)
        {
            if (session is null) throw new InvalidOperationException("Create or resume first.");
            var before = session.Snapshot();
            var candidate = Fresh(before);  // originals remain untouched if this command is rejected or never reaches Commit
            var incident = kind == "react-room" ? session.View().room?.incident : null;
            // This view is taken before the command runs, so the standoff compares the old
            // location with the candidate's new one.
            var beforeView = session.View();
            // The response window opens 120,000 ms before the incident deadline; for example, a
            // deadline of 1,000,000 gives a window from 880,000 to 999,999.
            var prepared = new PreparedCareerCommand
            {
                owner = this, candidate = candidate, expectedRevision = expectedRevision,
                majorAction = kind == "shift", roomResponseStarted = incident is null ? 0 : incident.deadline - 120_000, roomResponseDeadline = incident?.deadline ?? 0,
                Result = candidate.Execute(id, expectedRevision, kind, argument, time)
            };
            // The standoff and cutscenes are worked out only for applied commands; other results
            // keep the defaults.
            if (prepared.Result.status == CommandStatus.Applied)
            {
                bool cuffed = prepared.Result.fight is not null && PrisonCombat.CuffedThePlayer(catalog.combatMoves, prepared.Result.fight);
                prepared.Standoff = ExtractionTriggerRules.PlayerStandoff(beforeView.role, kind, beforeView.name, beforeView.locationId, prepared.View.locationId, catalog.Room(prepared.View.locationId)?.type, cuffed, beforeView.day, beforeView.momentIndex);
                // Cutscenes are chosen by comparing the snapshot taken before the command with the
                // candidate's current state.
                prepared.Cutscenes = CareerSession.CutscenesFor(catalog, before, candidate.CurrentForCutscenes, kind, argument, prepared.Result);
            }
            return prepared;
        }
        /// <summary>The career slot; empty only before Create or Resume initializes it.</summary>
        public string? CareerId => session?.CareerId;
        public CutsceneTrigger[] StartCutscenes() => session is not null ? CareerSession.CutscenesAtStart(catalog, session.CurrentForCutscenes) : Array.Empty<CutsceneTrigger>();
        public CommandResult Commit(PreparedCareerCommand prepared, long now)
        {
            if (prepared is null || prepared.owner != this) throw new ArgumentException("Command belongs to a different career.");
            // Consumed is set before the later checks, so even a commit that is stale or too late
            // uses up the prepared command.
            if (prepared.consumed) return new CommandResult { status = CommandStatus.Invalid, message = "That prepared command has already been attempted. Prepare a fresh request." };
            prepared.consumed = true;
            // Results that were not applied are returned as they are, and nothing is saved.
            if (prepared.Result.status != CommandStatus.Applied) return prepared.Result;
            // If any commit or Execute has changed the live revision since Prepare, the candidate
            // is rejected.
            if (session!.View().revision != prepared.expectedRevision) return new CommandResult { status = CommandStatus.StaleRevision, message = "The career changed during destination preparation." };
            var snapshot = prepared.candidate!.Snapshot();
            // A "shift" command must commit within the candidate's action window, which opens at
            // startedAt and closes before the deadline.
            if (prepared.majorAction && (now < snapshot.window.startedAtEpochMillis || now >= snapshot.window.deadlineEpochMillis)) 
                return new CommandResult { status = CommandStatus.Forbidden, message = "The action window ended during destination preparation. No reward or movement was saved." };
            if (prepared.roomResponseDeadline > 0 && (now < prepared.roomResponseStarted || now >= prepared.roomResponseDeadline))
                return new CommandResult { status = CommandStatus.Forbidden, message = "The incident response window changed during preparation. No reaction or consequence was saved." };
            // The save comes before the swap, so a Save that throws leaves the live session and
            // the RecoveredBackup flag unchanged.
            store.Save(snapshot, prepared.expectedRevision);
            session = prepared.candidate;
            RecoveredBackup = false;
            return prepared.Result;
        }
        /// <summary>
        /// Runs on a throwaway copy with a random id and the current revision; the result is never
        /// saved.
        /// </summary>
        public CommandResult Preview(string kind, string argument)
        {
            if (session is null) throw new InvalidOperationException("Create or resume first.");
            return Fresh(session.Snapshot()).Execute(Guid.NewGuid().ToString("N"), session.View().revision, kind, argument);
        }
        /// <summary>
        /// Refuses when the store already holds a career. The first save passes a null expected
        /// revision, and the session is set only after it.
        /// </summary>
        public void Create(CareerState initial)
        {
            if (store.Exists) throw new InvalidOperationException("A career already exists in this slot. Resume it instead.");
            var s = Fresh(initial); store.Save(s.Snapshot(), null); session = s;
        }
        public void Resume()
        {
            // RecoveredBackup reports whether the load came from the backup, and stays set until a
            // command is saved.
            var loaded = store.Load();
            session = Fresh(loaded.state); RecoveredBackup = loaded.recoveredBackup;
        }
        /// <summary>
        /// Does Prepare and Commit in one step, without the standoff, cutscene and timing checks.
        /// </summary>
        public CommandResult Execute(string id, long expectedRevision, string kind, string argument, CareerCommandTime? time = null)
        {
            if (session is null) throw new InvalidOperationException("Create or resume a career first.");
            var candidate = Fresh(session.Snapshot());      // never mutate a runtime session until after persistence succeeds
            var result = candidate.Execute(id, expectedRevision, kind, argument, time);
            if (result.status == CommandStatus.Applied)
            {
                store.Save(candidate.Snapshot(), expectedRevision);
                session = candidate;
                RecoveredBackup = false;
            }
            return result;
        }
    }

    /// <summary>
    /// The copied meters, progress, vitals and world counters returned by
    /// PersonConsequences.Resolve.
    /// </summary>
    [Serializable]
    public sealed class PersonWorldOutcome
    {
        public CareerMeters stats;
        public ShiftProgress progress;
        public CareerVitals vitals;
        public string locationId;
        public string notice;
        public int recoveryTurns;
        public int hospitalVisits;
        public int interactions;
        public int actionSequence;
    }

    public static class PersonConsequences
    {
        /// <summary>
        /// Copies the inputs, returns early when treatment is unfinished or the target has left,
        /// and otherwise applies meter, stamina, XP and hospital changes.
        /// </summary>
        public static PersonWorldOutcome Resolve(string role, PersonAction action, bool accepted, string summary, string locationId, string targetLocationId, string targetName, int recoveryTurns, int hospitalVisits, int interactions, int sequence, CareerMeters stats, ShiftProgress progress, CareerVitals vitals)
        {
            // This local clamp keeps each meter within 0..99.
            static int Clamp(int value) => Math.Max(0, Math.Min(99, value));
            var outcome = new PersonWorldOutcome
            {
                locationId = locationId,
                recoveryTurns = recoveryTurns,
                hospitalVisits = hospitalVisits,
                interactions = interactions,
                actionSequence = sequence,
                stats = stats.Copy(),
                progress = new ShiftProgress { xp = progress.xp, commissaryCredits = progress.commissaryCredits, decisions = progress.decisions },
                vitals = new CareerVitals { health = vitals.health, stamina = vitals.stamina, discipline = vitals.discipline, condition = vitals.condition, restrictions = (string[])vitals.restrictions.Clone() },
                notice = summary
            };
            // Unfinished treatment returns the untouched copies with only the notice replaced.
            if (recoveryTurns > 0) { outcome.notice = "Finish treatment before returning to ordinary interactions."; return outcome; }
            if (targetLocationId != locationId) { outcome.notice = $"{targetName} is no longer in this room."; return outcome; }
            // An action with an operation type throws, and only after the treatment and room
            // checks pass.
            if (!string.IsNullOrEmpty(action.operationType)) throw new ArgumentException("Physical operation requires its own resolver");
            var s = outcome.stats;
            string category = action.category;
            bool positive = category is "SOCIAL" or "RELATIONSHIP" or "SUPPORT" or "COMMUNICATION" or "SAFETY";
            // Accepted positive actions add 1 trust. Coercion and corruption subtract 1 even when
            // accepted, because only the positive case depends on acceptance.
            s.trust += accepted && positive ? 1 : category is "COERCION" or "CORRUPTION" ? -1 : 0;
            // Respect needs acceptance and any risk other than LOW.
            s.respect += accepted && action.risk != "LOW" ? 1 : 0;
            s.integrity += action.id switch { "report_harassment" or "report_misconduct" or "file_grievance" or "request_medical" or "warn" => 1, "cell_shakedown" or "attempt_bribe" => -2, "threaten" or "extort" => -1, _ => 0 };
            // High risk adds 2 heat whether or not the target accepted.
            s.heat += action.risk == "HIGH" ? 2 : 0;
            // The pattern binds to category, so an accepted CAREER or ACCOUNTABILITY action adds 1
            // purpose.
            s.purpose += accepted && category is "CAREER" or "ACCOUNTABILITY" ? 1 : 0;
            s.trust = Clamp(s.trust); s.respect = Clamp(s.respect); s.integrity = Clamp(s.integrity); s.heat = Clamp(s.heat); s.resolve = Clamp(s.resolve); s.purpose = Clamp(s.purpose);
            // The stamina cost is 3 for LOW and 6 for MEDIUM; HIGH and any other value, including
            // null, cost 10.
            int cost = action.risk == "LOW" ? 3 : action.risk == "MEDIUM" ? 6 : 10;
            // Health is passed through unchanged; only stamina and discipline move before
            // NormalizeVitals.
            outcome.vitals = ShiftRules.NormalizeVitals(role, vitals.health, vitals.stamina - cost, vitals.discipline + (category is "AUTHORITY" or "ACCOUNTABILITY" ? 1 : 0));
            outcome.interactions++;
            outcome.actionSequence++;
            // XP falls as risk rises: 8 for LOW, 7 for MEDIUM, and 5 for anything else.
            outcome.progress.xp += action.risk == "LOW" ? 8 : action.risk == "MEDIUM" ? 7 : 5;
            outcome.progress.decisions++;
            // The hospital path runs only when normalized health is exactly 0.
            if (outcome.vitals.health == 0)
            {
                // Up to 25 credits are taken and the balance never goes below 0: 10 becomes 0, and
                // 40 becomes 15.
                outcome.progress.commissaryCredits -= Math.Min(25, outcome.progress.commissaryCredits);
                // Vitals reset to 32 health and 15 stamina, and discipline rises by 1 but is
                // capped at 10.
                outcome.vitals = ShiftRules.NormalizeVitals(role, 32, 15, Math.Min(10, outcome.vitals.discipline + 1));
                outcome.vitals.condition = "Hospitalized";
                outcome.vitals.restrictions = new[] { "Observation Bay", "Movement restricted" };
                outcome.locationId = "health-observation-bay";
                outcome.hospitalVisits++;
                // Two recovery turns make the earlier check block the next two ordinary
                // interactions.
                outcome.recoveryTurns = 2;
                outcome.notice += " Your health reached zero, so staff moved you to Health Services instead of ending the career. Complete two treatment actions before you can leave.";
            }
            return outcome;
        }
    }

    [Serializable]
    public sealed class RelationshipDelta
    {
        public int affinity;
        public int respect;
        public int tension;
        public int trust;
        public int fear;
        public int debt;
    }

    [Serializable]
    public sealed class PersonAction
    {
        public string? id;
        public string? label;
        public string? actorRole;
        public string? targetRole;
        public string? category;
        public string? risk;
        public string? description;
        /// <summary>
        /// A non-empty value marks a physical operation, which PersonConsequences refuses to
        /// handle.
        /// </summary>
        public string? operationType;
        public RelationshipDelta? relationshipDelta;
        public bool organizationRequired;
        public bool nearbyAllyRequired;
        public bool housingRequired;
        public bool corruptPath;
        public bool authorityRequired;
    }

    [Serializable]
    public sealed class SocialCatalog
    {
        public int schemaVersion;
        public string? sourceVersion;
        public string? contentDigest;
        public SourceDigest[]? sources;
        public PersonAction[]? actions;
        /// <summary>
        /// Requires schema 1, a 64-character digest and exactly 43 actions. Each action must be
        /// non-null with a delta, Inmate or Officer roles and LOW, MEDIUM or HIGH risk, and each
        /// actor/target/id triple must be unique. Null actions fail the count check.
        /// </summary>
        public void Validate()
        {
            if (schemaVersion != 1 || contentDigest?.Length != 64 || actions?.Length != 43 || actions.Any(a => a is null || a.relationshipDelta is null || a.actorRole is not ("Inmate" or "Officer") || a.targetRole is not ("Inmate" or "Officer") || !new[] { "LOW", "MEDIUM", "HIGH" }.Contains(a.risk)) || actions.Select(a => a.actorRole + "/" + a.targetRole + "/" + a.id).Distinct().Count() != 43)
                throw new ArgumentException("Unsupported social catalog");
        }
    }

    [Serializable]
    public sealed class PersonActionContext
    {
        public bool actionsBlocked;
        public bool organizationActive;
        public bool nearbyOrganizationAlly;
        public bool sameRoom = true;
        public bool onDuty = true;
        public bool dailyProgressAvailable = true;
        public string blockReason = "";
        public string roomType = "";
        public string dailyProgressReason = "";
    }

    [Serializable]
    public sealed class PersonActionAvailability
    {
        public PersonAction? action;
        public bool enabled;
        public string? disabledReason;
    }

    public sealed class PersonInteractionRequest
    {
        public string? interactionId;
        public string? actorId;
        public string? actorDisplayName;
        public string? actorRole;
        public string? actionId;
        public OfflinePopulationResident? target;
        public ResidentRelationship? relationship;
        public bool connected;
        public PersonActionContext context = new();
        public int day = 1;
    }

    [Serializable]
    public sealed class PersonInteractionResult
    {
        public bool ok;
        public bool hasResponse;
        public bool accepted;
        public string? code;
        public string? message;
        public PersonAction? action;
        public ResidentRelationship? before;
        public ResidentRelationship? after;
        public bool requiresHumanResponse;
        public bool duplicate;
        public bool dailyProgressAwarded;
        public int responseScore = -1;
        public int responseRoll = -1;
        public RelationshipDelta appliedDelta = new();
        public string memory = "";
        public string summary = "";
    }
}
