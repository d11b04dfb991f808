/*
 * Turns cell write-up data into player-facing English and checks an answer before it is sent.
 * Title, Found, Stakes, Deadline and Standing describe an open write-up. Label, Explain and
 * Answered describe one of the three responses defined on BarsCellWriteUpReader, and Outcome
 * summarises a settled one. Refused checks a chosen response against the open write-up's own
 * response list and its canSnitch flag, and reports an error code and message when it does not
 * fit. The constants here only shape the wording and are not read from the data.
 */
using System;
using System.Linq;

namespace Bars.Online
{
    public static class BarsCellWriteUpText
    {
        /// <summary>
        /// Minutes per action window. Deadline multiplies momentsLeft by this to express the
        /// remaining time as clock time.
        /// </summary>
        public const int WindowMinutes = 30;
        /// <summary>
        /// Quoted in Stakes: every charge states DisciplinePoints, and the heat is SeriousHeat when
        /// writeUp.serious is set, otherwise Heat.
        /// </summary>
        public const int DisciplinePoints = 1;
        public const int Heat = 3;
        public const int SeriousHeat = 5;

        public static string Title(BarsCellWriteUp writeUp)
        {
            // A null write-up and any unrecognised kind both fall through to the generic
            // inspection title.
            switch (writeUp?.kind)
            {
                case "facility-shakedown":
                    return "The facility shakedown found damage in your cell";
                case "shakedown":
                    return "The shakedown found damage in your cell";
                default:
                    return "The cell inspection found damage";
            }
        }

        private static string Named(BarsCellWriteUpFixture fixture)
        {
            // A null fixture or an empty label reads as "the fixture". The label is lowercased so
            // it sits mid-sentence.
            return "the " + (string.IsNullOrEmpty(fixture?.label) ? "fixture" : fixture.label).ToLowerInvariant();
        }

        /// <summary>
        /// Example: a broken "Sink" followed by a "Bunk" with damage 1 gives "Staff found the sink,
        /// broken through; and the bunk, 1 mark. Maintenance repaired them." A single fixture has
        /// no "and" and ends with "it.".
        /// </summary>
        public static string Found(BarsCellWriteUpFixture[] fixtures)
        {
            string[] parts = (fixtures ?? Array.Empty<BarsCellWriteUpFixture>())
                .Select(f => Named(f) + (f.broken ? ", broken through" : ", " + f.damage + (f.damage == 1 ? " mark" : " marks")))
                .ToArray();
            // Null or empty input still yields a full sentence.
            if (parts.Length == 0) return "Staff found damage in the cell.";
            string list = parts.Length == 1
                ? parts[0]
                : string.Join("; ", parts.Take(parts.Length - 1)) + "; and " + parts[parts.Length - 1];
            return "Staff found " + list + ". Maintenance repaired " + (parts.Length == 1 ? "it." : "them.");
        }

        /// <summary>
        /// A null write-up is worded as the ordinary charge, the same as a non-serious one.
        /// </summary>
        public static string Stakes(BarsCellWriteUp writeUp)
        {
            return writeUp == null || !writeUp.serious
                ? "Whoever is written up takes " + Points(DisciplinePoints) + " and " + Heat + " heat."
                : "It was broken through, which is the serious charge: whoever is written up goes to segregation and takes " +
                    Points(DisciplinePoints) + " and " + SeriousHeat + " heat.";
        }

        private static string Points(int points)
        {
            return points == 1 ? "a discipline point" : points + " discipline points";
        }

        /// <summary>
        /// Examples: 1 window gives 30 → "30 minutes"; 2 windows give 60 → "1 hour"; 3 windows give
        /// 90 → "1 h 30 min"; 4 windows give 120 → "2 hours". Zero or negative means the report is
        /// already being written.
        /// </summary>
        public static string Deadline(int momentsLeft)
        {
            if (momentsLeft <= 0) return "The report is being written now.";
            int minutes = momentsLeft * WindowMinutes;
            string span = minutes < 60
                ? minutes + " minutes"
                : minutes % 60 == 0
                    ? minutes / 60 + (minutes == 60 ? " hour" : " hours")
                    : minutes / 60 + " h " + minutes % 60 + " min";
            return "The report is written in " + momentsLeft + (momentsLeft == 1 ? " action window" : " action windows") +
                " (" + span + "). Until then you can change your answer.";
        }

