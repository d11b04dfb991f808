/*
 * Resolves five conflict actions (room fight, robbery, officer cell shakedown, gang jump and
 * extortion) into a ConflictOutcome built from copies of the world, meters, progress and vitals.
 * Every roll comes from a stable hash of the location, a running counter, the target and the
 * action name, so the same state always yields the same result, and bumping the counter changes
 * the next roll. Resolve checks the context, copies its inputs, branches on the operation string,
 * applies the changes and returns through a local helper. For fights, robberies, jumps and
 * extortion, that helper also passes the result through MedicalRules.Stabilize. The smaller
 * helpers pick a person in a room, size a crew's side of a fight and mark a paid green light as
 * claimed.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Fighting, robbery, cell shakedowns, extortion and gang jumping: who a hit
    /// lands on, and the state it leaves behind. When the player names a person
    /// for a robbery, shakedown, jump or extortion, that person is the target. If
    /// the person is no longer in the room, the move reports it.
    /// </summary>
    public static class ConflictRules
    {
        /// <summary>
        /// Upper bound on how many allies or defenders can join one fight, however many bystanders
        /// the room's exposure says would join.
        /// </summary>
        const int MaxImmediateFightAllies = 8;
        /// <summary>
        /// All rolls go through this hash. The results below take several different numbers from
        /// one hash by combining division and remainder, such as h / 41 % 13 and h % 34.
        /// </summary>
        static long Hash(string text) => WorldRules.StableHash(text);
        /// <summary>
        /// Returns a new array, and Distinct keeps the first occurrence, so adding an item already
        /// held leaves the inventory as it was.
        /// </summary>
        static string[] AddItem(string[] items, string id) => items.Append(id).Distinct().ToArray();

        internal static ConflictResident ResidentAt(ConflictResident[] population, string locationId, int offset)
        {
            // Occupants keep the population's order, so the same population, location and offset
            // always pick the same resident.
            var occupants = population.Where(r => r.locationId == locationId).ToArray();
            // Null when the room is empty. Otherwise the hash indexes the occupants: with three
            // occupants and a hash of 10, index 10 % 3 = 1 is chosen.
            return occupants.Length == 0 ? null : occupants[Hash(locationId + "|person|" + offset) % occupants.Length];
        }

        /// <summary>
        /// The name of whoever this resolution lands on. With no one in the
        /// location, a name is made up from the catalog's first and last names.
        /// </summary>
        /// <summary>
        /// Who a green light may be put on: an inmate in the population, other than the one this
        /// location and stamp pick out as the crew's recruit.
        /// </summary>
        internal static bool CanMark(ConflictCatalog c, ConflictResident[] population, string id, string locationId, int stamp)
        {
            // True only when the id is an inmate's and that inmate is not the one ResidentAt picks
            // for this location and stamp. In an empty room ResidentAt is null, so any inmate
            // qualifies.
            return population.Any(r => r.id == id && r.role == "Inmate") && ResidentAt(population, locationId, stamp)?.id != id;
        }

        /// <summary>
        /// Prefers a real occupant picked by the same hash as ResidentAt. The made-up name is used
        /// only when nobody is in the location.
        /// </summary>
        internal static string PersonAt(ConflictCatalog c, ConflictResident[] population, string locationId, int offset)
        {
            var resident = ResidentAt(population, locationId, offset);
            if (resident != null) return resident.displayName;
            var h = Hash(locationId + "|person|" + offset);
            // The first name uses the hash's remainder and the last name its quotient, so the two
            // vary separately. With 10 first names, 5 last names and h = 137, first index 7 and
            // last index 13 % 5 = 3 are chosen.
            return c.firstNames[h % c.firstNames.Length] + " " + c.lastNames[(h / c.firstNames.Length) % c.lastNames.Length];
        }

        /// <summary>
        /// Crew membership is matched by display name, not id. Only members standing in the
        /// player's current location count.
        /// </summary>
        static ConflictResident[] Allies(ConflictWorld w, ConflictResident[] population) => population.Where(r =>
            r.locationId == w.locationId && w.crew.members.Contains(r.displayName)).ToArray();

        /// <summary>
        /// For example, an exposure reporting 12 joining bystanders still gives 8.
        /// </summary>
        static int Joiners(GameplayCatalog game, ConflictWorld w) => Math.Min(MaxImmediateFightAllies,
            game.Exposure(w.locationId).bystandersWhoJoin);

        /// <summary>
        /// Sets each of the six meters into the range 0 to 99 on the object passed in and returns
        /// it. Resolve calls it after every meter change and does not use the return value.
        /// </summary>
        internal static CareerMeters ClampStats(CareerMeters s)
        {
            int Clamp(int v) => Math.Max(0, Math.Min(99, v));
            s.respect = Clamp(s.respect); s.trust = Clamp(s.trust); s.integrity = Clamp(s.integrity);
            s.heat = Clamp(s.heat); s.resolve = Clamp(s.resolve); s.purpose = Clamp(s.purpose);
            return s;
        }

        static void Claim(ConflictWorld w, ConflictGreenLight light)
        {
            // A null light leaves the list untouched. Otherwise every entry is replaced by a copy,
            // and only the copy matching the light is flagged, so the earlier entry objects are
            // not changed here.
            if (light != null) w.greenLights = w.greenLights.Select(g =>
            {
                var c = g.Copy();
                if (g.SameAs(light)) c.claimed = true;
                return c;
            }).ToArray();
        }

        /// <summary>
        /// Resolves one action named by operation. targetId names the chosen person, and fightSink
        /// receives the exchange record of a room fight.
        /// </summary>
        public static ConflictOutcome Resolve(GameplayCatalog game, ConflictCatalog catalog, string operation,
            ConflictWorld before, string role, CareerMeters meters, ShiftProgress progress, CareerVitals vitals,
            ConflictResident[] population, string targetId = null, Action<FightRecord> fightSink = null)
        {
            // Throws for any role other than Inmate or Officer, for a missing population or world,
            // or for a location the catalog has no room for.
            if ((role != "Inmate" && role != "Officer") || population == null || before == null || game.Room(before.locationId) == null)
                throw new ArgumentException("Conflict requires a valid offline authority context");
            // The outcome is built on copies. Progress and vitals are rebuilt field by field, and
            // restrictions is cloned, so later edits to v do not reach the caller's array.
            var w = before.Copy(); var s = meters.Copy();
            var p = new ShiftProgress { xp = progress.xp, commissaryCredits = progress.commissaryCredits, decisions = progress.decisions };
            var v = new CareerVitals
            {
                health = vitals.health, stamina = vitals.stamina, discipline = vitals.discipline,
                condition = vitals.condition, restrictions = (string[])vitals.restrictions.Clone()
            };
            int level = game.LevelForXp(p.xp);
            // Combat power is zero when nothing is equipped or the item is not in the catalog.
            int combatPower = game.worldRules.Item(w.equippedItemId)?.combatPower ?? 0;
            string place = game.Room(w.locationId).shortName;

            // Every branch returns through this helper, which writes the notice into the world
            // copy. With stabilize set, MedicalRules.Stabilize may move the player, change
            // recovery, stats, progress and vitals, and replace the notice, and all of it is taken
            // back. Early refusals skip this, so they change only the notice.
            ConflictOutcome Stabilized(string notice, bool stabilize = false)
            {
                w.notice = notice;
                if (stabilize)
                {
                    var visit = MedicalRules.Stabilize(new MedicalWorld
                    { locationId = w.locationId, notice = notice, hospitalVisits = w.hospitalVisits, recoveryTurns = w.recoveryTurns, roomSimulation = w.roomSimulation }, role, s, p, v, notice);
                    w.locationId = visit.world.locationId; w.hospitalVisits = visit.world.hospitalVisits;
                    w.recoveryTurns = visit.world.recoveryTurns; w.roomSimulation = visit.world.roomSimulation;
                    w.notice = notice = visit.notice;
                    s = visit.stats; p = visit.progress; v = visit.vitals;
                }
                return new ConflictOutcome { world = w, stats = s, progress = p, vitals = v, notice = notice };
            }

            bool RoomMember(ConflictResident r) => r.id == targetId && r.locationId == w.locationId;

            if (operation == "room-fight")
            {
                // Nearby residents may join either side, so crowd, weapon,
                // protection, and pain all change the same exchange.
                if (w.recoveryTurns > 0) return Stabilized("Medical has not cleared you for a fight.");
                if (w.segregationTurns > 0) return Stabilized("You cannot start a room fight while isolated in segregation.");
                // Uses the named target if present here. Otherwise it uses a hashed pick whose
                // offset, total fights plus 7, moves after every fight, so the default opponent
                // changes.
                var target = population.FirstOrDefault(RoomMember) ?? ResidentAt(population, w.locationId, w.fightsWon + w.fightsLost + 7);
                // With residents elsewhere but none here the fight is refused. An empty population
                // instead lets the fight go ahead against a made-up name.
                if (population.Length > 0 && target == null) return Stabilized("No one else is close enough to fight in this room.");
                string targetName = target?.displayName ?? PersonAt(catalog, population, w.locationId, w.fightsWon + w.fightsLost + 7);
                var allies = Allies(w, population).Where(r => r.id != target?.id).Take(Joiners(game, w)).ToArray();
                // Defenders share the target's role, are outside the crew and are not the target.
                // A hash of the action sequence, target and resident admits each one with a
                // one-in-three chance, up to the joiner cap.
                var defenders = population.Where(r => r.locationId == w.locationId && r.id != target?.id && !w.crew.members.Contains(r.displayName) && r.role == target?.role && Hash(w.actionSequence + "|" + (target?.id ?? "null") + "|" + r.id + "|defend") % 3 == 0).Take(Joiners(game, w)).ToArray();
                int playerSide = 1 + allies.Length, opponentSide = 1 + defenders.Length;
                // Example: level 3, resolve 10, respect 20, technique 40, power 2 and one ally
                // give 6 + 10 + 20 + 8 + 6 + 6 = 56.
                int rolledStrikes = level * 2 + s.resolve + s.respect + w.fightTechnique / 5 + combatPower * 3 + allies.Length * 6;
                long randomRating = Hash(w.locationId + "|" + w.actionSequence + "|" + targetName + "|fight");
                // With randomRating 1000, the attacker adds 1000 / 41 % 13 = 11, and the threshold
                // is 9 + 1000 % 34 = 23 plus 6 per defender. So 67 against 23 wins with no
                // defenders.
                bool attackerWon = rolledStrikes + (int)(randomRating / 41 % 13) >= 9 + (int)(randomRating % 34) + defenders.Length * 6;
                // Strikes taken during the interval: a win costs 5 plus a roll of 0 to 6 (7 for
                // rating 1000), and a loss costs 18 plus a roll of 0 to 17.
                int intervalStrikes = attackerWon ? 5 + (int)(randomRating / 7 % 7) : 18 + (int)(randomRating / 11 % 18);
                string fightHeldKind = LocatedCombatRules.HeldKind(game.worldRules.Item(w.equippedItemId), game.conditions);
                int theirDamage = LocatedCombatRules.Damage(intervalStrikes, game.Exposure(w.locationId), fightHeldKind);
                // The jacket absorbs part of the damage. Its dealt value reaches health, and its
                // credited value goes back into the jacket after the fight.
                var theirHit = JacketRules.Blunt(theirDamage, w.jacket, armed: true);
                // The defender is recorded as unarmed with zero technique and level. The damage
                // fields mirror the win or loss split used for the player's own hit.
                var fight = new FightRecord
                {
                    seed = randomRating, attackerWon = attackerWon,
                    attacker = new ExchangeSide { name = "You", role = role, held = PrisonCombat.HeldKind(game.worldRules.Item(w.equippedItemId), game.conditions),
                        style = CombatExchangeRules.DefaultStyle(role, w.fightTechnique), technique = w.fightTechnique, level = level },
                    defender = new ExchangeSide { name = targetName, role = target?.role ?? "Inmate", held = "none", style = CombatExchangeRules.DefaultStyle(target?.role ?? "Inmate", 0), technique = 0, level = 0 },
                    damageToLoser = attackerWon ? 12 + (int)(randomRating / 17 % 19) : theirHit.dealt,
                    damageToWinner = attackerWon ? theirHit.dealt : (int)(randomRating / 23 % 9)
                };
                // Thrown before any meter, vitals or world change, so a missing table leaves
                // nothing half applied.
                if (game.combatMoves == null) throw new ArgumentException("A room fight needs the combat move table: its exchange decides a broken hand");
                bool handBroken = PrisonCombat.ForFight(game.combatMoves, fight).fracturedHand == "attacker";
                var rawFist = JacketRules.Blunt(theirDamage + 6, w.jacket, armed: true);
                // A broken hand replaces the jacket-reduced hit with one computed from 6 more raw
                // damage.
                var theirBareKnuckle = handBroken ? rawFist : theirHit;
                int fightCredits = attackerWon ? 12 + (int)(randomRating / 13 % 24) : 0;
                // A green-light bounty pays only when an inmate wins, using the first unclaimed
                // light on this target's id.
                var proof = attackerWon && role == "Inmate" ? w.greenLights.FirstOrDefault(g => !g.claimed && g.targetResidentId == target?.id) : null;
                // Stamina drops by 15 on a win and 24 on a loss. Discipline rises by 2 for inmates
                // and 1 for officers.
                v = ShiftRules.NormalizeVitals(role, v.health - theirBareKnuckle.dealt, v.stamina - (attackerWon ? 15 : 24), v.discipline + (role == "Inmate" ? 2 : 1));
                s.respect += attackerWon ? 2 : -1; s.heat += attackerWon ? 2 : 3; s.resolve += attackerWon ? 1 : 0; ClampStats(s);
                p.xp += attackerWon ? 26 : 10; p.commissaryCredits += fightCredits + (proof?.rewardCredits ?? 0); p.decisions++;
                string note = attackerWon
                    ? $"{playerSide} vs {opponentSide} in {place}: you {(role == "Inmate" ? "fought" : "used force against")} {targetName} and your side won. You took {theirBareKnuckle.dealt} health damage and recovered {fightCredits} earned credits from the scene." + (handBroken ? " A bare-knuckle punch to the head cost you a hand." : "")
                    : $"{playerSide} vs {opponentSide} in {place}: {targetName}'s side won. You lost {theirBareKnuckle.dealt} health and drew immediate staff attention." + (handBroken ? " A bare-knuckle punch to the head cost you a hand." : "");
                if (proof != null) note += $" {w.crew.name} paid the {proof.rewardCredits}-credit Green Light on {proof.targetName}.";
                // The sink receives the record before the world counters change, whether the fight
                // was won or lost.
                fightSink?.Invoke(fight);
                // Marking the light claimed keeps the same bounty from paying out twice.
                Claim(w, proof);
                w.fightsWon += attackerWon ? 1 : 0; w.fightsLost += attackerWon ? 0 : 1;
                // Technique grows by 2 per fight, win or lose, and stops at 100.
                w.fightTechnique = Math.Min(100, w.fightTechnique + 2);
                w.jacket = JacketRules.Credit(w.jacket, theirBareKnuckle.credited); w.actionSequence++;
                var handFractureOutcome = Stabilized(note, stabilize: true);
                // Set after stabilization so the medical step cannot overwrite it.
                handFractureOutcome.handFracture = handBroken;
                return handFractureOutcome;
            }
            if (operation == "rob")
            {
                if (role != "Inmate") return Stabilized("Officers use a cell shakedown instead of the inmate robbery action.");
                if (w.recoveryTurns > 0) return Stabilized("Medical has not cleared you to leave treatment.");
                if (w.segregationTurns > 0) return Stabilized("You cannot reach another person's property while isolated in segregation.");
                // Robbery needs a named target who is still in the room, so a null targetId always
                // ends here.
                var victim = population.FirstOrDefault(r => r.id == targetId && r.locationId == w.locationId);
                if (victim == null) return Stabilized("That person is no longer in this room.");
                long score = Hash(w.locationId + "|" + w.actionSequence + "|" + victim.id + "|rob");
                int resistance = game.Exposure(w.locationId).strongArmResistance;
                // Room resistance from exposure raises the bar, and level, resolve and weapon
                // power lower it.
                bool success = level * 2 + s.resolve + combatPower * 2 + (int)(score % 18) >= 20 + resistance + (int)(score / 23 % 22);
                // Only successes with an even score take contraband, indexed by score. Odd
                // successes take credits instead: score 45 gives 10 + 45 % 31 = 24.
                WorldItem contraband = success && score % 2 == 0 ? game.worldRules.Item(catalog.contrabandIds[(int)(score % catalog.contrabandIds.Length)]) : null;
                int credits = success && contraband == null ? 10 + (int)(score % 31) : 0;
                // Injury applies only on failure, from 7 up to 18.
                int injury = success ? 0 : 7 + (int)(score % 12);
                string stolen = contraband != null ? contraband.name + " from their earned property" : credits + " earned credits";
                string text = success ? $"You robbed {victim.displayName} in {place} and took {stolen}. Premium currency, purchased outfits, and identity assets cannot be stolen."
                    : $"{victim.displayName} stopped the robbery in {place}. You took {injury} health damage and the room now knows what you tried.";
                if (contraband != null) w.inventoryItemIds = AddItem(w.inventoryItemIds, contraband.id);
                // Integrity drops by 2 and the robbery counter rises whether or not the robbery
                // worked.
                w.robberies++; w.actionSequence++; s.heat += success ? 3 : 5; s.integrity -= 2; s.respect += success ? 1 : -1; ClampStats(s);
                p.xp += success ? 18 : 6; p.commissaryCredits += credits; p.decisions++;
                v = ShiftRules.NormalizeVitals(role, v.health - injury, v.stamina - 10, v.discipline + 2);
                return Stabilized(text, stabilize: true);
            }
            if (operation == "cell-shakedown")
            {
                if (role != "Officer") return Stabilized("Only an officer can conduct a cell shakedown.");
                if (w.recoveryTurns > 0 || w.segregationTurns > 0)
                    return Stabilized("You cannot conduct a cell shakedown while removed from duty.");
                // The room's type must be housing.
                if (game.Room(w.locationId).type != "housing")
                    return Stabilized("Cell shakedowns can happen only in a housing room.");
                var subject = population.FirstOrDefault(r => r.id == targetId && r.locationId == w.locationId
                    && r.role == "Inmate");
                if (subject == null) return Stabilized("Choose an inmate who is currently in this housing room.");
                long shake = Hash(w.locationId + "|" + w.actionSequence + "|" + subject.id + "|cell-shakedown");
                // The search finds nothing when its 0 to 99 roll reaches the shared
                // searchFindsPercent. With 40 percent and shake 4100, the roll is 0, so something
                // is found.
                if (shake / 41 % 100 >= game.roomExposure.searchFindsPercent)
                {
                    string nothing = $"You shook down {subject.displayName}'s cell and found nothing worth diverting. " +
                        "This is recorded as corrupt conduct all the same; premium currency, purchased outfits, and identity assets remain protected.";
                    w.shakedowns++; w.actionSequence++; s.heat += 2; s.integrity -= 3; ClampStats(s);
                    p.xp += 5; p.decisions++;
                    v = ShiftRules.NormalizeVitals(role, v.health, v.stamina - 8, v.discipline + 1);
                    // Shakedowns return without medical stabilization, since they cause no injury.
                    return Stabilized(nothing);
                }
                var contraband = game.worldRules.Item(catalog.contrabandIds[(int)(shake % catalog.contrabandIds.Length)]);
                // One shake in three pockets credits instead of the item. Shake 30 gives 8 + 30 %
                // 27 = 11 credits.
                int pocketed = shake % 3 == 0 ? 8 + (int)(shake % 27) : 0;
                var recovered = pocketed == 0 ? contraband : null;
                string recoveredText = recovered?.name ?? pocketed + " earned credits";
                string text = $"You shook down {subject.displayName}'s cell and diverted {recoveredText} into your own property. This is recorded as corrupt conduct; premium currency, purchased outfits, and identity assets remain protected.";
                if (recovered != null) w.inventoryItemIds = AddItem(w.inventoryItemIds, recovered.id);
                w.shakedowns++; w.actionSequence++; s.heat += 4; s.integrity -= 3; s.respect++; ClampStats(s);
                p.xp += 15; p.commissaryCredits += pocketed; p.decisions++;
                v = ShiftRules.NormalizeVitals(role, v.health, v.stamina - 8, v.discipline + 1);
                return Stabilized(text);
            }
            if (operation == "jump")
            {
                if (role != "Inmate") return Stabilized("Jump is a gang action. Officer groups use force or cell shakedowns.");
                // Jumping requires an active crew.
                if (!w.crew.Active) return Stabilized("Join or create a gang before ordering a jump.");
                if (w.recoveryTurns > 0) return Stabilized("Medical has not cleared you for a gang attack.");
                if (w.segregationTurns > 0) return Stabilized("You cannot gather gang members while isolated in segregation.");
                var target = population.FirstOrDefault(r => r.id == targetId && r.locationId == w.locationId && !w.crew.members.Contains(r.displayName));
                if (target == null) return Stabilized("Choose someone outside your gang who is still in this room.");
                var allies = Allies(w, population).Where(r => r.id != target.id).Take(Joiners(game, w)).ToArray();
                // At least one crew member other than the target must be in the room, within the
                // joiner cap.
                if (allies.Length == 0) return Stabilized($"At least one member of {w.crew.name} must be physically in this room before you can jump someone.");
                // Each non-crew resident of the target's role defends on a one-in-two hash keyed
                // only by target and resident. Repeated jumps on the same target in an unchanged
                // room therefore meet the same defenders.
                var defenders = population.Where(r => r.locationId == w.locationId && r.id != target.id && !w.crew.members.Contains(r.displayName) && r.role == target.role && Hash(target.id + "|" + r.id + "|jump-defense") % 2 == 0).Take(Joiners(game, w)).ToArray();
                int playerSide = 1 + allies.Length, opponentSide = 1 + defenders.Length;
                long land = Hash(w.locationId + "|" + w.actionSequence + "|" + target.id + "|jump");
                // Each ally adds 5 plus twice their crew rank, and every person on the opposing
                // side, target included, adds 7 to the bar. Two allies with ranks 1 and 0 add 7 +
                // 5 = 12.
                bool won = level * 2 + s.resolve + s.respect + w.fightTechnique / 5 + allies.Sum(a => 5 + DevelopmentRules.Value(w.crew.memberRanks, a.displayName) * 2) + combatPower * 2 + (int)(land / 31 % 13) >= 12 + opponentSide * 7 + (int)(land % 24);
                // A win costs the player 5 plus up to 7 raw damage, and a loss costs 17 plus up to
                // 16, before the jacket reduces it.
                var jumpHit = JacketRules.Blunt(won ? 5 + (int)(land % 8) : 17 + (int)(land % 17), w.jacket, armed: true);
                // A win always draws a contraband item by hash. An odd hash adds credits on top.
                var jumpPool = won ? game.worldRules.Item(catalog.contrabandIds[(int)(land % catalog.contrabandIds.Length)]) : null;
                int jumpCredits = won && land % 2 == 1 ? 14 + (int)(land % 37) : 0;
                var proof = won ? w.greenLights.FirstOrDefault(g => !g.claimed && g.targetResidentId == target.id) : null;
                string text = won
                    ? $"{playerSide} vs {opponentSide} in {place}: you and {string.Join(", ", allies.Select(a => a.displayName))} jumped {target.displayName}. Your side won and took {jumpPool?.name ?? (jumpCredits > 0 ? jumpCredits + " earned credits" : "no available property")}. Protected purchases stayed protected."
                    : $"{playerSide} vs {opponentSide} in {place}: {target.displayName}'s side held the room. You lost the lopsided fight and took {jumpHit.dealt} health damage.";
                if (proof != null) text += $" {w.crew.name} paid the {proof.rewardCredits}-credit Green Light on {proof.targetName}.";
                // Influence never drops below zero.
                w.crew.influence = Math.Max(0, w.crew.influence + (won ? 4 : -3));
                // The treasury gets a third of the loot credits, rounded down: 20 credits put 6
                // in.
                w.crew.treasury += won ? jumpCredits / 3 : 0; if (jumpPool != null) w.inventoryItemIds = AddItem(w.inventoryItemIds, jumpPool.id);
                Claim(w, proof); w.jumps++; w.jacket = JacketRules.Credit(w.jacket, jumpHit.credited);
                w.fightsWon += won ? 1 : 0; w.fightsLost += won ? 0 : 1;
                w.fightTechnique = Math.Min(100, w.fightTechnique + 2);
                w.actionSequence++; s.respect += won ? 3 : -2; s.heat += 6; s.integrity -= 2; ClampStats(s);
                p.xp += won ? 36 : 12; p.commissaryCredits += jumpCredits + (proof?.rewardCredits ?? 0); p.decisions++;
                v = ShiftRules.NormalizeVitals(role, v.health - jumpHit.dealt, v.stamina - 24, v.discipline + 3);
                return Stabilized(text, stabilize: true);
            }
            if (operation == "extort")
            {
                // Extortion is open to both roles, but it needs an active crew: a gang or an
                // officer unit.
                if (!w.crew.Active) return Stabilized("You need a " + (role == "Officer" ? "officer unit" : "gang") + " before attempting extortion.");
                if (w.recoveryTurns > 0) return Stabilized("You cannot run an operation from Observation Bay.");
                if (w.segregationTurns > 0) return Stabilized("You cannot reach an extortion target while isolated in segregation.");
                var target = population.FirstOrDefault(r => r.id == targetId && r.locationId == w.locationId);
                // Naming an absent person is refused. With no targetId, the victim is a hashed
                // occupant, or a made-up name at offset extortions plus 60.
                if (targetId != null && target == null) return Stabilized("That person is no longer in this room.");
                string victim = target?.displayName ?? PersonAt(catalog, population, w.locationId, w.extortions + 60);
                // Keyed on the extortion count rather than the action sequence, so only further
                // extortions change this roll.
                long score = Hash(w.locationId + "|" + w.extortions + "|" + w.crew.name + "|" + (target?.id ?? victim) + "|extort");
                // Crew influence, respect and level, plus a roll of 0 to 8, must reach 16 plus the
                // room's resistance.
                bool success = w.crew.influence + s.respect + level + (int)(score % 9) >= 16 + game.Exposure(w.locationId).strongArmResistance;
                int credits = success ? 24 + (int)(score % 38) : 0;
                int injury = success ? 0 : 8 + (int)(score % 10);
                string text = success
                    ? $"{w.crew.name} pressured {victim} into paying {credits} earned credits. Your influence grew, but so did the attention on your group."
                    : $"{victim} refused and the confrontation turned against your group. You took {injury} health damage and gained no money.";
                w.crew.influence = Math.Max(0, w.crew.influence + (success ? 2 : -1)); w.crew.treasury += success ? credits / 3 : 0;
                w.extortions++; w.actionSequence++; s.respect += success ? 1 : -1; s.heat += 3; s.integrity -= 1; ClampStats(s);
                p.xp += success ? 22 : 8; p.commissaryCredits += credits; p.decisions++;
                v = ShiftRules.NormalizeVitals(role, v.health - injury, v.stamina - 12, v.discipline + 2);
                return Stabilized(text, stabilize: true);
            }
            // Any other operation string throws instead of producing an outcome.
            throw new ArgumentException("Unknown conflict operation; never substitute a generic conversation");
        }
    }
}
