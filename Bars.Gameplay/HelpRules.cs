/*
 * Checks the help and tutorial catalog and filters its topics against a free-text search. The
 * query is trimmed and split on whitespace, and a topic stays visible only if every term appears,
 * ignoring case, somewhere in its title, summary or details. Steps chooses the officer or inmate
 * tutorial by matching the role label against "Officer" in the same case-insensitive way. The
 * craft classes are plain data records.
 */
using System.Linq;

namespace Bars.Gameplay;
[System.Serializable] public sealed class HelpTopic
{
    public string title;
    public string summary;
    public string[] details;
}
[System.Serializable] public sealed class TutorialStep
{
    public string title;
    public string body;
    public string[] checklist;
}
[System.Serializable] public sealed class TutorialVariants
{
    public TutorialStep[] inmate;
    public TutorialStep[] officer;
}

[System.Serializable] public sealed class HelpCatalog
{
    public int schemaVersion;
    public SourceDigest[] sources;
    public HelpTopic[] topics;
    public TutorialVariants tutorial;

    /// <summary>
    /// Rules are checked in order, and the earlier null and count checks guard the later ones. The
    /// first failure throws InvalidOperationException with its label. The last rule needs at least
    /// one of the seven officer steps to differ from the inmate step at the same position.
    /// </summary>
    public void Validate()
    {
        static void Require(bool ok, string label)
        {
            if (!ok) throw new System.InvalidOperationException("Help catalog: " + label);
        }
        Require(schemaVersion == 1 && sources != null && sources.Length == 1 &&
            sources[0].path.EndsWith("BarsHelpAndTutorial.kt") && sources[0].sha256?.Length == 64, "one native source");
        Require(topics != null && topics.Length == 16, "sixteen topics");
        Require(topics.All(t => !string.IsNullOrWhiteSpace(t.title) && !string.IsNullOrWhiteSpace(t.summary) &&
            t.details != null && t.details.Length >= 2 && t.details.All(d => !string.IsNullOrWhiteSpace(d))),
            "every topic has a title, a summary and bullet points");
        Require(topics.Select(t => t.title).Distinct().Count() == topics.Length, "topic titles are distinct");
        Require(tutorial != null && tutorial.inmate != null && tutorial.officer != null &&
            tutorial.inmate.Length == 7 && tutorial.officer.Length == 7, "seven steps in both wordings");
        foreach (var steps in new[] { tutorial.inmate, tutorial.officer })
            Require(steps.All(s => !string.IsNullOrWhiteSpace(s.title) && !string.IsNullOrWhiteSpace(s.body) &&
                s.checklist != null && s.checklist.Length >= 1 && s.checklist.All(p => !string.IsNullOrWhiteSpace(p))),
                "every step has a title, a body and a checklist");
        Require(Enumerable.Range(0, 7).Count(i => tutorial.inmate[i].title != tutorial.officer[i].title ||
            tutorial.inmate[i].body != tutorial.officer[i].body ||
            !tutorial.inmate[i].checklist.SequenceEqual(tutorial.officer[i].checklist)) > 0,
            "an officer is not handed the inmate's tour unchanged");
    }
}

public static partial class HelpRules
{
    public const int MaxQueryLength = 80;

    // Java's \s whitespace set.
    static bool JavaSpace(char c) => c is ' ' or '\t' or '\n' or '\v' or '\f' or '\r';

    // Case-insensitive match: plain, upper, then lower of the upper forms.
    static bool SameLetter(char a, char b)
    {
        if (a == b) return true;
        static char Upper(char c) => c == 'ı' ? 'I' : char.ToUpperInvariant(c);
        static char Lower(char c) => c == 'İ' ? 'i' : char.ToLowerInvariant(c);
        char ua = Upper(a), ub = Upper(b);
        return ua == ub || Lower(ua) == Lower(ub);
    }

    static bool Contains(string field, string term)
    {
        // A plain scan at every start position, comparing letter by letter. A term longer than the
        // field matches nothing.
        for (int i = 0; i + term.Length <= field.Length; i++)
        {
            bool all = true;
            for (int j = 0; j < term.Length && all; j++) all = SameLetter(field[i + j], term[j]);
            if (all) return true;
        }
        return false;
    }

    static string Trim(string value)
    {
        // Removes KotlinWhitespace from both ends; splitting in Terms uses the narrower JavaSpace
        // set.
        int start = 0, end = value.Length;
        while (start < end && CharacterNames.KotlinWhitespace(value[start])) start++;
        while (end > start && CharacterNames.KotlinWhitespace(value[end - 1])) end--;
        return value.Substring(start, end - start);
    }

    // Splits the trimmed query on whitespace and drops the blank pieces.
    internal static System.Collections.Generic.List<string> Terms(string query)
    {
        var value = Trim(query ?? "");
        var result = new System.Collections.Generic.List<string>();
        int start = 0;
        // The loop runs through i == Length so that the last token is still emitted. Runs of
        // spaces give i == start and add nothing, so "  fight   mail " yields fight and mail.
        for (int i = 0; i <= value.Length; i++)
        {
            if (i < value.Length && !JavaSpace(value[i])) continue;
            if (i > start)
            {
                string token = value.Substring(start, i - start);
                // Drops tokens that contain only blank characters outside the JavaSpace set.
                if (!FamilyRules.KotlinBlank(token)) result.Add(token);
            }
            start = i + 1;
        }
        return result;
    }

    public static string[] Fields(HelpTopic topic) =>
        new[] { topic.title, topic.summary }.Concat(topic.details).ToArray();

    public static bool Matches(string query, System.Collections.Generic.IEnumerable<string> fields)
    {
        var terms = Terms(query);
        // An empty or all-blank query shows every topic.
        if (terms.Count == 0) return true;
        // The fields are made into a list once because each term scans them again; a null field
        // counts as empty.
        var kept = fields as System.Collections.Generic.IList<string> ?? fields.ToList();
        foreach (string term in terms)
        {
            bool found = false;
            foreach (var field in kept)
                if (Contains(field ?? "", term)) { found = true; break; }
            if (!found) return false;
        }
        return true;
    }

    public static HelpTopic[] Visible(HelpCatalog catalog, string query) =>
        catalog.topics.Where(topic => Matches(query, Fields(topic))).ToArray();

    public static string NoMatch(string query) =>
        $"No help topic matches \"{Trim(query ?? "")}\". " +
        "Try a shorter word such as fight, mail, name, food, work, or map.";

    public static bool IsOfficer(string roleLabel)
    {
        // Needs exactly seven letters matched one by one, so "OFFICER" counts but "Officer " does
        // not.
        if (roleLabel == null || roleLabel.Length != "Officer".Length) return false;
        for (int i = 0; i < "Officer".Length; i++)
            if (!SameLetter(roleLabel[i], "Officer"[i])) return false;
        return true;
    }

    /// <summary>
    /// Any other label, null included, gets the inmate steps.
    /// </summary>
    public static TutorialStep[] Steps(HelpCatalog catalog, string roleLabel) =>
        IsOfficer(roleLabel) ? catalog.tutorial.officer : catalog.tutorial.inmate;
}
[System.Serializable] public sealed class CraftDiscipline
{
    public string id;
    public string name;
    public string summary;
    public string materialId;
    public string toolLabel;
    public int sessions;
    public int baseValue;
    public int staminaCost;
}
[System.Serializable] public sealed class CraftMaterial
{
    public string id;
    public string name;
    public int price;
    public int unitsPerPiece;
}