        public static string Standing(BarsCellWriteUp writeUp)
        {
            // An unanswered write-up and a null write-up both take the second branch.
            return writeUp?.yourResponse != null
                ? "Your answer: " + Label(writeUp.yourResponse) + "."
                : "You have not answered. Not answering by then is saying nothing.";
        }

        public static string Label(string response)
        {
            switch (response)
            {
                case BarsCellWriteUpReader.OwnUp:
                    return "Own up and take the write-up";
                case BarsCellWriteUpReader.Snitch:
                    return "Give up whoever did it";
                case BarsCellWriteUpReader.Silent:
                    return "Say nothing";
                default:
                    // Unknown responses pass through unchanged, and null becomes an empty string.
                    return response ?? "";
            }
        }

        public static string Explain(string response)
        {
            switch (response)
            {
                case BarsCellWriteUpReader.OwnUp:
                    return "You take the write-up alone, whoever did it, unless somebody in the cell owned up first. Whoever it clears owes you.";
                case BarsCellWriteUpReader.Snitch:
                    return "You name whoever else's marks are on it: they are written up and you are not, unless somebody owns up or they name you too. The cell will know who talked.";
                case BarsCellWriteUpReader.Silent:
                    return "You say nothing. If nobody owns up or talks, everybody in the cell is written up, you included.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Any value other than own-up or snitch, including null, reads as saying nothing.
        /// </summary>
        public static string Answered(string response)
        {
            switch (response)
            {
                case BarsCellWriteUpReader.OwnUp:
                    return "You owned up. When the report is written, the write-up is yours, unless somebody in the cell owned up first.";
                case BarsCellWriteUpReader.Snitch:
                    return "You gave them up. When the report is written, it falls on them, unless somebody owns up.";
                default:
                    return "You are saying nothing. When the report is written, it falls on the whole cell, unless somebody owns up or talks.";
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and the first match wins. The exact value "you" comes
        /// first. Any other ownedUpBy name comes next and is capitalised, e.g. "cellmate" →
        /// "Cellmate". Then come gaveUp, then youWereGivenUp, then not charged, and finally the
        /// whole-cell case. Only the first fixture is named, and with none the text says "the
        /// damage".
        /// </summary>
        public static string Outcome(BarsCellWriteUpOutcome outcome)
        {
            if (outcome == null) return "";
            string damage = (outcome.fixtures ?? Array.Empty<BarsCellWriteUpFixture>()).Select(Named).FirstOrDefault() ?? "the damage";
            if (outcome.ownedUpBy == "you") return "You took the write-up for " + damage + ".";
            if (!string.IsNullOrEmpty(outcome.ownedUpBy))
                return char.ToUpperInvariant(outcome.ownedUpBy[0]) + outcome.ownedUpBy.Substring(1) +
                    " took the write-up for " + damage + ", and you were cleared.";
            if (outcome.gaveUp)
                return "You gave somebody up over " + damage +
                    (outcome.youWereCharged ? ", and were written up anyway." : ", and were not written up.");
            if (outcome.youWereGivenUp) return "Somebody gave you up over " + damage + ", and you were written up.";
            if (!outcome.youWereCharged) return "You were not written up for " + damage + ".";
            return "Nobody talked, and the whole cell was written up for " + damage + ".";
        }

        /// <summary>
        /// Returns true with a code and message when the response must not be sent, and false with
        /// both outs set to empty strings otherwise. The lookup failure is checked first because
        /// the remaining checks need the write-up's own fields.
        /// </summary>
        public static bool Refused(BarsCellWriteUps writeUps, string writeUpId, string response, out string code, out string message)
        {
            BarsCellWriteUp writeUp = writeUps?.open?.FirstOrDefault(w => w.id == writeUpId);
            if (writeUp == null)
            {
                code = "write_up_not_found";
                message = "That write-up is not open. The report has been written.";
                return true;
            }
            // Only responses in this write-up's own list pass, so even one of the three known
            // values is refused when the server did not offer it.
            if (Array.IndexOf(writeUp.responses ?? Array.Empty<string>(), response) < 0)
            {
                code = "invalid_write_up_response";
                message = "Own up to it, give somebody up, or say nothing.";
                return true;
            }
            // A snitch answer can be in the list and still be refused when canSnitch is false.
            if (response == BarsCellWriteUpReader.Snitch && !writeUp.canSnitch)
            {
                code = "nobody_to_name";
                message = "Nobody else's marks are on it. There is nobody to give up.";
                return true;
            }
            code = "";
            message = "";
            return false;
        }
    }
}
