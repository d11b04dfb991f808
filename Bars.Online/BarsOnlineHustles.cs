/*
 * Holds the side-hustle menu the server sends and builds it from parsed JSON values. Menu reads
 * the root object and fills the whole tree: the broker, products, hustles with their inputs and
 * project, log lines, and the latest notice, whose change list is built by Changes. A missing
 * member falls back to a fixed default instead of failing, array entries that are not objects are
 * skipped, and some optional strings are turned to null when they are blank. Menu does not fill
 * BarsHustleResolution, which carries the same outcome fields as a notice together with a game
 * summary and an action.
 */
using System;
using System.Linq;

namespace Bars.Online
{
  /// <summary>
  /// One row of an outcome's change list. A delta sent as an explicit JSON null stays null, which
  /// is different from a zero delta. Changes sets positiveIsGood from the label; it is not read
  /// from JSON.
  /// </summary>
  public sealed class BarsHustleChange
  {
    public string label;
    public string detail;
    public int? delta;
    public bool positiveIsGood;
  }

  /// <summary>
  /// One requirement of a hustle and whether it is met. Each field defaults to an empty label or
  /// false.
  /// </summary>
  public sealed class BarsHustleInput
  {
    public string label;
    public bool satisfied;
  }

  /// <summary>
  /// Multi-session state read from a hustle's "project" object. A hustle with no such object has a
  /// null project instead of one of these.
  /// </summary>
  public sealed class BarsHustleProject
  {
    public int sessionsDone;
    /// <summary>
    /// Defaults to one session, so a project is never built with zero sessions unless the server
    /// sends it.
    /// </summary>
    public int sessions = 1;
    public bool passive;
  }

  /// <summary>
  /// One menu entry as Menu builds it. actionLabel defaults to "RUN IT" and skillCap to 10.
  /// productItemId and productName become null when blank. Other strings become empty and numbers
  /// become zero when missing.
  /// </summary>
  public sealed class BarsOnlineHustle
  {
    public string id;
    public string name;
    public string tagline;
    public string description;
    public string category;
    public bool contraband;
    public bool available;
    public string reason;
    public string actionLabel;
    public int skill;
    public string skillLabel;
    public int skillCap;
    public int staminaCost;
    public bool needsClient;
    public string productItemId;
    public string productName;
    public int payLow;
    public int payHigh;
    public int detectionPercent;
    /// <summary>
    /// Menu always replaces this array, so an entry built by Menu never has null inputs.
    /// </summary>
    public BarsHustleInput[] inputs = Array.Empty<BarsHustleInput>();
    public BarsHustleProject project;
  }

  public sealed class BarsHustleProduct
  {
    public string id;
    public string name;
    public string category;
    public bool contraband;
    public int tradeValue;
    public int quantity;
    public string description;
  }

  /// <summary>
  /// displayName is never blank when Menu builds the broker, because a missing or whitespace name
  /// becomes "A broker".
  /// </summary>
  public sealed class BarsHustleBroker
  {
    public string displayName;
    public int pieces;
    public int credits;
    public int retail;
    public int discountPercent;
  }

  /// <summary>
  /// The most recent outcome. Menu fills changes through Changes, so the array is empty rather than
  /// null when the server sends none.
  /// </summary>
  public sealed class BarsHustleNotice
  {
    public string headline;
    public string notice;
    public BarsHustleChange[] changes = Array.Empty<BarsHustleChange>();
    public bool detected;
    public bool segregated;
    /// <summary>
    /// Zero when the notice has no readable timestamp.
    /// </summary>
    public long atMillis;
  }

  /// <summary>
  /// Root of the menu. Each array is empty when its member is absent, and broker and latest are
  /// null when absent.
  /// </summary>
  public sealed class BarsOnlineHustles
  {
    public bool available;
    public bool clientPresent;
    public bool observed;
    public string rule;
    public string roomName;
    public string coverageLabel;
    public int earnings;
    public int jobsCompleted;
    public int detections;
    public string summary;
    public BarsHustleBroker broker;
    public BarsHustleNotice latest;
    public BarsHustleProduct[] products = Array.Empty<BarsHustleProduct>();
    public BarsOnlineHustle[] hustles = Array.Empty<BarsOnlineHustle>();
    public string[] log = Array.Empty<string>();
  }

