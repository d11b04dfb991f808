/*
 * Builds the estate and family screens and applies the family and loan commands for one career,
 * working on the shared state and catalog fields. The family and favour ledgers are stamped at
 * creation with the catalog content digest and the current revision. The Validate methods reject a
 * save whose digest no longer matches, or whose ledger breaks the bounds. Each command parses a
 * pipe-separated argument and asks FamilyRules or LoanRules for an outcome. Only an applied
 * outcome writes its new book back and merges credit, stamina, meter and relationship changes; the
 * turn methods merge the same kinds of changes from reconciled or advanced books.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay;
public sealed partial class CareerSession
{
  /// <summary>
  /// Derives the estate screen from the character's intake age and the current day. It returns null
  /// when there is no estate or the catalog has no life rules, so callers must handle a missing
  /// view.
  /// </summary>
  private CareerEstateView EstateView()
  {
    CareerEstateState estate = state.estate; if (estate is null || !catalog.HasLifeRules) return null;
    LifeCatalog life = catalog.life;
    int birthday = state.character.intakeAge;
    KnownResidentView[] candidates = EstateCandidates(state);
    // A beneficiary who has left the candidate list leaves chosen null. That sets
    // beneficiaryMissing and selects the will text that asks for a new name.
    KnownResidentView chosen = candidates.FirstOrDefault(v => v.id == estate.beneficiaryResidentId);
    bool escaped = Escaped(state);
    // An escape presumes death 150 days on, so escaping on day 40 gives 190. Item names are sorted
    // by ordinal id, and ids the commissary does not know are dropped.
    return new() {
      deceased = Ended(catalog, state), escaped = escaped, closed = estate.closed, name = state.name,
      age = LifeRules.AgeAt(life, birthday, 1, state.day), day = state.day,
      presumedDeadOnDay = escaped ? state.day + 150 : 0,
      carriedNames = escaped ? CarriedNameRules.Options(state.name) : Array.Empty<string>(),
      dayOfDeath = LifeRules.DayOfDeath(life, birthday, 1),
      daysToNextBirthday = LifeRules.DaysToNextBirthday(life, birthday, 1, state.day),
      stage = LifeRules.StageLabel(LifeRules.AgeAt(life, birthday, 1, state.day)),
      beneficiaryResidentId = estate.beneficiaryResidentId, beneficiaryName = estate.beneficiaryResidentName,
      beneficiaryMissing = estate.beneficiaryResidentId != "" && chosen is null,
      lastNotice = estate.lastNotice, credits = state.credits, candidates = candidates,
      willText = estate.beneficiaryResidentId == ""
        ? "Nobody is named. If you die, the institution disposes of your locker and your money."
        : chosen != null
          ? "Everything goes to " + chosen.label + "."
          : "The resident you named is not in your directory any more. Name somebody else.",
      itemNames = state.person == null || catalog.commissary == null ? Array.Empty<string>() : state.person.ownedItemIds
        .OrderBy(static id => id, StringComparer.Ordinal)
        .Select(id => catalog.commissary.Item(id)?.name)
        .Where(name => name != null).ToArray() };
  }
  /// <summary>
  /// The digest and revision stamped here let ValidateFamily refuse a save built against different
  /// family content.
  /// </summary>
  private static CareerFamilyState CreateFamily(GameplayCatalog c, CareerState s) =>
    new() {
      familyDigest = c.family.contentDigest, startedAtRevision = s.revision,
      book = FamilyRules.Initial(s.worldId, s.name) };
  /// <summary>
  /// A missing ledger or rules, or a digest mismatch, throws UnsupportedSaveVersionException. Any
  /// out-of-bounds content throws ArgumentException.
  /// </summary>
  private static void ValidateFamily(GameplayCatalog c, CareerState s)
  {
    CareerFamilyState f = s.family;
    if (!c.HasFamilyRules || f is null || f.familyDigest != c.family.contentDigest)
      throw new UnsupportedSaveVersionException();
    var family = c.family; var book = f.book;
    // The default contacts are regenerated from the world id and name, so each saved outside
    // contact must still match one of them exactly.
    FamilyContact[] defaults = FamilyRules.Initial(s.worldId, s.name).contacts;
    // With no population records the set is empty, so every inside contact then fails validation.
    var residents = s.population?.lifecycle?.records?.Select(static r => r.residentId)
      .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
    // Besides the bounds, visitsHeld must be zero and contact ids distinct. Two null ids collapse
    // into one under Distinct, so they also count as a duplicate.
    if (f.startedAtRevision < 0 || f.startedAtRevision > s.revision ||
        !BoundedLabel(f.lastNotice, MaxCrewNotice, false) || book is null || book.contacts is null ||
        book.letters is null || book.contacts.Length > family.maxContacts || book.letters.Length > family.maxLetters ||
        book.creditsReceived < 0 || book.callsMade < 0 || book.refusals < 0 || book.visitsHeld != 0 ||
        book.contacts.Select(x => x?.id).Distinct(StringComparer.Ordinal).Count() != book.contacts.Length)
      throw new ArgumentException("Invalid family ledger");
    foreach (FamilyContact x in book.contacts)
    {
      // Closeness is bounded by MaxOwnedItems, and a last contact day may not lie past the current
      // day.
      if (x is null || !BoundedLabel(x.id, 160, true) || !BoundedLabel(x.name, 160, true) || !BoundedLabel(x.note, 160, false) || x.closeness is < 0 or > MaxOwnedItems ||
          x.lastContactDay is < 0 || x.lastContactDay > s.day) throw new ArgumentException("Invalid family contact");
      FamilyContact permanent = defaults.FirstOrDefault(d => d.id == x.id);
      // A contact must be one of two kinds. Kin is an outside contact identical in name, relation
      // and means to a default. An admitted contact is an inside one that is not a default, is a
      // known resident, has relation "Inside family" and means 0.
      bool kin = !x.inside && permanent != null && x.name == permanent.name && x.relation == permanent.relation &&
        x.means == permanent.means;
      bool admitted = x.inside && permanent is null && residents.Contains(x.id) &&
        x.relation == "Inside family" && x.means == 0;
      if (!(kin || admitted)) throw new ArgumentException("Invalid family contact");
    }
    // Letters from a contact may be dated up to four days ahead, so on day 10 a reply dated 14
    // passes and one dated 15 fails. The player's own letters may not pass today.
    foreach (FamilyLetter l in book.letters)
      if (l is null || !BoundedLabel(l.id, MaxStaffLabel, true) || !l.id.StartsWith("mail_", StringComparison.Ordinal) ||
          !BoundedLabel(l.contactId, 160, true) || !BoundedLabel(l.text, MaxOrganizationArgument, true) || l.day <= 0 ||
          l.day > s.day + (l.fromThem ? 4 : 0))
        throw new ArgumentException("Invalid family letter");
  }
  /// <summary>
  /// Either of the two items counts as writing supplies.
  /// </summary>
  private static bool FamilyWritingSupplies(CareerState s) =>
    s.person != null && (s.person.ownedItemIds.Contains("writing-supplies") || s.person.ownedItemIds.Contains("sketch-set"));
  private static bool FamilySegregated(CareerState s) => s.loop != null && s.loop.segregationTurns > 0;
  /// <summary>
  /// Replaces the book with one reconciled to the current day.
  /// </summary>
  private static void FamilyTurn(CareerState s) => s.family.book = FamilyRules.Reconcile(s.family.book, s.day);
  /// <summary>
  /// Lists up to six inmates in the current room, in slot order, who are not yet contacts.
  /// ApplyFamily and FamilyView both use it, so the offered list and what "add" accepts agree.
  /// </summary>
  private OfflinePopulationResident[] FamilyAddable(CareerState s) =>
    FavourResidentsHere(s).Where(r => r.role == "Inmate" && s.family.book.contacts.All(x => x.id != r.id)).Take(6).ToArray();
  private CommandResult ApplyFamily(CareerState s, string argument)
  {
    if (!catalog.HasFamilyRules || s.family is null || s.person is null || s.loop is null)
      return Result(CommandStatus.Invalid, "Family is not available for this career.");
    // The split limit of three keeps any pipe inside letter text. For example,
    // "write|mum|hi|there" gives p[2] as "hi|there". Every other action needs exactly two parts.
    string[] p = argument.Split('|', 3); string action = p[0]; string target = p.Length > 1 ? p[1] : "";
    if (target.Length == 0 || target.Length > 160 || (action == "write" ? p.Length != 3 || p[2].Length > MaxFamilyLetterText : p.Length != 2) ||
        action is not ("call" or "money" or "write" or "add" or "remove"))
      return Result(CommandStatus.Invalid, "Call, write, ask for money, add somebody from this room, or remove somebody from your list.");
    var c = catalog.family; var e = s.family; FamilyOutcome o;
    // A phone restriction is checked before FamilyRules is asked, and it returns Forbidden with
    // the discipline reason.
    if (action == "call") { string reason = DisciplineRules.RestrictionReason(s.person.discipline, "PHONE", s.day); if (reason != null) return Result(CommandStatus.Forbidden, CrewNotice("Phone suspended. " + reason)); o = FamilyRules.Call(c, e.book, target, s.worldId, s.day, s.credits, FamilySegregated(s), s.stamina); }
    else if (action == "money") o = FamilyRules.RequestMoney(e.book, target, s.worldId, s.day, FamilySegregated(s));
    else if (action == "write") o = FamilyRules.SendLetter(c, e.book, target, p[2], s.worldId, s.day, s.credits, FamilyWritingSupplies(s), FamilySegregated(s));
    else if (action == "add") { var r = FamilyAddable(s).FirstOrDefault(x => x.id == target); if (r is null) return Result(CommandStatus.Forbidden, "Nobody by that name is here to add."); o = FamilyRules.AddResident(c, e.book, r.id, r.displayName, s.day); }
    else o = FamilyRules.RemoveContact(e.book, target);
    // A refused outcome returns before any state is written.
    if (!o.applied) return Result(CommandStatus.Forbidden, CrewNotice(o.headline + ". " + o.notice));
    e.book = o.state;
    // Credits floor at zero, and checked throws rather than wrapping on overflow. For example, 5
    // credits with a delta of -8 leave 0.
    if (o.creditsDelta != 0) s.credits = Math.Max(0, checked(s.credits + o.creditsDelta));
    if (o.staminaDelta != 0) s.stamina = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina + o.staminaDelta, s.discipline).stamina;
    // Only the notice is kept as lastNotice, while the result carries headline and notice
    // together.
    e.lastNotice = CrewNotice(o.notice); return Result(CommandStatus.Applied, CrewNotice(o.headline + ". " + o.notice));
  }
  /// <summary>
  /// Returns null under the same missing conditions that make ApplyFamily invalid. Inside contacts
  /// get empty call and money reasons. Mail shows the last six letters newest first, and a removed
  /// contact is named "Somebody".
  /// </summary>
  private CareerFamilyView FamilyView()
  {
    CareerFamilyState f = state.family; if (f is null || !catalog.HasFamilyRules || state.person == null || state.loop == null) return null;
    var book = f.book; bool cut = FamilySegregated(state); bool paper = FamilyWritingSupplies(state);
    return new() { day = state.day, creditsReceived = book.creditsReceived, callsMade = book.callsMade, letterCount = book.letters.Length,
      refusals = book.refusals, visitsHeld = book.visitsHeld, hasWritingSupplies = paper, segregated = cut,
      summary = FamilyRules.Summary(book), lastNotice = f.lastNotice,
      phoneSuspended = DisciplineRules.RestrictionReason(state.person.discipline, "PHONE", state.day) ?? "",
      contacts = book.contacts.Select(x => new FamilyContactView { id = x.id, name = x.name, relation = x.relation, note = x.note,
        closeness = x.closeness, inside = x.inside, callReason = x.inside ? "" : FamilyRules.CallReason(catalog.family, x, state.credits, cut, state.stamina),
        moneyReason = x.inside ? "" : FamilyRules.MoneyReason(x, state.day, cut),
        mailReason = FamilyRules.MailReason(catalog.family, x, state.credits, paper, cut) }).ToArray(),
      mail = book.letters.Reverse().Take(6).Select(l => new FamilyLetterView { heading = "Day " + l.day + " • " + (l.fromThem ? "from " : "to ") + (book.contacts.FirstOrDefault(x => x.id == l.contactId)?.name ?? "Somebody"), text = l.text }).ToArray(),
      addable = FamilyAddable(state).Select(r => new FamilyAddableView { id = r.id, label = r.displayName, occupation = r.occupation }).ToArray() };
  }
  /// <summary>
  /// Any status not listed, including OPEN, shows as "Open".
  /// </summary>
  public static string LoanStatusLabel(string status) => status switch {
    "PAID" => "Paid", "LATE" => "Late", "DEFAULTED" => "Not paying",
    "WRITTEN_OFF" => "Lost", "COLLECTED" => "Taken back", _ => "Open" };
  /// <summary>
  /// Credits floor at zero. Heat and Respect are clamped to 0–99, so heat 95 plus 10 gives 99.
  /// Other change labels are ignored. Relationship deltas are added unclamped, only when a resident
  /// is given, and encounter also counts one encounter.
  /// </summary>
  private void MergeLoanOutcome(CareerState s, LoanOutcome outcome, OfflinePopulationResident resident, bool encounter)
  {
    if (outcome.creditsDelta is not 0) s.credits = Math.Max(0, checked(s.credits + outcome.creditsDelta));
    foreach (FavourChange change in outcome.changes.Where(static change => change.hasValue))
    {
      if (change.label == "Stamina") s.stamina = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina + change.value, s.discipline).stamina;
      else if (change.label == "Heat") s.meters.heat = Math.Max(0, Math.Min(99, s.meters.heat + change.value));
      else if (change.label == "Respect") s.meters.respect = Math.Max(0, Math.Min(99, s.meters.respect + change.value));
    }
    RelationshipChangeRecord relationship = outcome.relationshipChange;
    if (relationship.present && resident != null)
      FavourRelationship(s, resident, r => { r.affinity += relationship.affinity; r.trust += relationship.trust; r.tension += relationship.tension;
        r.fear += relationship.fear; r.respect += relationship.respect; if (encounter) r.encounters = checked(r.encounters + 1); });
  }
  private CommandResult ApplyLoan(CareerState s, string argument, CareerCommandTime time)
  {
    if (!catalog.HasFavourRules || s.favour is null || s.population is null || s.social is null || s.person is null || s.loop is null || s.world is null)
      return Result(CommandStatus.Invalid, "Running paper is not available for this career.");
    string[] parts = argument.Split('|');
    int amount = 0;
    // Lending takes the form "lend|residentId|amount", with one to four digits, so amounts run
    // 0–9999. NumberStyles.None refuses signs and spaces, as in "lend|r7|250".
    bool lend = parts.Length is 3 && parts[0] == "lend" && parts[1].Length is > 0 and <= 160 &&
      parts[2].Length is > 0 and <= 4 && parts[2].All(char.IsDigit) && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out amount);
    // Collecting takes "collect|loanId".
    bool collect = parts.Length is 2 && parts[0] == "collect" && parts[1].Length > 0 && parts[1].Length <= MaxStaffLabel;
    if (!lend && !collect) return Result(CommandStatus.Invalid, "Lend credits to somebody here, or collect a debt.");
    // The role check follows the format check, so a malformed argument reports Invalid even for
    // staff.
    if (s.role != "Inmate") return Result(CommandStatus.Forbidden, "Running paper is for inmates.");
    FavourCatalog rules = catalog.favour; CareerFavourState f = s.favour;
    OfflinePopulationResident[] residents = FavourResidentsHere(s);
    int tick = NpcLifecycleRules.TickFor(s.day, s.momentIndex);
    bool cut = s.loop.segregationTurns > 0;
    LoanOutcome outcome;
    OfflinePopulationResident resident;
    if (lend)
    {
      resident = residents.FirstOrDefault(r => r.id == parts[1]);
      // A target who is not in the room reaches LoanRules as a null resident with a null
      // relationship, leaving the refusal text to LoanRules.
      outcome = LoanRules.Lend(rules, f.book, resident, amount, s.credits, cut, resident == null ? null : PersonInteractionRules.RelationshipFor(s.social.relationships, resident), tick, s.worldId);
    }
    else
    {
      LoanRecord loan = f.book.loans.FirstOrDefault(l => l.id == parts[1]);
      resident = loan == null ? null : residents.FirstOrDefault(r => r.id == loan.residentId);
      // The not-in-room case is detected by comparing CollectReason's text, and is answered with a
      // longer hint. This works only while that message matches word for word.
      if (loan != null && resident == null && LoanRules.CollectReason(loan, null, s.stamina, cut) == loan.residentName + " is not in this room.")
        return Result(CommandStatus.Forbidden, loan.residentName + " is not in this room. You have to find them to take it back.");
      // Level 3, resolve 10, respect 20 and fightTechnique 27 give 6 + 10 + 20 + 5 = 41.
      int power = catalog.LevelForXp(s.xp) * 2 + s.meters.resolve + s.meters.respect + s.person.fightTechnique / 5;
      // A missing loan or resident yields an unapplied outcome over a copy of the book with
      // CollectReason's explanation. Otherwise Collect gets the tick offset by the world action
      // sequence, with overflow checked.
      outcome = loan == null || resident == null
        ? new() { applied = false, book = f.book.Copy(), headline = "Not collected", notice = LoanRules.CollectReason(loan, resident, s.stamina, cut) }
        : LoanRules.Collect(rules, f.book, loan, resident, PersonInteractionRules.RelationshipFor(s.social.relationships, resident), s.stamina, cut, power, s.worldId, checked(tick + s.world.actionSequence));
    }
    if (!outcome.applied) return Result(CommandStatus.Forbidden, outcome.notice);
    f.book = outcome.book; f.lastNotice = CrewNotice(outcome.notice);
    // The new book is stored before the deltas are merged, and this merge counts an encounter.
    MergeLoanOutcome(s, outcome, resident, true);
    return Result(CommandStatus.Applied, CrewNotice(outcome.headline + ". " + outcome.notice));
  }
  /// <summary>
  /// Returns an empty string when there is no favour state or rules or no open loan. Otherwise the
  /// turn produces a one-line summary and stores the full notices.
  /// </summary>
  private string LoanTurn(CareerState s)
  {
    CareerFavourState f = s.favour;
    if (f is null || !catalog.HasFavourRules || f.book.OpenLoans().Length == 0) return "";
    // Outside a seasonal month the roster is empty, but Advance still runs over the book.
    OfflinePopulationResident[] roster = s.population == null || s.population.seasonalMonth == 0 ? Array.Empty<OfflinePopulationResident>() : OrganizationRoster(catalog, s);
    // Relationships are gathered only for roster residents who hold any loan in the book.
    ResidentRelationship[] relationships = roster.Where(r => f.book.loans.Any(l => l.residentId == r.id)).Select(r => PersonInteractionRules.RelationshipFor(s.social.relationships, r)).ToArray();
    LoanAdvance advance = LoanRules.Advance(catalog.favour, f.book, roster, relationships, NpcLifecycleRules.TickFor(s.day, s.momentIndex), s.worldId);
    f.book = advance.book;
    if (advance.events.Length == 0) return "";
    // All event credit deltas are summed and applied once, with a floor at zero.
    int credits = advance.events.Sum(static e => e.creditsDelta);
    if (credits != 0) s.credits = Math.Max(0, checked(s.credits + credits));
    foreach (LoanOutcome e in advance.events.Where(static e => e.relationshipChange.present))
    {
      OfflinePopulationResident r = roster.FirstOrDefault(x => x.id == e.relationshipChange.residentId);
      // Relationship deltas apply only to residents found in the roster, and unlike commands they
      // add no encounter.
      if (r != null) { RelationshipChangeRecord c = e.relationshipChange; FavourRelationship(s, r, relation => { relation.affinity += c.affinity; relation.trust += c.trust; relation.tension += c.tension; relation.fear += c.fear; relation.respect += c.respect; }); }
    }
    f.lastNotice = CrewNotice(string.Join("\n\n", advance.events.Select(static e => e.notice)));
    // One event gives its headline, and three events give "3 debts moved."
    return advance.events.Length == 1 ? advance.events[0].headline + "." : advance.events.Length + " debts moved.";
  }
  /// <summary>
  /// Only the digest and revision are set, and the remaining fields keep their defaults.
  /// </summary>
  private static CareerFavourState CreateFavour(GameplayCatalog c, CareerState s) =>
    new() { favourDigest = c.favour.contentDigest, startedAtRevision = s.revision };
  /// <summary>
  /// Besides the stated bounds, owed must equal OwedFor(principal). A due tick must lie between
  /// termTicks and the current tick plus termTicks. Excuses follow status: OPEN 0, LATE 1–2,
  /// DEFAULTED 3. Open loans are capped and limited to one per resident, and non-inmates must hold
  /// an empty ledger.
  /// </summary>
  private static void ValidateFavour(GameplayCatalog c, CareerState s)
  {
    CareerFavourState f = s.favour; if (!c.HasFavourRules || f is null || f.favourDigest != c.favour.contentDigest) throw new UnsupportedSaveVersionException();
    FavourCatalog rules = c.favour; LoanBook book = f.book;
    var residents = s.population?.lifecycle?.records?.Select(static r => r.residentId).ToHashSet(StringComparer.Ordinal) ?? [];
    int tick = NpcLifecycleRules.TickFor(s.day, s.momentIndex);
    if (f.startedAtRevision < 0 || f.startedAtRevision > s.revision || !BoundedField(f.lastNotice, MaxCrewNotice, false) || book is null || book.loans is null || f.bumConsumed is null || f.unnamedItemIds is null ||
        book.loans.Length > 30 || book.lentTotal < 0 || book.collectedTotal < 0 || book.writtenOff < 0 ||
        book.loans.Any(l => l is null || !BoundedField(l.id, MaxStaffLabel, true) || !l.id.StartsWith("loan_", StringComparison.Ordinal) ||
          !residents.Contains(l.residentId ?? "") || !BoundedField(l.residentName, 160, true) || l.principal < rules.minLoan || l.principal > rules.maxLoan ||
          l.owed != LoanRules.OwedFor(rules, l.principal) || l.dueTick < rules.termTicks || l.dueTick > tick + rules.termTicks ||
          !LoanRules.Statuses.Contains(l.status) || l.excuses is < 0 or > 3 || !BoundedField(l.lastWord, MaxCrewNotice, false) ||
          (l.status == "OPEN" && l.excuses != 0) || (l.status == "LATE" && l.excuses is < 1 or > 2) ||
          (l.status == "DEFAULTED" && l.excuses != 3)) ||
        book.OpenLoans().Length > rules.maxOpenLoans || book.OpenLoans().Select(l => l.residentId).Distinct().Count() != book.OpenLoans().Length ||
        (s.role != "Inmate" && (book.loans.Length != 0 || book.lentTotal > 0 || book.collectedTotal > 0 || book.writtenOff > 0)) ||
        f.bumConsumed.Any(e => e is null || !residents.Contains(e.residentId ?? "") || e.itemIds == null || e.itemIds.Length == 0 ||
          e.itemIds.Any(id => rules.Item(id) == null) ||
          e.itemIds.Distinct(StringComparer.Ordinal).Count() != e.itemIds.Length) ||
        f.bumConsumed.Select(static e => e.residentId).Distinct(StringComparer.Ordinal).Count() != f.bumConsumed.Length ||
        f.unnamedItemIds.Any(id => !Unnamed(c, id)) || f.unnamedItemIds.Distinct(StringComparer.Ordinal).Count() != f.unnamedItemIds.Length)
      throw new ArgumentException("Invalid favour ledger");
  }
  /// <summary>
  /// An item is unnamed when it is a favour item that is not food and is absent from the world
  /// rules items.
  /// </summary>
  private static bool Unnamed(GameplayCatalog c, string id) => c.favour.Item(id) != null && !c.favour.Item(id).food && c.worldRules.Item(id) == null;
  /// <summary>
  /// Returns the residents at the player's location in slot order, or none without population,
  /// social state or a seasonal month. Each copy's displayName is replaced by the knowledge-based
  /// label, so callers see what the player knows.
  /// </summary>
  private OfflinePopulationResident[] FavourResidentsHere(CareerState s)
  {
    if (s.population == null || s.population.seasonalMonth == 0 || s.social == null) return Array.Empty<OfflinePopulationResident>();
    return OrganizationRoster(catalog, s).Where(r => r.locationId == s.locationId).OrderBy(static r => r.slot).Select(r => new OfflinePopulationResident { id = r.id, role = r.role, displayName = FavourLabel(s, r), occupation = r.occupation, trait = r.trait, locationId = r.locationId, status = r.status, slot = r.slot, daysDown = r.daysDown, persona = r.persona }).ToArray();
  }
  private string FavourLabel(CareerState s, OfflinePopulationResident r)
  {
    string label = KnowledgeRules.View(catalog.knowledge, catalog.personas, r, s.population.knowledge.FirstOrDefault(k => k.residentId == r.id), s.locationId, s.social.relationships.FirstOrDefault(x => x.residentId == r.id)).label;
    // Labels are cut to 160 characters, matching the 160-character bound on resident names and
    // targets elsewhere.
    return label.Length <= 160 ? label : label[..160];
  }
  /// <summary>
  /// A resident with no knowledge record counts as level 0.
  /// </summary>
  private static int FavourKnowledgeLevel(CareerState s, OfflinePopulationResident r) => s.population.knowledge.FirstOrDefault(k => k.residentId == r.id)?.level ?? 0;
}
