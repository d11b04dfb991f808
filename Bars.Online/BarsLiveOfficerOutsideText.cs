/*
 * Builds the officer's off-duty page as a flat, ordered list of text lines, each with a kind, a
 * tone and sometimes an action the player can trigger. Page reads one BarsLiveOfficerOutside
 * snapshot and appends every line through its local Line helper, so the order of calls is the
 * order on the page. ChosenDeparture and Packed check the player's requested departure and bag
 * against the snapshot before actions send them back, and BagRows decides which rows can be
 * packed. Tile picks the short summary text and falls back to the general life text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Online
{
    /// <summary>
    /// The text of the officer's life outside the door.
    /// </summary>
    public static class BarsLiveOfficerOutsideText
    {
        public const string Section = "Life outside the walls";
        /// <summary>
        /// Shown inside a morning recap only when that morning was not lived.
        /// </summary>
        public const string OrdinaryHour = "Nobody opened the window, so it was the ordinary hour with nothing in the bag.";

        public const string HouseholdSection = "Before your first shift";
        public const string HouseholdQuestion = "Is anybody at home?";
        public const string HouseholdNote = "Answered once, now. It is on no record inside the walls.";

        /// <summary>
        /// Uses the requested id if some departure has it, otherwise the first departure's id,
        /// otherwise an empty string when there are no departures. Example: departures "a" and "b"
        /// with a request for "c" give "a".
        /// </summary>
        public static string ChosenDeparture(BarsLiveOfficerOutside o, string departureId) =>
            o.departures.FirstOrDefault(d => d.id == departureId)?.id
            ?? o.departures.FirstOrDefault()?.id
            ?? "";

        /// <summary>
        /// Own things come first, all of them, followed only by the packable rows carried for
        /// somebody. Page uses this list both for the bag cards and, through Packed, to filter the
        /// bag.
        /// </summary>
        public static BarsLiveOutsideRow[] BagRows(BarsLiveOfficerOutside o) =>
            o.ownThings.Concat(o.forSomebody.Where(r => r.packable)).ToArray();

        /// <summary>
        /// Keeps only the bag ids that match a bag row, in row order rather than request order. A
        /// null bag gives an empty result, and repeated ids collapse. Example: bag ["x", "gone",
        /// "x"] with rows a and x gives ["x"].
        /// </summary>
        public static string[] Packed(BarsLiveOfficerOutside o, IEnumerable<string> bag)
        {
            var wanted = new HashSet<string>(bag ?? Enumerable.Empty<string>());
            return BagRows(o).Select(r => r.id).Where(wanted.Contains).ToArray();
        }

        public static string Tile(BarsLiveOfficerLife life, BarsLiveOfficerOutside o)
        {
            // Falls back when there is no snapshot, when the summary is blank, or when the window
            // is shut or driving in is not allowed and nothing is being asked. Example: a shut
            // window with one ask still shows the summary.
            if (o == null
                || ((!o.windowOpen || !o.canDriveIn) && o.asks.Length == 0)
                || string.IsNullOrWhiteSpace(o.summary))
            {
                return BarsLiveOfficerLifeText.TileLine(life);
            }
            return o.summary;
        }

        public static BarsLiveOutsidePage Page(BarsLiveOfficerOutside o, string departureId, IEnumerable<string> bag)
        {
            // With no snapshot the page is returned without lines, and visible keeps its default.
            if (o == null)
            {
                return new BarsLiveOutsidePage();
            }

            var lines = new List<BarsLiveOutsideLine>();
            // Both values are worked out once, so the highlighted departure, the packed cards and
            // the Drive in action all agree.
            var departure = ChosenDeparture(o, departureId);
            var packed = Packed(o, bag);

            // The household question appears only until a choice is made, and only when there are
            // choices to offer. Each choice sends its married flag with the household action.
            if (!o.householdChosen && o.householdChoices.Length != 0)
            {
                Line(HouseholdSection, "section");
                Line("", "stat");
                Line("At home", "kicker", "amber-bright");
                Line(HouseholdQuestion, "title", "amber-bright");
                Line(HouseholdNote, "meta", "amber-bright");
                foreach (var choice in o.householdChoices)
                {
                    // A card here is an empty-text line of kind card whose upper-case tone names
                    // its style, followed by the lines that fill it.
                    Line("", "card", "NEUTRAL");
                    Line(choice.label, "title");
                    Line(choice.detail, "body");
                    Line(choice.label, "choose", "", new BarsLiveOutsideAction { label = choice.label, action = "household", married = choice.married });
                }
            }

            Line(Section, "section");
            Line("", "stat");
            // Whether the window is open changes only the wording of the kicker and title. The
            // meta line comes straight from the snapshot.
            Line(o.windowOpen ? "Before the count" : "On the shift", "kicker", "amber-bright");
            Line(o.windowOpen ? "The morning is yours" : "The morning is behind you", "title", "amber-bright");
            Line(o.windowLine, "meta", "amber-bright");

            // The night recap is skipped when there is no last night or it has no lines.
            if (o.lastNight != null && o.lastNight.lines.Length != 0)
            {
                Line("", "card", "NEUTRAL");
                Line($"Day {o.lastNight.day} - the night", "kicker", "amber");
                foreach (var text in o.lastNight.lines)
                {
                    Line(text, "body");
                }
            }

            // The report card is skipped only when reportLine is null. An empty string still
            // produces the card.
            if (o.reportLine != null)
            {
                Line("", "card", "DANGER");
                Line("PREA report", "kicker", "red");
                Line(o.reportLine, "body");
            }

            // Each ask offers three actions with the same dealId, answered AGREE, REFUSE or
            // REPORT. Only the first is of kind choose.
            if (o.asks.Length != 0)
            {
                Line("Asked of you", "section");
                foreach (var ask in o.asks)
                {
                    Line("", "card", "WARM");
                    Line(ask.kicker, "kicker", "copper");
                    Line(ask.title, "title");
                    Line(ask.detail, "body");
                    Line("Say yes", "choose", "", new BarsLiveOutsideAction { label = "Say yes", action = "answer", dealId = ask.id, answer = "AGREE" });
                    Line("Say no", "button", "", new BarsLiveOutsideAction { label = "Say no", action = "answer", dealId = ask.id, answer = "REFUSE" });
                    Line("Report it", "button", "", new BarsLiveOutsideAction { label = "Report it", action = "answer", dealId = ask.id, answer = "REPORT" });
                }
            }

            // When the window is shut, the morning recap comes before the road card. When it is
            // open, the recap comes after the shift cards, further down. When lastMorning is set,
            // exactly one of the two placements runs.
            if (!o.windowOpen && o.lastMorning != null)
            {
                Morning(o.lastMorning);
            }

            // Any active alert turns the road card to DANGER and its kicker to red.
            Line("", "card", o.activeAlerts > 0 ? "DANGER" : "INFO");
            Line("The road", "kicker", o.activeAlerts > 0 ? "red" : "teal");
            Line(o.roadLine, "body");
            Line(o.doorLine, "meta");

            // Departures, the bag and the Drive in button are shown only when driving in is
            // allowed.
            if (o.canDriveIn)
            {
                Line("When you leave", "section");
                foreach (var option in o.departures)
                {
                    // The comparison uses the resolved departure, so an unknown request highlights
                    // the first option instead.
                    var chosen = option.id == departure;
                    Line("", "card", chosen ? "ACCENT" : "NEUTRAL");
                    Line(option.label, "title");
                    Line(option.detail, "body");
                    // Example: leaveMinutesBefore 45 with sleepCostMinutes 0 reads "Leaves 45
                    // minutes before the count - costs no sleep". A cost of 30 reads "costs 30
                    // minutes of sleep".
                    Line($"Leaves {option.leaveMinutesBefore} minutes before the count - "
                        + (option.sleepCostMinutes == 0 ? "costs no sleep" : $"costs {option.sleepCostMinutes} minutes of sleep"), "meta");
                    if (chosen)
                    {
                        Line("Leaving at this hour", "chip", "ACCENT");
                    }
                    else
                    {
                        Line("Leave at this hour", "button", "", new BarsLiveOutsideAction { label = "Leave at this hour", action = "leave-at", departureId = option.id });
                    }
                }

                Line("What goes in the bag", "section");
                foreach (var row in BagRows(o))
                {
                    var inBag = packed.Contains(row.id);
                    Line("", "card", inBag ? "ACCENT" : "NEUTRAL");
                    Line(row.name, "title");
                    Line(row.kindLabel + " - " + row.material, "meta");
                    // In the bag a seen item gets a WARM chip and an unseen one NEUTRAL. The
                    // carried-for-somebody list further down marks unseen items DANGER instead.
                    Line(row.doorSees ? "The arch sees it" : "The arch is blind to it", "chip", row.doorSees ? "WARM" : "NEUTRAL");
                    Line(row.line, "body");
                    if (inBag)
                    {
                        Line("Take it out", "button", "", new BarsLiveOutsideAction { label = "Take it out", action = "unpack", itemId = row.id });
                    }
                    else
                    {
                        Line("Pack it", "button", "", new BarsLiveOutsideAction { label = "Pack it", action = "pack", itemId = row.id });
                    }
                }

                // The action sends the resolved departure and the filtered bag, so ids that no
                // longer match a row are dropped.
                Line("Drive in", "primary", "", new BarsLiveOutsideAction { label = "Drive in", action = "morning", departureId = departure, bag = packed });
            }

            Line("What you carry onto the shift", "section");
            Line("", "card", o.tired ? "WARM" : "NEUTRAL");
            Line("Sleep", "kicker", o.tired ? "copper" : "amber");
            Line(o.fatigueLine, "body");
            Line(o.runLine, "body");
            Line(o.serviceLine, "meta");

            Line("", "card", "NEUTRAL");
            Line("Money", "kicker", "amber");
            Line(o.moneyLine, "body");

            Line("", "card", o.exposureAboveAverage ? "DANGER" : "NEUTRAL");
            Line("On the shift", "kicker", o.exposureAboveAverage ? "red" : "amber");
            // Exposure is shown as a count out of 100, for example "12 in 100".
            Line($"{o.exposure} in 100", "title");
            Line(o.exposureLine, "body");
            foreach (var reason in o.reasons)
            {
                Line(reason, "note", "paper-dark");
            }

            if (o.windowOpen && o.lastMorning != null)
            {
                Morning(o.lastMorning);
            }

            Line("Tonight", "section");
            // These are the ids of agreed deals already in the night bag. Every night-shift action
            // sends the whole set it wants rather than a single change.
            var nightBag = o.agreedDeals.Where(d => d.inNightBag).Select(d => d.id).ToArray();
            if (o.nightShiftOffered)
            {
                Line("", "card", o.nightShiftChosen ? "ACCENT" : "NEUTRAL");
                Line("The night shift", "title");
                Line(o.nightShiftLine, "body");
                if (o.nightShiftChosen)
                {
                    Line("Working tonight", "chip", "ACCENT");
                    Line("Call it off", "button", "", new BarsLiveOutsideAction { label = "Call it off", action = "call-off" });
                }
                else
                {
                    Line("Work tonight's night shift", "button", "", new BarsLiveOutsideAction { label = "Work tonight's night shift", action = "night-shift", dealIds = nightBag });
                }
            }

            foreach (var evening in o.evenings)
            {
                Line("", "card", evening.chosen ? "ACCENT" : "NEUTRAL");
                Line(evening.label, "title");
                Line(evening.detail, "body");
                if (evening.chosen)
                {
                    Line("Tonight", "chip", "ACCENT");
                }
                else
                {
                    Line("Spend the evening this way", "button", "", new BarsLiveOutsideAction { label = "Spend the evening this way", action = "evening", eveningId = evening.id });
                }
            }

            Line("At home", "section");
            // The card is NEUTRAL when together or before the household is chosen, and WARM
            // otherwise. The kicker checks together first, then seeingSomeone, then falls back to
            // "Nobody at home".
            Line("", "card", o.together || !o.householdChosen ? "NEUTRAL" : "WARM");
            Line(o.together ? "The marriage" : o.seeingSomeone ? "Seeing somebody" : "Nobody at home", "kicker", o.together ? "amber" : "copper");
            foreach (var text in o.marriageLines)
            {
                Line(text, "body");
            }
            if (o.canDate)
            {
                if (o.dateTonight)
                {
                    Line("A date tonight", "chip", "ACCENT");
                    // Both date buttons send the same bare action "date". Only their labels
                    // differ.
                    Line("Call it off", "button", "", new BarsLiveOutsideAction { label = "Call it off", action = "date" });
                }
                else
                {
                    Line("Go out on a date tonight", "button", "", new BarsLiveOutsideAction { label = "Go out on a date tonight", action = "date" });
                }
            }

            Line("", "card", "NEUTRAL");
            Line("Drinking", "kicker", "amber");
            foreach (var text in o.drinkLines)
            {
                Line(text, "body");
            }

            Line("Carried for somebody", "section");
            // Unlike BagRows, this lists every row carried for somebody, packable or not.
            foreach (var row in o.forSomebody)
            {
                Line("", "card", "NEUTRAL");
                Line(row.name, "title");
                Line($"{row.payment} credits - " + row.material, "meta");
                Line(row.doorSees ? "The arch sees it" : "The arch is blind to it", "chip", row.doorSees ? "WARM" : "DANGER");
                Line(row.line, "body");
            }

            foreach (var deal in o.agreedDeals)
            {
                Line("", "card", deal.inNightBag ? "ACCENT" : "WARM");
                Line(deal.kicker, "kicker", "copper");
                Line(deal.title, "title");
                Line(deal.detail, "body");
                if (deal.inNightBag)
                {
                    Line("Going in on tonight's night shift", "chip", "ACCENT");
                    // Keeping a deal back sends the night bag without it. Taking one in sends the
                    // night bag with it added. Example: night bag [d1, d2] gives [d2] when keeping
                    // d1, and [d1, d2, d3] when taking d3.
                    Line("Keep it for a morning", "button", "", new BarsLiveOutsideAction
                    {
                        label = "Keep it for a morning",
                        action = "night-shift",
                        dealIds = nightBag.Where(id => id != deal.id).ToArray(),
                    });
                }
                else
                {
                    Line("Pack it in the morning's bag before the count, or take it in on a night shift.", "meta");
                    if (o.nightShiftOffered)
                    {
                        Line("Take it in on tonight's night shift", "button", "", new BarsLiveOutsideAction
                        {
                            label = "Take it in on tonight's night shift",
                            action = "night-shift",
                            dealIds = nightBag.Concat(new[] { deal.id }).ToArray(),
                        });
                    }
                }
            }

            if (o.dealHistory.Length != 0)
            {
                Line("", "card", "NEUTRAL");
                foreach (var text in o.dealHistory)
                {
                    Line(text, "note", "paper-dark");
                }
            }

            Line("", "card", "NEUTRAL");
            Line("Your terms", "kicker", "amber");
            Line(o.termsLine, "body");
            // The first chosen entry of each list is found here so that each terms button sends a
            // complete pair. Picking an item keeps the current price, or "MONEY" and an empty
            // target when none is chosen. Picking a price keeps the current item, or an empty id.
            var chosenPrice = o.termPrices.FirstOrDefault(t => t.chosen);
            var chosenItem = o.termItems.FirstOrDefault(t => t.chosen);
            foreach (var term in o.termItems)
            {
                if (term.chosen)
                {
                    Line(term.label, "chip", "ACCENT");
                }
                else
                {
                    Line("Bring in: " + term.label, "button", "", new BarsLiveOutsideAction
                    {
                        label = "Bring in: " + term.label,
                        action = "terms",
                        itemId = term.itemId,
                        price = chosenPrice?.price ?? "MONEY",
                        targetId = chosenPrice?.targetId ?? "",
                    });
                }
            }
            foreach (var term in o.termPrices)
            {
                // Price entries with a null price are skipped entirely, even when chosen.
                if (term.price == null)
                {
                    continue;
                }
                if (term.chosen)
                {
                    Line("For: " + term.label, "chip", "ACCENT");
                }
                else
                {
                    Line("For: " + term.label, "button", "", new BarsLiveOutsideAction
                    {
                        label = "For: " + term.label,
                        action = "terms",
                        itemId = chosenItem?.itemId ?? "",
                        price = term.price,
                        targetId = term.targetId,
                    });
                }
            }

            Line("", "card", "NEUTRAL");
            // Each count picks singular or plural on its own. Example: 1 and 0 read "Late for the
            // count on 1 morning - 0 days not on post".
            Line($"Late for the count on {o.lateMornings} " + (o.lateMornings == 1 ? "morning" : "mornings")
                + $" - {o.daysNotOnPost} " + (o.daysNotOnPost == 1 ? "day" : "days") + " not on post", "meta");

            return new BarsLiveOutsidePage { visible = true, lines = lines.ToArray() };

            // Captures the local list, so every call appends one line at the current end of the
            // page.
            void Line(string text, string kind, string tone = "", BarsLiveOutsideAction action = null) =>
                lines.Add(new BarsLiveOutsideLine { text = text, kind = kind, tone = tone, action = action });

            // Draws one morning's drive-in card, used from either placement above. A late morning
            // turns the card to DANGER and the kicker to red.
            void Morning(BarsLiveOutsideMorning m)
            {
                Line("", "card", m.late ? "DANGER" : "NEUTRAL");
                Line($"Day {m.day} - the drive in", "kicker", m.late ? "red" : "amber");
                Line(m.departureLabel, "title");
                // The ordinary-hour note is added only when the morning was not lived, just before
                // the notice.
                if (!m.lived)
                {
                    Line(OrdinaryHour, "meta");
                }
                Line(m.notice, "body");
                // When late, the margin is printed negated. Example: late with marginMinutes -7
                // reads "7 late", and on time with 12 reads "12 to spare".
                Line($"{m.minutes} minutes on the road - " + (m.late ? $"{-m.marginMinutes} late" : $"{m.marginMinutes} to spare"), "meta");
                foreach (var screening in m.screenings)
                {
                    // A screening that did not get through is toned red, and one that did gets
                    // paper-dark.
                    Line(screening.notice, "note", screening.through ? "paper-dark" : "red");
                }
            }
        }
    }
}
