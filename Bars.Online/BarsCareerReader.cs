/*
 * Turns parsed JSON values into career, promotion rank, duty assignment and work-requirement
 * objects, and fills in defaults for optional members. Career is the entry point: it reads the
 * assignment list through Assignment, reads the promotion track and next promotion through Rank,
 * and then picks the current assignment. Work reads its own JSON value separately. StringList and
 * Blank are shared helpers: one flattens arrays into strings, the other tests for whitespace-only
 * text. A requirement entry that is not an object raises BarsJsonException, which ends the whole
 * read.
 */
using System;
using System.Linq;

namespace Bars.Online
{
  public static class BarsCareerReader
  {
    /// <summary>
    /// Every character must pass KotlinWhitespace, so an empty string also counts as blank because
    /// All over no characters is true.
    /// </summary>
    internal static bool Blank(string value)
    {
      return value.All(new Func<char, bool>(BarsOnlineContract.KotlinWhitespace));
    }

    /// <summary>
    /// Keeps one entry per array item, in order. Strings stay as read, numbers become their
    /// NumberText, and booleans become "true" only when AsBoolean() yields true, otherwise "false".
    /// Any other kind, such as an object, array or null, becomes an empty string. A missing array
    /// gives an empty result.
    /// </summary>
    private static string[] StringList(BarsJsonValue json, string key)
    {
      var values = json.OptArray(key);

      return values == null
        ? Array.Empty<string>()
        : values.Items
          .Select(item => item.kind == BarsJsonKind.String
            ? item.AsString()
            : item.kind == BarsJsonKind.Number
            ? item.NumberText
            : item.kind == BarsJsonKind.Boolean
            ? item.AsBoolean() == true ? "true" : "false"
            : "")
          .ToArray();
    }

    public static BarsPromotionRank Rank(BarsJsonValue value)
    {
      // The default requirement text is built from level, so level 3 with no requirement member
      // gives "Reach career level 3.".
      return new BarsPromotionRank
      {
        level = value.Int("level"),
        name = value.String("name"),
        reached = value.OptBoolean("reached", false),
        authority = value.OptString("authority", ""),
        duties = StringList(value, "duties"),
        requirement = value.OptString("requirement", "Reach career level " + value.Int("level") + ".")
      };
    }

    public static BarsDutyAssignment Assignment(BarsJsonValue value)
    {
      // A missing requirements array gives an empty array. eligible falls back to unlocked, which
      // itself defaults to true: with neither member eligible is true, and with unlocked false and
      // no eligible it is false.
      return new BarsDutyAssignment
      {
        id = value.String("id"),
        name = value.String("name"),
        kind = value.OptString("kind", "Assignment"),
        role = value.OptString("role", ""),
        location = value.OptString("location", ""),
        minimumLevel = value.OptInt("minimumLevel", 1),
        payBonus = value.OptInt("payBonus", 0),
        focusAxes = StringList(value, "focusAxes"),
        duties = StringList(value, "duties"),
        description = value.OptString("description", ""),
        requirements = value.OptArray("requirements") == null
          ? Array.Empty<BarsAssignmentRequirement>()
          : value.OptArray("requirements").Items
            .Select(entry =>
            {
              // ToArray runs the Select eagerly, so this throw aborts the enclosing Assignment
              // call and any Career read that is in progress.
              if (entry.kind != BarsJsonKind.Object) throw new BarsJsonException("invalid_member", "A requirement must be an object.");
              var requirement = entry;
              return new BarsAssignmentRequirement
              {
                id = requirement.OptString("id", ""),
                label = requirement.OptString("label", ""),
                current = requirement.OptInt("current", 0),
                target = requirement.OptInt("target", 0),
                complete = requirement.OptBoolean("complete", false)
              };
            })
            .ToArray(),
        unlocked = value.OptBoolean("unlocked", true),
        selected = value.OptBoolean("selected", false),
        eligible = value.OptBoolean("eligible", value.OptBoolean("unlocked", true)),
        opening = value.OptString("opening", "")
      };
    }

