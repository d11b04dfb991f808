/*
 * Handles two career activities: asking people in the current room for items (bumming), with the
 * favour screen that also shows the loan paper, and the hobby craft program. Commands arrive as
 * pipe-separated argument strings and are checked for shape and for room or role limits. They are
 * then passed to rule classes that return an outcome, and only outcomes that pass are written back
 * into the career state. ValidateHobbyCraft checks a loaded craft ledger against the catalog and
 * throws when the ledger is inconsistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    public sealed partial class CareerSession
    {
        private static void FavourRelationship(CareerState s, OfflinePopulationResident resident,
            Action<ResidentRelationship> change)
        {
            // Gets the current relationship record for the resident, lets the caller's delegate
            // change it in place, and then stores the normalized copy.
            ResidentRelationship rel = PersonInteractionRules.RelationshipFor(s.social.relationships, resident);
            change(rel);
            // Removes every entry for this resident id, appends the updated one and re-sorts
            // ordinally by resident id. After the call there is exactly one entry for the resident
            // and the array stays in a stable order.
            s.social.relationships =
                s.social.relationships.Where(x => x.residentId != resident.id).Append(rel.Normalized())
                    .OrderBy(x => x.residentId, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Returns null when person-to-person actions are allowed here, otherwise the message
        /// explaining why not.
        /// </summary>
        private static string RoomActionBlock(GameplayCatalog c, CareerState s)
        {
            // Treatment is checked before segregation, so a career with both counters above zero
            // gets the treatment message.
            if (s.loop.recoveryTurns > 0)
            {
                return "Complete treatment before returning to ordinary interactions.";
            }

            if (s.loop.segregationTurns > 0)
            {
                return "Serve the remaining segregation turns before returning to ordinary interactions.";
            }

            return EmergencyRules.RoomActionsAllowed(s.loop.operations, c.Room(s.locationId))
                ? null
                : "Person-to-person actions are restricted during the active institution response.";
        }

        private CommandResult ApplyBum(CareerState s, string argument)
        {
            // Every state section touched below must be present, and the catalog must carry favour
            // rules.
            if (!catalog.HasFavourRules || s.favour == null || s.population == null || s.social == null ||
                s.loop == null || s.routine == null || s.world == null)
            {
                return Result(CommandStatus.Invalid, "Bumming is not available for this career.");
            }

            // Expected form is "ask|residentId|requestId". The resident id must be 1 to 160
            // characters, and the request id must be non-empty and no longer than MaxStaffLabel.
            string[] parts = argument.Split('|');
            if (parts.Length != 3 || parts[0] != "ask" || parts[1].Length == 0 || parts[1].Length > 160 ||
                parts[2].Length == 0 || parts[2].Length > CareerSession.MaxStaffLabel)
            {
                return Result(CommandStatus.Invalid, "Ask somebody here for something.");
            }

            string blocked = RoomActionBlock(catalog, s);
            if (blocked != null)
            {
                return Result(CommandStatus.Forbidden, blocked);
            }

            // The resident must be one of the favour residents at the current location. An id from
            // elsewhere is refused, not rejected as malformed.
            OfflinePopulationResident resident = FavourResidentsHere(s).FirstOrDefault(r => r.id == parts[1]);
            if (resident == null)
            {
                return Result(CommandStatus.Forbidden, "Nobody is here to ask.");
            }

            FavourCatalog fav = catalog.favour;
            CareerFavourState cf = s.favour;
            BumRequest request = fav.Request(parts[2]);
            ResidentRelationship relationship = PersonInteractionRules.RelationshipFor(s.social.relationships, resident);
            // Knowledge level, church location and respect are the same inputs FavourView passes
            // to BumRules.Options, so the precheck sees the options the player was shown.
            int knowledgeLevel = FavourKnowledgeLevel(s, resident);
            bool inChurch = fav.IsPlaceOfWorship(s.locationId);
            // These pre-checks run only for a known request when stamina covers the bum cost.
            // Otherwise they are skipped and BumRules.Ask alone decides the outcome.
            if (request != null && s.stamina >= fav.bumStaminaCost)
            {
                // Items this resident has already handed over; an empty array when there is no
                // entry for them yet.
                string[] already = cf.bumConsumed.FirstOrDefault(e => e.residentId == resident.id)?.itemIds ??
                                   Array.Empty<string>();
                BumOption shown = BumRules.Options(fav, s.worldId, resident, relationship, knowledgeLevel, inChurch,
                    s.meters.respect, already).First(o => o.requestId == request.id);
                if (!shown.theyHaveIt)
                {
                    return Result(CommandStatus.Forbidden, shown.reason);
                }

                // Only food items are limited by locker rules; other items skip the checks below.
                FoodDefinition f = fav.Item(shown.itemId).food
                    ? catalog.routines.Food(shown.itemId)
                    : null;
                if (f != null)
                {
                    Dictionary<string, int> amounts = FoodInventory(s.routine);
                    amounts.TryGetValue(f.id, out int held);
                    // The per-food limit counts what is already held. For example, with
                    // lockerLimit 3 and 3 held, a fourth is refused.
                    if (held >= f.lockerLimit)
                    {
                        return Result(CommandStatus.Forbidden,
                            "The institution's quantity limit for this food has been reached.");
                    }

                    // Compares total space after receipt with the locker capacity. Example:
                    // capacity 20, food space 12, property space 5 and an item of space 4 gives 21
                    // > 20, so the request is refused.
                    if (MealRules.Space(catalog.routines, amounts) + PropertySpace(s) + f.space >
                        catalog.routines.lockerCapacity)
                    {
                        return Result(CommandStatus.Forbidden, "There is not enough locker space for this food.");
                    }
                }
            }

            // The tick from day and moment, and the consumed list, are passed so the rules can
            // vary the answer and avoid handing out the same item twice.
            BumOutcome o = BumRules.Ask(fav, s.worldId, resident, parts[2], relationship, knowledgeLevel, inChurch,
                s.meters.respect, s.stamina, NpcLifecycleRules.TickFor(s.day, s.momentIndex), cf.bumConsumed);
            if (!o.applied)
            {
                return Result(CommandStatus.Forbidden, o.notice);
            }

            if (o.staminaDelta != 0)
            {
                // Stamina goes through the shared vitals normalization, so the role's bounds apply
                // instead of a local clamp.
                CareerVitals vitals = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina + o.staminaDelta, s.discipline);
                s.stamina = vitals.stamina;
            }

            if (o.heatDelta != 0)
            {
                // Heat is clamped to 0..99. For example, 97 plus 5 gives 99, and 3 minus 10 gives
                // 0.
                s.meters.heat = Math.Max(0, Math.Min(99, s.meters.heat + o.heatDelta));
            }

            if (o.given)
            {
                FavourItemName item = fav.Item(o.itemId);
                // A given item lands in one of three places: food stacks in the routine, the world
                // inventory when world rules know the id, or otherwise the unnamed-item list.
                if (item.food)
                {
                    Dictionary<string, int> amounts = FoodInventory(s.routine);
                    amounts.TryGetValue(item.id, out int held);
                    // Adds one unit and rebuilds the food stack array, sorted ordinally by id.
                    amounts[item.id] = held + 1;
                    s.routine.food = amounts.OrderBy(e => e.Key, StringComparer.Ordinal)
                        .Select(e => new FoodStack { id = e.Key, quantity = e.Value }).ToArray();
                }
                else if (catalog.worldRules.Item(item.id) != null)
                {
                    // World inventory holds each item id once; a repeat gift leaves it unchanged.
                    s.world.inventoryItemIds = s.world.inventoryItemIds.Contains(item.id)
                        ? s.world.inventoryItemIds
                        : s.world.inventoryItemIds.Append(item.id).ToArray();
                }
                else if (!cf.unnamedItemIds.Contains(item.id))
                {
                    cf.unnamedItemIds = cf.unnamedItemIds.Append(item.id).ToArray();
                }
            }

            foreach (ConsumedEntry consumed in o.consumedByResident)
            {
                // Each reported entry replaces the stored entry for that resident. The item array
                // is cloned so the stored state does not share the outcome's array.
                cf.bumConsumed = cf.bumConsumed.Where(e => e.residentId != consumed.residentId)
                    .Append(new ConsumedEntry
                    {
                        residentId = consumed.residentId, itemIds = (string[])consumed.itemIds.Clone()
                    })
                    .OrderBy(e => e.residentId, StringComparer.Ordinal).ToArray();
            }

            RelationshipDeltaRecord delta = o.relationshipDelta;
            // The outcome's delta is added field by field. The encounter count uses checked
            // arithmetic, so an overflow throws instead of wrapping.
            FavourRelationship(s, resident, r =>
            {
                r.affinity += delta.affinity;
                r.trust += delta.trust;
                r.tension += delta.tension;
                r.respect += delta.respect;
                r.debt += delta.debt;
                r.encounters = checked(r.encounters + 1);
                r.lastMemory = o.notice;
            });
            // The knowledge record for this resident is replaced by the learned one, keeping one
            // entry per resident sorted by id.
            ResidentKnowledgeRecord learned = KnowledgeRules.Learn(
                s.population.knowledge.FirstOrDefault(x => x.residentId == resident.id), resident, s.day, null);
            s.population.knowledge = s.population.knowledge.Where(x => x.residentId != resident.id).Append(learned)
                .OrderBy(x => x.residentId, StringComparer.Ordinal).ToArray();
            // The stored notice holds only the notice text, while the returned message puts the
            // headline in front.
            cf.lastNotice = CrewNotice(o.notice);
            return Result(CommandStatus.Applied, CrewNotice(o.headline + ". " + o.notice));
        }

        /// <summary>
        /// Builds the favour screen model from the session's own state. It returns null when the
        /// career has no favour ledger, no favour rules or no loop state.
        /// </summary>
        private CareerFavourView FavourView()
        {
            CareerFavourState cf = state.favour;
            if (cf == null || !catalog.HasFavourRules || state.loop == null)
            {
                return null;
            }

            FavourCatalog rules = catalog.favour;
            bool inChurch = rules.IsPlaceOfWorship(state.locationId);
            string blocked = RoomActionBlock(catalog, state);
            OfflinePopulationResident[] here = FavourResidentsHere(state);
            // The loan paper is shown only to the "Inmate" role. The summary and counters are
            // still filled in either way.
            bool paperVisible = state.role == "Inmate";
            LoanBook book = cf.book;
            // The book is copied into the view, so the caller gets its own copy.
            CareerPaperView paper = new CareerPaperView
            {
                visible = paperVisible,
                segregated = state.loop.segregationTurns > 0,
                onTheStreet = book.OnTheStreet(),
                open = book.OpenLoans().Length,
                collected = book.collectedTotal,
                writtenOff = book.writtenOff,
                credits = state.credits,
                stamina = state.stamina,
                summary = LoanRules.Summary(book),
                lastNotice = cf.lastNotice,
                book = book.Copy(),
                borrowers = !paperVisible
                    ? Array.Empty<BorrowerView>()
                    : here.Where(r => r.role == "Inmate").Select(r => new BorrowerView
                    {
                        id = r.id, label = r.displayName,
                        owes = book.OpenLoans().Any(l => l.residentId == r.id)
                    }).ToArray(),
                loans = book.loans.Reverse().Select(l =>
                {
                    // The collect reason uses the borrower present here (or null), current stamina
                    // and segregation. A loan is collectable only when the reason is exactly
                    // "Ready.".
                    string reason = LoanRules.CollectReason(l,
                        here.FirstOrDefault(r => r.id == l.residentId), state.stamina, state.loop.segregationTurns > 0);
                    return new LoanView
                    {
                        id = l.id, residentName = l.residentName, status = l.status,
                        statusLabel = LoanStatusLabel(l.status), lastWord = l.lastWord, principal = l.principal,
                        owed = l.owed, excuses = l.excuses, collectReason = reason, canCollect = reason == "Ready."
                    };
                }).ToArray()
            };
            // When room actions are blocked, the people list is empty and the block message is
            // exposed. Otherwise at most the first eight residents here are listed with their
            // current bum options.
            CareerBumView bum = new CareerBumView
            {
                available = blocked == null, blockedReason = blocked ?? "", inChurch = inChurch,
                lastNotice = cf.lastNotice,
                unnamedItems = cf.unnamedItemIds.Select(id => rules.Item(id).name).ToArray(),
                people = blocked != null
                    ? Array.Empty<BumPersonView>()
                    : here.Take(8).Select(r => new BumPersonView
                    {
                        id = r.id, label = r.displayName, occupation = r.occupation,
                        options = BumRules.Options(rules, state.worldId, r,
                            PersonInteractionRules.RelationshipFor(state.social.relationships, r),
                            FavourKnowledgeLevel(state, r), inChurch, state.meters.respect,
                            cf.bumConsumed.FirstOrDefault(e => e.residentId == r.id)?.itemIds ??
                            Array.Empty<string>())
                    }).ToArray()
            };
            return new CareerFavourView
            {
                paper = paper, bum = bum
            };
        }

        // ----- hobby craft -----

        private static CareerHobbyCraftState CreateHobbyCraft(GameplayCatalog c, CareerState s)
        {
            // The catalog digest is stored so ValidateHobbyCraft can reject a save made against
            // different craft content. The start revision is later checked to be no greater than
            // the current revision.
            return new CareerHobbyCraftState { hobbyCraftDigest = c.hobbyCraft.contentDigest, startedAtRevision = s.revision };
        }

        private static void ValidateHobbyCraft(GameplayCatalog c, CareerState s)
        {
            CareerHobbyCraftState cf = s.hobbyCraft;
            // A missing or mismatched digest is reported as an unsupported save version, not as a
            // corrupt ledger.
            if (!c.HasHobbyCraftRules || cf == null || cf.hobbyCraftDigest != c.hobbyCraft.contentDigest)
            {
                throw new UnsupportedSaveVersionException();
            }

            HobbyCraftCatalog rules = c.hobbyCraft;
            HobbyCraftState x = cf.craft;
            if (cf.startedAtRevision < 0 || cf.startedAtRevision > s.revision ||
                !BoundedNote(cf.lastNotice, CareerSession.MaxCrewNotice, false) || x == null ||
                x.materials == null || x.skills == null || x.project == null || x.commissions == null ||
                x.pieces == null || x.log == null)
            {
                throw new ArgumentException("Invalid hobby craft ledger");
            }

            // Commission residents must appear in the lifecycle records. Without population data
            // this set is empty, so any stored commission fails validation.
            HashSet<string> residents = s.population?.lifecycle?.records?.Select(r => r.residentId)
                .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
            // Each value must be non-null, have a known id and lie in 0..max, and no id may appear
            // twice.
            bool Values(DevelopmentValue[] values, Func<string, bool> known, int max)
            {
                return values.All(v => v != null && known(v.id) && v.value >= 0 && v.value <= max) &&
                       values.Select(v => v.id).Distinct(StringComparer.Ordinal).Count() == values.Length;
            }

            CraftProject p = x.project;
            CraftDiscipline active = rules.Discipline(p.disciplineId ?? "");
            // With an active project, sessionsDone must be at least 1 and below the discipline's
            // session count. Quality must lie between 28 and MaxOwnedItems per session done; for
            // example, 2 sessions allow 56 to 2 × MaxOwnedItems. Without a project, every field
            // must be empty or zero, and the ids must be empty strings rather than null.
            bool project = x.hasProject
                ? active != null && p.sessionsDone >= 1 && p.sessionsDone < active.sessions &&
                  p.qualityPoints >= 28 * p.sessionsDone && p.qualityPoints <= CareerSession.MaxOwnedItems * p.sessionsDone &&
                  BoundedNote(p.commissionId, 200, false) && p.startedDay >= 1 && p.startedDay <= s.day
                : p.disciplineId == "" && p.commissionId == "" && p.sessionsDone == 0 && p.qualityPoints == 0 &&
                  p.startedDay == 0;
            // Because && binds tighter than ||, "enrolled requires enrolledOnDay ≥ 1" and
            // "non-inmate requires an empty ledger" are each one grouped test. A bar may reach at
            // most barDays past today.
            if (x.enrolledOnDay < 0 || x.enrolledOnDay > s.day ||
                x.enrolled && x.enrolledOnDay < 1 ||
                x.barredUntilDay < 0 || x.barredUntilDay > s.day + rules.barDays ||
                !Values(x.materials, id => rules.Material(id) != null, rules.materialLimit) ||
                x.MaterialUnits > rules.materialLimit ||
                !Values(x.skills, id => rules.Discipline(id) != null, CareerSession.MaxOwnedItems) ||
                !project ||
                x.commissions.Length > 3 ||
                x.commissions.Select(m => m?.id).Distinct(StringComparer.Ordinal).Count() != x.commissions.Length ||
                x.commissions.Any(m => !(m != null && BoundedNote(m.id, 200, true) &&
                    m.id.StartsWith("commission-", StringComparison.Ordinal) &&
                    rules.Discipline(m.disciplineId ?? "") != null &&
                    residents.Contains(m.residentId ?? "") &&
                    BoundedNote(m.residentName, 160, true) &&
                    BoundedNote(m.subject, 160, true) && m.agreedPrice >= 6 &&
                    m.dueDay >= 1)) ||
                x.pieces.Length > rules.pieceLimit ||
                x.pieces.Select(m => m?.id).Distinct(StringComparer.Ordinal).Count() != x.pieces.Length ||
                x.pieces.Any(m => !(m != null && BoundedNote(m.id, CareerSession.MaxStaffLabel, true) &&
                    m.id.StartsWith("piece-", StringComparison.Ordinal) &&
                    rules.Discipline(m.disciplineId ?? "") != null &&
                    BoundedNote(m.name, 160, true) && m.quality >= 0 &&
                    m.quality <= CareerSession.MaxOwnedItems && BoundedNote(m.commissionId, 200, false) &&
                    m.madeOnDay >= 1 && m.madeOnDay <= s.day)) ||
                new[]
                {
                    x.creditsEarned, x.creditsSpent, x.piecesFinished, x.piecesMailedHome, x.piecesSold,
                    x.commissionsFilled, x.commissionsMissed, x.showEntries, x.showPlacings
                }.Any(n => n < 0) ||
                x.piecesFinished < x.pieces.Length || x.showPlacings > x.showEntries || x.log.Length > rules.logKept ||
                x.log.Any(line => line == null || line.Length > CareerSession.MaxOrganizationArgument ||
                                  !line.StartsWith("Day ", StringComparison.Ordinal)) ||
                s.role != "Inmate" &&
                (x.enrolled || x.enrolledOnDay != 0 || x.barredUntilDay != 0 || x.materials.Length != 0 ||
                 x.skills.Length != 0 || x.hasProject || x.commissions.Length != 0 || x.pieces.Length != 0 ||
                 x.log.Length != 0 || x.creditsSpent != 0 || x.piecesFinished != 0))
            {
                throw new ArgumentException("Invalid hobby craft ledger");
            }
        }

        private static bool CraftInmate(CareerState s)
        {
            return s.role == "Inmate";
        }

        private static string CraftEnrollmentBlock(CareerState s)
        {
            // Asks the rules whether enrollment is blocked, passing the person's discipline,
            // inmate status and day; null means allowed.
            return HobbyCraftRules.EnrollmentBlock(s.hobbyCraft.craft, s.person.discipline, CraftInmate(s), s.day);
        }

        private string CraftAccessBlock(CareerState s)
        {
            // Like the enrollment check, but it also passes whether the current location has a
            // craft bench.
            return HobbyCraftRules.AccessBlock(s.hobbyCraft.craft, s.person.discipline, CraftInmate(s), s.day,
                HobbyCraftRules.BenchIsHere(catalog.hobbyCraft, s.locationId));
        }

        private OfflinePopulationResident[] CraftBuyers(CareerState s)
        {
            // Potential buyers are the first two inmate residents present, in the order
            // FavourResidentsHere gives them.
            return FavourResidentsHere(s).Where(r => r.role == "Inmate").Take(2).ToArray();
        }

        private static bool CraftWorkable(HobbyCraftState x, string disciplineId, string commissionId)
        {
            // An empty commission id means speculative work and is always allowed. Otherwise the
            // commission must exist for the same discipline, and no piece may already be tied to
            // it.
            return commissionId == "" || x.commissions.Any(m => m.id == commissionId && m.disciplineId == disciplineId) &&
                   x.pieces.All(p => p.commissionId != commissionId);
        }

        private void MergeCraft(CareerState s, CraftOutcome outcome)
        {
            // The outcome's craft state replaces the stored one entirely.
            s.hobbyCraft.craft = outcome.state;
            if (outcome.creditsDelta != 0)
            {
                // Credits never go below zero, and the checked addition throws on overflow.
                s.credits = Math.Max(0, checked(s.credits + outcome.creditsDelta));
            }

            if (outcome.staminaCost != 0)
            {
                // Stamina is clamped to 0..MaxOwnedItems, and respect and heat to 0..99.
                s.stamina = FavourRules.Clamp(s.stamina - outcome.staminaCost, 0, CareerSession.MaxOwnedItems);
            }

            if (outcome.respectDelta != 0 || outcome.heatDelta != 0)
            {
                s.meters.respect = FavourRules.Clamp(s.meters.respect + outcome.respectDelta, 0, 99);
                s.meters.heat = FavourRules.Clamp(s.meters.heat + outcome.heatDelta, 0, 99);
            }

            // The resident is looked up in the organization roster. Relationship changes apply
            // only when that resident is found and at least one of affinity, trust or tension
            // changes.
            OfflinePopulationResident resident = s.population == null || s.social == null || outcome.residentId == ""
                ? null
                : OrganizationRoster(catalog, s).FirstOrDefault(r => r.id == outcome.residentId);
            if (resident != null && (outcome.affinityDelta != 0 || outcome.trustDelta != 0 || outcome.tensionDelta != 0))
            {
                FavourRelationship(s, resident, r =>
                {
                    r.affinity += outcome.affinityDelta;
                    r.trust += outcome.trustDelta;
                    r.tension += outcome.tensionDelta;
                    r.encounters = checked(r.encounters + 1);
                    r.lastMemory = outcome.detail;
                });
            }

            // The notice is updated only for outcomes whose success text is exactly "true".
            if (outcome.success == "true")
            {
                s.hobbyCraft.lastNotice = CareerSession.CrewNotice(outcome.detail);
            }
        }

        internal static bool Refusal(CraftOutcome o)
        {
            // A refusal is an unsuccessful outcome with no resident, no finished piece and every
            // delta zero. Failed outcomes that still cost or change something are not refusals and
            // are merged.
            return o.success != "true" && o.residentId == "" && !o.hasFinishedPiece && o.staminaCost == 0 &&
                   o.creditsDelta == 0 && o.respectDelta == 0 && o.heatDelta == 0 && o.staffReputationDelta == 0;
        }

        private CommandResult ApplyCraft(CareerState s, string argument)
        {
            if (!catalog.HasHobbyCraftRules || s.hobbyCraft == null || s.person == null)
            {
                return Result(CommandStatus.Invalid, "Hobby craft is not available for this career.");
            }

            string[] parts = argument.Split('|');
            // parts[0] always exists because Split returns at least one element. Accepted forms
            // are "enroll", "buy|material|1" or "buy|material|3", "work|discipline|commission"
            // (commission may be empty), "mail|piece", "deliver|commission", "show|piece" and
            // "sell|piece|buyer".
            bool shape = parts[0] switch
            {
                "enroll" => parts.Length == 1,
                "buy" => parts.Length == 3 && (parts[2] == "1" || parts[2] == "3"),
                "work" => parts.Length == 3,
                "mail" or "deliver" or "show" => parts.Length == 2,
                "sell" => parts.Length == 3,
                _ => false
            };
            // Every argument after the verb is limited to 200 characters. Every verb but enroll
            // needs a non-empty second part, and sell also needs a buyer id.
            if (!shape || parts.Skip(1).Any(part => part.Length > 200) ||
                (parts[0] != "enroll" && parts[1].Length == 0) ||
                (parts[0] == "sell" && parts[2].Length == 0))
            {
                return Result(CommandStatus.Invalid, "Sign up, order material, work at the bench, or move a finished piece.");
            }

            // The role check comes after the shape check, so a malformed command from a non-inmate
            // is reported as invalid.
            if (!CraftInmate(s))
            {
                return Result(CommandStatus.Forbidden,
                    "Hobby craft is an inmate program. You run the tool count, you do not sit at the bench.");
            }

            HobbyCraftCatalog rules = catalog.hobbyCraft;
            HobbyCraftState x = s.hobbyCraft.craft;
            CraftOutcome o;
            switch (parts[0])
            {
                case "enroll":
                {
                    string block = CraftEnrollmentBlock(s);
                    if (block != null)
                    {
                        return Result(CommandStatus.Forbidden, block);
                    }

                    o = HobbyCraftRules.Enroll(rules, x, s.day);
                    break;
                }
                default:
                {
                    // Every verb except enroll requires current enrollment.
                    if (!x.enrolled)
                    {
                        return Result(CommandStatus.Forbidden, "You are not signed up for hobby craft.");
                    }

                    string block;
                    OfflinePopulationResident buyer;
                    switch (parts[0])
                    {
                        case "buy":
                        {
                            // int.Parse cannot fail here, because the shape check admitted only
                            // "1" or "3".
                            o = HobbyCraftRules.BuyMaterial(rules, x, parts[1], int.Parse(parts[2]), s.credits, s.day,
                                "STANDARD");
                            break;
                        }
                        case "work":
                        {
                            // Work is the only verb that needs bench access; it then needs a
                            // workable discipline and commission pair.
                            block = CraftAccessBlock(s);
                            if (block != null)
                            {
                                return Result(CommandStatus.Forbidden, block);
                            }

                            if (!CraftWorkable(x, parts[1], parts[2]))
                            {
                                return Result(CommandStatus.Invalid, "Nobody is waiting on that piece.");
                            }

                            o = HobbyCraftRules.Work(rules, x, parts[1], parts[2], s.day, s.momentIndex, s.stamina,
                                s.worldId);
                            break;
                        }
                        case "mail":
                        {
                            o = HobbyCraftRules.MailHome(rules, x, parts[1], s.credits, s.day);
                            break;
                        }
                        case "deliver":
                        {
                            o = HobbyCraftRules.DeliverCommission(rules, x, parts[1], s.day);
                            break;
                        }
                        case "show":
                        {
                            o = HobbyCraftRules.EnterShow(rules, x, parts[1], "", s.day, s.worldId);
                            break;
                        }
                        // The only verb left here is "sell". The buyer must be one of the two
                        // inmates CraftBuyers offers at this location.
                        default:
                        {
                            buyer = CraftBuyers(s).FirstOrDefault(r => r.id == parts[2]);
                            if (buyer == null)
                            {
                                return Result(CommandStatus.Forbidden,
                                    "Nobody is in here to buy it. Try a dayroom or the yard.");
                            }

                            o = HobbyCraftRules.SellInside(rules, x, parts[1], buyer.id, buyer.displayName, "", s.day);
                            break;
                        }
                    }

                    break;
                }
            }

            // The same headline-plus-detail text is returned whether the outcome is refused or
            // applied.
            string messageText = CareerSession.CrewNotice(o.headline + ". " + o.detail);
            if (Refusal(o))
            {
                return Result(CommandStatus.Forbidden, messageText);
            }

            // Anything that is not a refusal is merged, including unsuccessful attempts that
            // changed state, and is reported as applied.
            MergeCraft(s, o);
            return Result(CommandStatus.Applied, messageText);
        }
    }
}