  /// <summary>
  /// Unlike the notice, changes has no initializer, so it is null until something assigns it.
  /// </summary>
  public sealed class BarsHustleResolution
  {
    public BarsLiveGameSummary game;
    public string action;
    public string headline;
    public string notice;
    public BarsHustleChange[] changes;
    public bool detected;
    public bool segregated;
  }

  /// <summary>
  /// Turns side-hustle JSON into menu models, skipping malformed entries instead of failing.
  /// </summary>
  public static class BarsHustleReader
  {
    /// <summary>
    /// Change labels where a positive delta is bad for the player; any other label counts a
    /// positive delta as good.
    /// </summary>
    static readonly string[] BadNews = { "Heat", "Discipline", "Confiscated" };

    /// <summary>
    /// All over zero characters returns true, so an empty string counts as blank. That is why the
    /// OptString "" defaults below read as blank when a member is missing.
    /// </summary>
    static bool Blank(string value)
    {
      return value.All(new Func<char, bool>(BarsOnlineContract.KotlinWhitespace));
    }

    /// <summary>
    /// Turns both missing and whitespace-only strings into null, so callers can test only for null.
    /// </summary>
    static string BlankToNull(string value)
    {
      return Blank(value) ? null : value;
    }

    /// <summary>
    /// A null array gives an empty result. Entries that are not objects, or have a blank label, are
    /// dropped.
    /// </summary>
    public static BarsHustleChange[] Changes(BarsJsonValue array)
    {
      // The label match against BadNews is exact and case-sensitive. For example,
      // {"label":"Heat","delta":3} gives positiveIsGood false, {"label":"heat","delta":3} gives
      // true, {"label":"Cash","delta":null} keeps a null delta, and {"label":"  "} is dropped.
      return array == null
        ? Array.Empty<BarsHustleChange>()
        : array.Items
            .Where(v => v.kind == BarsJsonKind.Object && !Blank(v.OptString("label", "")))
            .Select(v => new BarsHustleChange
            {
              label = v.OptString("label", ""),
              delta = v.IsNullMember("delta") ? (int?)null : v.OptInt("delta", 0),
              detail = BlankToNull(v.OptString("detail", "")),
              positiveIsGood = Array.IndexOf(BadNews, v.OptString("label", "")) < 0
            })
            .ToArray();
    }

    /// <summary>
    /// Same item-to-string mapping as the career reader; other kinds become an empty string.
    /// </summary>
    static string OrgString(BarsJsonValue item)
    {
      // AsBoolean() == true maps any non-true result to "false". Objects, arrays and nulls become
      // "", which the log filter in Menu then drops as blank.
      return item.kind == BarsJsonKind.String
        ? item.AsString()
        : item.kind == BarsJsonKind.Number
        ? item.NumberText
        : item.kind == BarsJsonKind.Boolean
        ? item.AsBoolean() == true ? "true" : "false"
        : "";
    }