    public static BarsOnlineCareer Career(BarsJsonValue value)
    {
      if (value == null) return null;

      // Assignments are read before the career object so the fallback below can search them for a
      // selected entry.
      var assignments = value.OptArray("assignments") == null
        ? Array.Empty<BarsDutyAssignment>()
        : value.OptArray("assignments").Items.Select(Assignment).ToArray();
      var classification = value.OptObject("classification");
      // nextLevelXp is null only when the member is present as JSON null; otherwise OptInt
      // supplies it, with 0 as the default. classification is optional, but when it is present
      // both its level and its label are read.
      var career = new BarsOnlineCareer
      {
        role = value.String("role"),
        xp = value.Int("xp"),
        level = value.Int("level"),
        nextLevelXp = value.IsNullMember("nextLevelXp") ? (int?)null : value.OptInt("nextLevelXp", 0),
        formalRank = value.String("formalRank"),
        corruption = value.Int("corruption"),
        actionsTaken = value.Int("actionsTaken"),
        classificationLevel = classification == null ? (int?)null : classification.Int("level"),
        classificationLabel = classification == null ? null : classification.String("label"),
        promotionTrack = value.OptArray("promotionTrack") == null
          ? Array.Empty<BarsPromotionRank>()
          : value.OptArray("promotionTrack").Items.Select(Rank).ToArray()
      };

      var assignment = value.OptObject("assignment");
      career.assignment = assignment == null ? null : Assignment(assignment);

      // The current assignment is chosen in this order: the explicit assignment object, then the
      // first assignments entry marked selected, then an "unassigned" placeholder at Intake that
      // carries the career's role.
      if (career.assignment == null)
        career.assignment = assignments.FirstOrDefault(a => a.selected)
          ?? new BarsDutyAssignment
          {
            id = "unassigned",
            name = "Unassigned",
            kind = "Assignment",
            role = value.OptString("role", ""),
            location = "Intake",
            minimumLevel = 1,
            payBonus = 0,
            description = "Choose an assignment.",
            unlocked = true,
            selected = false,
            eligible = true,
            opening = ""
          };

      career.assignments = assignments;
      var nextPromotion = value.OptObject("nextPromotion");
      career.nextPromotion = nextPromotion == null ? null : Rank(nextPromotion);
      career.workRule = value.OptString("workRule",
        "Assignments add action-window pay and career experience.");
      career.careerStatus = value.OptString("careerStatus", "ACTIVE");
      return career;
    }

    public static BarsWorkRequirement Work(BarsJsonValue value)
    {
      if (value == null) return null;

      // A blank excused text is stored as null, so only a non-blank reason is kept.
      var excused = value.OptString("excused", "");
      // Post names come only from object entries of posts, and blank names are dropped. day
      // defaults to 1 and the flags default to false.
      return new BarsWorkRequirement
      {
        open = value.OptBoolean("open", false),
        day = value.OptInt("day", 1),
        assignmentId = value.OptString("assignmentId", ""),
        assignmentName = value.OptString("assignmentName", ""),
        kind = value.OptString("kind", ""),
        primaryLocationName = value.OptString("primaryLocationName", ""),
        postLocationNames = value.OptArray("posts") == null
          ? Array.Empty<string>()
          : value.OptArray("posts").Items
            .Where(p => p.kind == BarsJsonKind.Object)
            .Select(p => p.OptString("name", ""))
            .Where(name => !Blank(name))
            .ToArray(),
        atPost = value.OptBoolean("atPost", false),
        settled = value.OptBoolean("settled", false),
        excused = Blank(excused) ? null : excused,
        misses = value.OptInt("misses", 0),
        streak = value.OptInt("streak", 0),
        summary = value.OptString("summary", "")
      };
    }
  }
}