    /// <summary>
    /// Returns null for a null value. Blank optional strings become null where BlankToNull is used.
    /// </summary>
    public static BarsOnlineHustles Menu(BarsJsonValue json)
    {
      // A null root gives a null menu instead of an empty one, so callers must check for it.
      if (json == null) return null;

      // Both lookups are made once. A null result leaves the matching field null instead of
      // building a default object.
      var broker = json.OptObject("broker");
      var latest = json.OptObject("latest");
      // Log entries go through OrgString and then blank results are removed. A number entry such
      // as 42 is kept as its text, while an object entry disappears. latest.atMillis comes from
      // "at" only when AsLong yields a value; otherwise it is 0.
      return new BarsOnlineHustles
      {
        available = json.OptBoolean("available", false),
        rule = json.OptString("rule", ""),
        roomName = json.OptString("roomName", ""),
        clientPresent = json.OptBoolean("clientPresent", false),
        observed = json.OptBoolean("observed", false),
        coverageLabel = BlankToNull(json.OptString("coverageLabel", "")),
        earnings = json.OptInt("earnings", 0),
        jobsCompleted = json.OptInt("jobsCompleted", 0),
        detections = json.OptInt("detections", 0),
        broker = broker == null ? null : new BarsHustleBroker
        {
          displayName = Blank(broker.OptString("displayName", "")) ? "A broker" : broker.OptString("displayName", ""),
          pieces = broker.OptInt("pieces", 0),
          credits = broker.OptInt("credits", 0),
          retail = broker.OptInt("retail", 0),
          discountPercent = broker.OptInt("discountPercent", 0)
        },
        products = json.OptArray("products") == null
          ? Array.Empty<BarsHustleProduct>()
          : json.OptArray("products").Items
            .Where(v => v.kind == BarsJsonKind.Object)
            .Select(v => new BarsHustleProduct
            {
              id = v.OptString("id", ""),
              name = v.OptString("name", ""),
              category = v.OptString("category", ""),
              contraband = v.OptBoolean("contraband", false),
              tradeValue = v.OptInt("tradeValue", 0),
              quantity = v.OptInt("quantity", 0),
              description = v.OptString("description", "")
            })
            .ToArray(),
        hustles = json.OptArray("hustles") == null
          ? Array.Empty<BarsOnlineHustle>()
          : json.OptArray("hustles").Items
            .Where(v => v.kind == BarsJsonKind.Object)
            .Select(v =>
            {
              // Every hustle with an object entry is kept, even when id or name is missing; those
              // fields become empty strings.
              var item = new BarsOnlineHustle
              {
                id = v.OptString("id", ""),
                name = v.OptString("name", ""),
                tagline = v.OptString("tagline", ""),
                description = v.OptString("description", ""),
                category = v.OptString("category", ""),
                contraband = v.OptBoolean("contraband", false),
                available = v.OptBoolean("available", false),
                reason = v.OptString("reason", ""),
                actionLabel = v.OptString("actionLabel", "RUN IT"),
                skill = v.OptInt("skill", 0),
                skillLabel = v.OptString("skillLabel", ""),
                skillCap = v.OptInt("skillCap", 10),
                staminaCost = v.OptInt("staminaCost", 0),
                needsClient = v.OptBoolean("needsClient", false),
                productItemId = BlankToNull(v.OptString("productItemId", "")),
                productName = BlankToNull(v.OptString("productName", "")),
                payLow = v.OptInt("payLow", 0),
                payHigh = v.OptInt("payHigh", 0),
                detectionPercent = v.OptInt("detectionPercent", 0)
              };
              // Inputs and project are set after construction; inputs default to an empty array
              // and project stays null when absent.
              item.inputs = v.OptArray("inputs") == null
                ? Array.Empty<BarsHustleInput>()
                : v.OptArray("inputs").Items
                  .Where(i => i.kind == BarsJsonKind.Object)
                  .Select(i => new BarsHustleInput
                  {
                    label = i.OptString("label", ""),
                    satisfied = i.OptBoolean("satisfied", false)
                  })
                  .ToArray();
              // A missing sessions member falls back to 1, the same as the field initializer.
              // sessionsDone falls back to 0, so a fresh project reads as 0 of 1.
              var project = v.OptObject("project");
              item.project = project == null ? null : new BarsHustleProject
              {
                sessionsDone = project.OptInt("sessionsDone", 0),
                sessions = project.OptInt("sessions", 1),
                passive = project.OptBoolean("passive", false)
              };
              // The lambda needs a block body because inputs and project are set after the
              // initializer, before the item is returned.
              return item;
            })
            .ToArray(),
        log = json.OptArray("log") == null
          ? Array.Empty<string>()
          : json.OptArray("log").Items.Select(OrgString).Where(line => !Blank(line)).ToArray(),
        summary = json.OptString("summary", ""),
        latest = latest == null ? null : new BarsHustleNotice
        {
          headline = latest.OptString("headline", ""),
          notice = latest.OptString("notice", ""),
          changes = Changes(latest.OptArray("changes")),
          detected = latest.OptBoolean("detected", false),
          segregated = latest.OptBoolean("segregated", false),
          atMillis = latest.TryGet("at", out var at) && at.AsLong().HasValue ? at.AsLong().Value : 0
        }
      };
    }
  }
}
