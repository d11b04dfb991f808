/*
 * Runs the game's text front end in one of three modes chosen by Main: verify, online or the local
 * career. The local run loads the catalogs, help and stage from the data folder, then resumes the
 * saved career or builds one through Intake. After that it answers each line: some words are
 * read-only views answered directly, and any other word becomes a command that is prepared and
 * committed with one reading of the clock from Now. The online mode signs in, picks a server, then
 * finds a public method of BarsOnlineSession by name for each line. Call and Arguments turn the
 * line's words into that method's parameters, and Said wraps every call so only what it changed is
 * printed. ViewJson serializes every view in both modes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Bars.Gameplay;
using Bars.Online;
using UnityEngine;

namespace Bars
{
    /// <summary>
    /// The program's start: a text front end that loads the catalogs, opens the career slot, takes
    /// a new player through intake or resumes the career there, and then runs typed commands
    /// through the persistent career.
    /// </summary>
    public static partial class BarsProgram
    {
        /// <summary>
        /// Main prints this to the error stream and Online prints it to its output when they meet
        /// an argument they don't take; both then return 2.
        /// </summary>
        const string Usage = "usage: dotnet run --project . -- [--save DIR] | verify DIR | online [--server URL] [--password TEXT] [--device-token TEXT] [--record FILE] [--save DIR]";
        /// <summary>
        /// Printed when an online line is not view, life or a name given while naming, and no
        /// session method of that name takes its words.
        /// </summary>
        const string CallUsage = "a line calls the session by method name with its arguments (\"quoted text\", numbers, true/false, a JSON object; Walk X Y [RESIDENT]), or life | view | quit";
        /// <summary>
        /// Printed when intake starts and again for any word intake does not know, the empty line
        /// included.
        /// </summary>
        const string IntakeHint = "intake: name <text> | sex Male|Female | age <18-85> | model <id> | skin <#rrggbb> | hair-colour <#rrggbb> | hair <style> | roll | add <1-4> | remove <1-4> | role Inmate|Officer | import DIR | done";

        /// <summary>
        /// Returns the process exit code: 0 when the run ends normally, 1 when it is refused or
        /// input ends early, 2 on bad arguments.
        /// </summary>
        public static int Main(string[] args)
        {
            // The default save folder; --save replaces it. Online mode gets this value too and can
            // replace it with its own --save.
            string save = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bars", "career");
            // Only exactly two arguments select verify; "verify" alone or with more words falls
            // through to the loop below, which rejects it with the usage.
            if (args.Length == 2 && args[0] == "verify") return Verify(args[1], Console.Out, Path.Combine(AppContext.BaseDirectory, "data"));
            // Everything after "online" goes to Online, which parses it by its own rules, so the
            // --save check below never sees those words.
            if (args.Length > 0 && args[0] == "online") return Online(args[1..], Console.In, Console.Out, save).GetAwaiter().GetResult();
            for (int i = 0; i < args.Length; i++)
            {
                // A --save with a value consumes both words, and a later --save wins; any other
                // word, or a --save with nothing after it, prints the usage and exits 2.
                if (args[i] == "--save" && i + 1 < args.Length) save = args[++i];
                else { Console.Error.WriteLine(Usage); return 2; }
            }
            // The data folder sits beside the built program, whatever the working directory.
            return Run(Console.In, Console.Out, save, Path.Combine(AppContext.BaseDirectory, "data"));
        }

        /// <summary>Everything the start does, reading commands from input and answering on output.</summary>
        public static int Run(TextReader input, TextWriter output, string saveDirectory, string dataDirectory)
        {
            // The catalog is loaded first because the stage and the save store both take it.
            var catalog = LoadCatalog(dataDirectory);
            var help = LoadHelp(dataDirectory);
            var stage = LoadStage(dataDirectory, catalog);
            var store = new CareerSaveStore(saveDirectory, catalog, new BarsSaveProtection(saveDirectory), new BarsCareerCodec());
            var career = new PersistentCareer(catalog, store);
            // An existing save is resumed; a save that Resume rejects with InvalidDataException
            // ends the run with exit 1 and its message, and intake is not offered in its place.
            if (store.Exists)
            {
                try { career.Resume(); }
                catch (InvalidDataException refused) { output.WriteLine(refused.Message); return 1; }
                var resumed = career.View();
                // RecoveredBackup reports that the resume fell back to the last good backup rather
                // than the newest save.
                output.WriteLine("Resumed " + resumed.name + " at revision " + resumed.revision + (career.RecoveredBackup ? " from the last good backup." : "."));
            }
            else if (!Intake(input, output, catalog, career, saveDirectory)) return 1;
            // The cutscenes this career has seen, kept beside the save so a scene seen once plays short after a restart too.
            string ledgerPath = Path.Combine(saveDirectory, "cutscenes.json");
            // A missing ledger file leaves null here, which the next check replaces.
            var ledger = File.Exists(ledgerPath) ? JsonUtility.FromJson<CutsceneLedger>(File.ReadAllText(ledgerPath)) : null;
            // A ledger from another career, for example one left in the folder before a new career
            // was created there, is dropped, so its seen scenes don't shorten this career's.
            if (ledger?.careerId != career.CareerId) ledger = new CutsceneLedger { careerId = career.CareerId };
            // The makeup worn today, kept beside the save as the look encodes itself.
            string lookPath = Path.Combine(saveDirectory, "makeup.txt");
            // Decode receives null when no look was saved yet.
            var look = MakeupLook.Decode(File.Exists(lookPath) ? File.ReadAllText(lookPath) : null, catalog.cosmetics);
            // Plays the triggers in order; each cut is chosen from the ledger as it stands, then
            // recorded, so a scene triggered twice in one batch sees its first showing. The ledger
            // file is rewritten only when at least one trigger played.
            void Play(CutsceneTrigger[] triggers)
            {
                foreach (var trigger in triggers)
                {
                    var cut = CutsceneRules.Cut(trigger, ledger);
                    output.WriteLine("cutscene: " + trigger.Describe() + ", " + cut);
                    Shots(output, stage, trigger, cut);
                    ledger = CutsceneRules.Record(ledger, trigger, cut);
                }
                if (triggers.Length > 0) File.WriteAllText(ledgerPath, JsonUtility.ToJson(ledger));
            }
            // Start cutscenes play once, before the first command is read.
            Play(career.StartCutscenes());
            // The loop ends at end of input or on quit, and both return 0.
            for (string line; (line = input.ReadLine()) != null;)
            {
                line = line.Trim();
                if (line == "") continue;
                if (line == "quit") break;
                if (line == "view") { output.WriteLine(JsonSerializer.Serialize(career.View(), ViewJson)); continue; }
                int space = line.IndexOf(' ');
                // Splits at the first space: "preview walk yard" gives kind "preview" and argument
                // "walk yard"; a line with no space gets an empty argument.
                string kind = space < 0 ? line : line[..space], argument = space < 0 ? "" : line[(space + 1)..].Trim();
                // Every case here ends with continue, so only words not listed fall past the
                // switch into a committed command.
                switch (kind)
                {
                    // Choices and room choices are read at the present time; a disabled room
                    // choice shows its reason in brackets.
                    case "choices": foreach (var choice in career.Choices(Now())) output.WriteLine(choice.key + ": " + choice.label); continue;
                    case "room-choices":
                        foreach (var choice in career.RoomChoices(Now()))
                            output.WriteLine(choice.id + ": " + choice.label + (choice.enabled ? "" : " (" + choice.disabledReason + ")"));
                        continue;
                    case "room-events": foreach (var happening in career.RoomEvents()) output.WriteLine(happening.id + ": " + happening.summary); continue;
                    // The whole argument is passed on as one piece of text.
                    case "officers": foreach (var officer in career.ShiftOfficers(argument)) output.WriteLine(officer.id + ": " + officer.name); continue;
                    case "preview":
                        int split = argument.IndexOf(' ');
                        // The argument is split again at its first space: "walk yard" previews
                        // "walk" with "yard", and "walk" alone previews it with an empty argument.
                        var preview = career.Preview(split < 0 ? argument : argument[..split], split < 0 ? "" : argument[(split + 1)..].Trim());
                        output.WriteLine("preview " + preview.status + ": " + preview.message);
                        continue;
                    case "help":
                        var topics = HelpRules.Visible(help, argument);
                        // When no topic is visible for the argument, one no-match line is printed
                        // and the loop below prints nothing.
                        if (topics.Length == 0) output.WriteLine(HelpRules.NoMatch(argument));
                        foreach (var topic in topics) output.WriteLine(topic.title + ": " + topic.summary + "\n  - " + string.Join("\n  - ", topic.details));
                        continue;
                    case "tutorial":
                        // The tutorial steps are chosen by the role in the current view, and each
                        // checklist item prints as an open box.
                        foreach (var step in HelpRules.Steps(help, career.View().role))
                            output.WriteLine(step.title + ": " + step.body + "\n  [ ] " + string.Join("\n  [ ] ", step.checklist));
                        continue;
                    case "scene": Scene(output, catalog, stage, career.View(), look, career.Weather, Now().denverMonth); continue;
                    // Mirror returns the look to keep, which replaces the one held here, and is
                    // given the path where the look is saved.
                    case "mirror": look = Mirror(output, catalog, career.View(), look, argument, lookPath); continue;
                }
                // The clock is read once so Prepare and Commit see the same instant, round and
                // month.
                var time = Now();
                // Taken before Prepare so Played can compare the career before and after the
                // command.
                var before = career.View();
                // Each command gets a fresh action id and the revision the career stands at now.
                var prepared = career.Prepare(NewActionId(), career.View().revision, kind, argument, time);
                var result = career.Commit(prepared, time.now);
                output.WriteLine(result.status + ": " + result.message);
                // Each sound prints with the loudness level LoudnessRules gives it, separated by
                // commas.
                if (result.sounds.Length > 0) output.WriteLine("sounds: " + string.Join(", ", result.sounds.Select(sound => sound + " at " + N(LoudnessRules.LevelFor(sound)))));
                if (result.fight != null) output.WriteLine("fight: " + (result.fight.attackerWon ? "the attacker won" : "the defender held"));
                // Only an applied command goes on to the standoff, its cutscenes and Played; any
                // other status prints only its message, sounds and fight.
                if (result.status != CommandStatus.Applied) continue;
                if (prepared.Standoff != null) output.WriteLine("standoff: " + prepared.Standoff.subjectName + ", " + prepared.Standoff.reason + ", " + prepared.Standoff.fromRoomId + " to " + prepared.Standoff.toRoomId);
                Play(prepared.Cutscenes);
                Played(output, catalog, stage, career, before, result, prepared.Standoff, time.now);
            }
            return 0;
        }

        /// <summary>
        /// Runs the three checks of the rules against the cases recorded from the native game, read from DIR; a missing case
        /// file is named and its check skipped. Non-zero when a check fails.
        /// </summary>
        public static int Verify(string casesDirectory, TextWriter output, string dataDirectory)
        {
            // The catalog is loaded once and shared by the checks that need it; the help is loaded
            // inside its own check.
            var catalog = LoadCatalog(dataDirectory);
            int failed = 0;
            // A missing file is reported and skipped without counting as a failure; an
            // InvalidOperationException from validation counts one failure, and other exceptions
            // propagate.
            void Check<T>(string file, Func<T, int> validate)
            {
                string path = Path.Combine(casesDirectory, file);
                if (!File.Exists(path)) { output.WriteLine(file + ": missing, skipped"); return; }
                try { output.WriteLine(file + ": " + validate(JsonUtility.FromJson<T>(File.ReadAllText(path))) + " checks passed"); }
                catch (InvalidOperationException mismatch) { output.WriteLine(file + ": " + mismatch.Message); failed++; }
            }
            Check<HelpNativeCases>("HelpNativeCases.json", cases => BarsHelpVerification.Validate(LoadHelp(dataDirectory), cases, output.WriteLine));
            Check<CrewLeadershipNativeCases>("CrewLeadershipNativeCases.json", cases =>
                BarsCrewLeadershipVerification.Validate(catalog.crewLeadership, cases, JsonUtility.ToJson, output.WriteLine));
            Check<HobbyCraftNativeCases>("HobbyCraftNativeCases.json", cases =>
                BarsHobbyCraftVerification.Validate(catalog, catalog.discipline, catalog.hobbyCraft, cases, JsonUtility.ToJson, output.WriteLine));
            // Returns 1 when any check failed; when every case file is missing, nothing fails and
            // the result is 0.
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// The online mode: signs in through the loopback redirect, joins the world server (or one picked from the list,
        /// self-hosted when it is not the world's) and then calls the session's public methods by name, one line each.
        /// </summary>
        public static async Task<int> Online(string[] args, TextReader input, TextWriter output, string saveDirectory)
        {
            // With no --server the server is chosen from the list after sign-in; the password
            // defaults to empty.
            string server = null, password = "", deviceToken = null, record = null;
            for (int i = 0; i < args.Length; i++)
            {
                // Every option takes a value, so a last word with nothing after it prints the
                // usage and returns 2.
                if (i + 1 >= args.Length) { output.WriteLine(Usage); return 2; }
                switch (args[i])
                {
                    case "--server": server = args[++i]; break;
                    case "--password": password = args[++i]; break;
                    case "--device-token": deviceToken = args[++i]; break;
                    case "--record": record = args[++i]; break;
                    case "--save": saveDirectory = args[++i]; break;
                    default: output.WriteLine(Usage); return 2;
                }
            }
            // The transport is disposed when Online returns; with --record, the recording wrapper
            // sits in front of it.
            using var transport = new BarsHttpClientTransport();
            var recording = record == null ? null : new BarsRecordingHttp(transport);
            // The session's clients send through this, so a recording captures their exchanges;
            // PickServer is given the bare transport, so the list fetch is not recorded.
            IBarsOnlineHttp http = recording == null ? transport : recording;
            string world, url, token;
            try
            {
                // The world server is the one named, or the one that keeps the list.
                world = url = BarsOnlineContract.NormalizeServerUrl(server ?? new Uri(BarsServerList.OurList).GetLeftPart(UriPartial.Authority), true, false);
                // Prints the sign-in address, waits for the loopback redirect, completes it and
                // exchanges the result for the access token; the using block disposes the loopback
                // listener afterwards.
                using (var signIn = BarsIdentitySignIn.StartLoopback())
                {
                    output.WriteLine("Sign in at " + signIn.AuthorizationUrl);
                    token = (await signIn.Exchange(signIn.Complete(await signIn.WaitForLoopbackRedirect()))).accessToken;
                }
                // Only when no server was named is one picked from the list; when input ends
                // before a join, PickServer returns null and Online returns 1.
                if (server == null && (url = await PickServer(transport, input, output, Path.Combine(saveDirectory, "servers.hidden"))) == null) return 1;
            }
            catch (Exception refused) when (refused is BarsIdentityException || refused is ArgumentException || refused is IOException || refused is BarsJsonException)
            {
                // Sign-in, address, IO and JSON errors end online mode with their message and exit
                // 1; other exceptions propagate.
                output.WriteLine(refused.Message);
                return 1;
            }
            // The session's clock is UTC milliseconds since the Unix epoch, and the password is
            // given to the session before any join.
            var session = new BarsOnlineSession(new BarsOnlineClient(url, http, true), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { ServerPassword = password };
            // DeviceToken is set on the type, not on this session, so it applies wherever the
            // session type reads it.
            if (deviceToken != null) BarsOnlineSession.DeviceToken = () => deviceToken;
            output.WriteLine("role Inmate|Officer");
            string line;
            // Repeats the role prompt until a join succeeds; on the world server the account joins
            // directly, otherwise it joins the picked server self-hosted with a client for the
            // world server.
            while ((line = input.ReadLine()?.Trim()) != null)
            {
                if (line.StartsWith("role ") && await Said(session, output, () => url == world ? session.JoinWithAccount(token, "windows", line[5..].Trim())
                    : session.JoinSelfHosted(new BarsOnlineClient(world, http, true), token, "windows", line[5..].Trim()))) break;
                output.WriteLine("role Inmate|Officer");
            }
            // Input ended before any join succeeded.
            if (line == null) return 1;
            while ((line = input.ReadLine()?.Trim()) != null && line != "quit")
            {
                if (line == "") continue;
                // Nothing prints for view until the session holds a game.
                if (line == "view") { if (session.Game != null) output.WriteLine(JsonSerializer.Serialize(session.Game, ViewJson)); continue; }
                if (line == "life") { Life(session.Game, output); continue; }
                // A name line is only taken as the character's name while the session is naming;
                // at other stages it goes to Call like any other line.
                if (line.StartsWith("name ") && session.Stage == BarsOnlineStage.Naming) await Said(session, output, () => session.SetCharacterName(line[5..].Trim()));
                else if (!await Call(session, line, output)) output.WriteLine(CallUsage);
            }
            // The transcript is written when the loop ends on quit or at end of input, not on the
            // earlier returns.
            if (recording != null) File.WriteAllText(record, BarsOnlineTranscript.Write(recording.Exchanges));
            return 0;
        }

        /// <summary>The visible servers on the list, numbered, until one is joined; hiding one is kept in the save folder.</summary>
        static async Task<string> PickServer(IBarsOnlineHttp transport, TextReader input, TextWriter output, string hiddenPath)
        {
            // The list is fetched with the contract's connect and read timeouts and parsed with
            // the bounded reader's limits.
            var listed = await transport.SendAsync("GET", BarsServerList.OurList, null, null, BarsOnlineContract.ConnectTimeoutMillis, BarsOnlineContract.ReadTimeoutMillis, CancellationToken.None);
            var document = BarsBoundedJson.Parse(listed.response, new BarsJsonLimits());
            // Servers hidden before are read from the save folder; without that file the hidden
            // set starts empty.
            var hidden = BarsServerList.LoadHidden(File.Exists(hiddenPath) ? File.ReadAllText(hiddenPath) : "");
            var visible = BarsServerList.Visible(BarsServerList.Servers(document), hidden);
            for (int n = 0; n < visible.Count; n++) output.WriteLine((n + 1) + ". " + visible[n].Summary);
            output.WriteLine("hide N | report | join N");
            for (string line; (line = input.ReadLine()) != null;)
            {
                string[] words = line.Trim().Split(' ', 2);
                int pick = 0;
                // A number counts only as the second word and within 1 to the number shown: with
                // three servers shown, "join 2" returns the second's address and "join 4" gets the
                // hint again.
                bool numbered = words.Length == 2 && int.TryParse(words[1], out pick) && pick >= 1 && pick <= visible.Count;
                if (words[0] == "join" && numbered) return visible[pick - 1].url;
                // Any line whose first word is report prints the list's report reasons, whatever
                // follows.
                if (words[0] == "report") foreach (var reason in BarsServerList.Reasons(document)) output.WriteLine(reason.id + ": " + reason.says);
                else if (words[0] == "hide" && numbered)
                {
                    // The hidden set is saved at once, creating the folder when needed, so the
                    // hide lasts after a restart.
                    hidden.Add(visible[pick - 1].Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(hiddenPath));
                    File.WriteAllText(hiddenPath, BarsServerList.SaveHidden(hidden));
                    // The list is refiltered and renumbered: hiding 1 of three turns the former 2
                    // into 1.
                    visible = BarsServerList.Visible(visible, hidden);
                    for (int n = 0; n < visible.Count; n++) output.WriteLine((n + 1) + ". " + visible[n].Summary);
                }
                else output.WriteLine("hide N | report | join N");
            }
            // Null when input ends before a join.
            return null;
        }

        /// <summary>
        /// Finds quoted text without inner quotes, a span from the first to the last brace on the
        /// line, or a run of non-space characters; Walk 1.5 2 "cell block" gives Walk, 1.5, 2 and
        /// "cell block".
        /// </summary>
        static readonly Regex Argument = new Regex("\"[^\"]*\"|\\{.*\\}|\\S+");

        /// <summary>Calls the session's public method named first on the line with the arguments after it; false when none takes them.</summary>
        static async Task<bool> Call(BarsOnlineSession session, string line, TextWriter output)
        {
            // The surrounding quotes are removed. The line is trimmed and never empty here, so
            // there is always a first word for the method name.
            var words = Argument.Matches(line).Select(m => m.Value.StartsWith('"') ? m.Value[1..^1] : m.Value).ToList();
            // Every public instance method of that name is tried, property accessors such as
            // get_Stage included, and the first one whose parameters take the words is run.
            foreach (var method in typeof(BarsOnlineSession).GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == words[0]))
            {
                var values = Arguments(method.GetParameters(), words.Skip(1).ToList());
                // When the words don't fit this method, the next method of the same name is tried.
                if (values == null) continue;
                // A getter reads what the session holds, so it is not run where the messages are blanked.
                if (method.Name.StartsWith("get_")) output.WriteLine(JsonSerializer.Serialize(method.Invoke(session, values), ViewJson));
                else await Said(session, output, async () =>
                {
                    // A returned Task is awaited and its value is not printed; any other non-null
                    // result prints as JSON.
                    object result;
                    // The reflection wrapper is removed so Said sees the method's own exception
                    // and can report an InvalidOperationException or ArgumentException as a
                    // refusal.
                    try { result = method.Invoke(session, values); }
                    catch (TargetInvocationException failure) { throw failure.InnerException; }
                    if (result is Task task) await task;
                    else if (result != null) output.WriteLine(JsonSerializer.Serialize(result, ViewJson));
                });
                // True once a matching method ran, even if Said reported it refused.
                return true;
            }
            return false;
        }

        /// <summary>The words as the parameters' values: text, numbers and true/false as written, a point as two numbers, a list
        /// as comma-separated words, anything else as JSON; null when they don't fit.</summary>
        static object[] Arguments(ParameterInfo[] parameters, List<string> words)
        {
            // at counts the words used so far; each parameter takes the next word or words in
            // order.
            var values = new List<object>();
            int at = 0;
            foreach (var parameter in parameters)
            {
                var type = parameter.ParameterType;
                // A cancellation token gets none and uses no word; a parameter with a default
                // takes it once the words run out.
                if (type == typeof(CancellationToken)) values.Add(CancellationToken.None);
                else if (at >= words.Count && parameter.HasDefaultValue) values.Add(parameter.DefaultValue);
                else if (at >= words.Count || type == typeof(BarsRoomPoint) && at + 1 >= words.Count) return null;
                else try
                {
                    // Words become values by parameter type: text as written, a point from two
                    // invariant-culture numbers, a primitive such as int or bool through Convert,
                    // a string sequence split at commas with empty parts dropped ("a,,b" gives a
                    // and b), and anything else read as JSON. For a point and a text, "3 4.5 cell"
                    // gives the point (3, 4.5) and "cell".
                    values.Add(type == typeof(string) ? words[at++]
                        : type == typeof(BarsRoomPoint) ? new BarsRoomPoint { x = float.Parse(words[at++], CultureInfo.InvariantCulture), y = float.Parse(words[at++], CultureInfo.InvariantCulture) }
                        : type.IsPrimitive ? Convert.ChangeType(words[at++], type, CultureInfo.InvariantCulture)
                        : typeof(IEnumerable<string>).IsAssignableFrom(type) ? words[at++].Split(',', StringSplitOptions.RemoveEmptyEntries)
                        : JsonSerializer.Deserialize(words[at++], type, ViewJson));
                }
                catch (Exception wrong) when (wrong is FormatException || wrong is JsonException || wrong is OverflowException) { return null; }
            }
            // Left-over words reject the method: two words for a one-parameter method give null,
            // as do badly formed numbers such as "300" for a byte.
            return at == words.Count ? values.ToArray() : null;
        }

        // The session's messages (the receipt, the error code, the friends, reminder and load notices) and what it keeps from
        // a call (the documents a load fetched, the last walk, operation or purchase); the game, the player and the ticket
        // are shown by the line about the game and by view.
        static readonly PropertyInfo[] Messages = typeof(BarsOnlineSession).GetProperties()
            .Where(p => p.PropertyType == typeof(string) && p.SetMethod?.IsPublic == false && p.Name != nameof(BarsOnlineSession.CharacterDocumentJson)).ToArray();
        /// <summary>
        /// Reference-typed, non-string properties with a setter, except the game, player and
        /// ticket, are the things a call keeps; Said compares each by reference before and after
        /// the call.
        /// </summary>
        static readonly PropertyInfo[] Kept = typeof(BarsOnlineSession).GetProperties()
            .Where(p => !p.PropertyType.IsValueType && p.PropertyType != typeof(string) && p.SetMethod != null
                && p.Name != nameof(BarsOnlineSession.Game) && p.Name != nameof(BarsOnlineSession.Player) && p.Name != nameof(BarsOnlineSession.Ticket)).ToArray();

        /// <summary>Runs one call on the session and prints what that call set: the stage with the messages it wrote, each thing
        /// it fetched or kept, and one line of the game; a refused call prints its refusal and returns false.</summary>
        static async Task<bool> Said(BarsOnlineSession session, TextWriter output, Func<Task> call)
        {
            // The messages are blanked to null while the call runs, so a message it writes shows even when an earlier call
            // wrote the same text; those it leaves are put back as they were.
            var earlier = Messages.Select(p => p.GetValue(session)).ToArray();
            // These references are compared after the call to find what it replaced.
            var kept = Kept.Select(p => p.GetValue(session)).ToArray();
            var written = new List<string>();
            // From here until the finally block, a message that is still null means the call did
            // not write it.
            foreach (var message in Messages) message.SetValue(session, null);
            // A refusal prints its message and returns false; the finally block still runs and
            // restores the messages the call left untouched.
            try { await call(); }
            catch (Exception refused) when (refused is InvalidOperationException || refused is ArgumentException) { output.WriteLine(refused.Message); return false; }
            finally
            {
                // A message still null gets back its earlier value; a non-empty one is collected,
                // with "error " before the error code; an empty one is neither restored nor
                // printed.
                for (int i = 0; i < Messages.Length; i++)
                    if (Messages[i].GetValue(session) is not string text) Messages[i].SetValue(session, earlier[i]);
                    else if (text != "") written.Add((Messages[i].Name == nameof(BarsOnlineSession.ErrorCode) ? "error " : "") + text);
            }
            // The stage is printed first, then the messages the call wrote, all on one line
            // separated by semicolons.
            output.WriteLine(string.Join("; ", written.Prepend("stage " + session.Stage)));
            for (int i = 0; i < Kept.Length; i++)
                if (Kept[i].GetValue(session) is { } now && !ReferenceEquals(now, kept[i])) output.WriteLine(Kept[i].Name + " " + JsonSerializer.Serialize(now, ViewJson));
            var game = session.Game;
            // The game's line gives location, round and version, and the countdown's clock and
            // status when one is running.
            if (game != null) output.WriteLine("at " + game.yourLocationId + ", round " + game.round + ", version " + game.version
                + (session.Countdown != null ? ", " + session.Countdown.clockText + " " + session.Countdown.statusText : ""));
            return true;
        }

        /// <summary>The life and officer texts and the open cell write-ups, as their tiles show them.</summary>
        static void Life(BarsLiveGameSummary game, TextWriter output)
        {
            // Prints nothing until the session holds a game.
            if (game == null) return;
            var life = BarsLiveLifeReader.Read(game);
            output.WriteLine(BarsLiveLifeText.RecordTileTitle(life) + ": " + BarsLiveLifeText.RecordTileLine(life));
            output.WriteLine(BarsLiveLifeText.ReleaseTileTitle(life) + ": " + BarsLiveLifeText.ReleaseTileLine(life));
            foreach (var goal in life.goalsAndFamily.goalActions)
                output.WriteLine("  " + goal.key + ": " + goal.label + " - " + BarsLiveLifeText.GoalChip(goal) + " - " + BarsLiveLifeText.GoalMeta(goal) + (goal.enabled ? "" : " - " + goal.disabledReason));
            output.WriteLine(BarsLiveLifeText.FamilyTileLine(life));
            foreach (var call in life.goalsAndFamily.familyActions) output.WriteLine("  " + call.key + ": " + call.label + " - " + BarsLiveLifeText.FamilyActionMeta(call));
            foreach (var contact in life.goalsAndFamily.familyContacts)
                output.WriteLine("  " + contact.label + " " + contact.relationship + " - " + BarsLiveLifeText.ContactMeta(contact));
            var home = BarsLiveOfficerHomeReader.Read(game);
            // The home line prints only when a window is open, and the officer block below only
            // when the officer reader returns a value.
            if (home.window != BarsLiveHomeWindow.None) output.WriteLine(BarsLiveOfficerHomeText.Heading(home.window) + ": " + BarsLiveOfficerHomeText.Line(home.window));
            var officer = BarsLiveOfficerLifeReader.Read(game);
            if (officer != null)
            {
                output.WriteLine(BarsLiveOfficerLifeText.Kicker(officer) + ": " + BarsLiveOfficerLifeText.TileLine(officer));
                output.WriteLine("  " + BarsLiveOfficerLifeText.TodayTitle(officer) + "; " + string.Join(", ", BarsLiveOfficerLifeText.WeekRows(officer).Select(row => row.day + " " + row.shift)));
                output.WriteLine("  " + BarsLiveOfficerLifeText.AttendanceMeta(officer.attendance) + "; " + BarsLiveOfficerLifeText.Tally(officer));
                // Overtime shows only when the officer has one on offer.
                if (officer.overtime != null) output.WriteLine("  " + officer.overtime.key + ": " + officer.overtime.label);
            }
            // Each open cell write-up prints its title and stakes.
            foreach (var writeUp in game.cellWriteUps.open) output.WriteLine(BarsCellWriteUpText.Title(writeUp) + ": " + BarsCellWriteUpText.Stakes(writeUp));
        }

        /// <summary>A document read with the bounded reader, written back as JSON.</summary>
        static string Json(BarsJsonValue value) => value.kind switch
        {
            BarsJsonKind.Object => "{" + string.Join(",", value.Keys.Select(key => BarsBoundedJson.Quote(key) + ":" + Json(value.Get(key)))) + "}",
            BarsJsonKind.Array => "[" + string.Join(",", value.Items.Select(Json)) + "]",
            BarsJsonKind.String => BarsBoundedJson.Quote(value.AsString()),
            BarsJsonKind.Number => value.NumberText,
            BarsJsonKind.Boolean => value.AsBoolean() == true ? "true" : "false",
            _ => "null",
        };

        /// <summary>The help topics and the tutorial, validated.</summary>
        public static HelpCatalog LoadHelp(string dataDirectory)
        {
            // The file name is fixed; Validate runs before the catalog is returned, so a bad
            // catalog fails at load instead of later.
            var help = JsonUtility.FromJson<HelpCatalog>(File.ReadAllText(Path.Combine(dataDirectory, "HelpCatalog.json")));
            help.Validate();
            return help;
        }

        // A document the bounded reader keeps is written through Json; the live game is written as the session holds it now,
        // without the document it was first read from.
        static readonly JsonSerializerOptions ViewJson = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new BoundedJsonWriter() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers = { info => { if (info.Type == typeof(BarsLiveGameSummary)) info.Properties.Remove(info.Properties.Single(p => p.Name == "raw")); } },
            },
        };

        /// <summary>
        /// Registered in ViewJson, so any BarsJsonValue inside a view is written as the JSON text
        /// that Json builds from it, object keys and number text as the bounded reader kept them.
        /// </summary>
        sealed class BoundedJsonWriter : JsonConverter<BarsJsonValue>
        {
            /// <summary>
            /// ViewJson only serializes, so reading a value back is refused.
            /// </summary>
            public override BarsJsonValue Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => throw new NotSupportedException();
            /// <summary>
            /// The text is written raw, so the serializer does not quote or escape it a second
            /// time.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, BarsJsonValue value, JsonSerializerOptions options) => writer.WriteRawValue(Json(value));
        }

        /// <summary>The gameplay catalog and every rule catalog shipped with it, validated and attached in the chain's order.</summary>
        public static GameplayCatalog LoadCatalog(string dataDirectory)
        {
            // The file is named after the type: Read<ShiftCatalog>() reads ShiftCatalog.json from
            // the data folder.
            T Read<T>() => JsonUtility.FromJson<T>(File.ReadAllText(Path.Combine(dataDirectory, typeof(T).Name + ".json")));
            var game = Read<GameplayCatalog>();
            // The gameplay catalog is validated before any rule catalog is attached to it.
            game.Validate();
            // The attach calls run in this order, and each reads its files just before it runs; a
            // missing or unreadable file throws, so no catalog is returned.
            game.AttachCareerRules(Read<ShiftCatalog>(), Read<EventCatalog>());
            game.AttachRoutineRules(Read<RoutineCatalog>());
            game.AttachWorldRules(Read<WorldCatalog>());
            game.AttachPopulationRules(Read<PopulationCatalog>(), Read<PersonaCatalog>(), Read<KnowledgeCatalog>(), Read<LifecycleCatalog>());
            game.AttachSocialRules(Read<SocialCatalog>());
            game.AttachInstitutionRules(Read<InstitutionCatalog>());
            game.AttachRoomRules(Read<RoomAuthorityCatalog>(), Read<RoomReactionCatalog>(), Read<RoomGeometryCatalog>());
            game.AttachRoomExposure(Read<RoomExposureCatalog>());
            game.AttachCombatMoves(Read<CombatMoveCatalog>());
            game.AttachHealthRules(Read<ConditionCatalog>(), Read<HealthCatalog>());
            game.AttachPersonRules(Read<ConflictCatalog>(), Read<DevelopmentCatalog>(), Read<DisciplineCatalog>());
            game.AttachCommissaryRules(Read<CommissaryCatalog>());
            game.AttachOrganizationRules(Read<OrganizationCatalog>());
            game.AttachCellRules(Read<CellCatalog>());
            game.AttachLongHorizonRules(Read<LongHorizonCatalog>());
            game.AttachCrewDisciplineRules(Read<CrewDisciplineCatalog>());
            game.AttachCrewLeadershipRules(Read<CrewLeadershipCatalog>());
            game.AttachStaffConductRules(Read<StaffConductCatalog>());
            game.AttachPropertyRules(Read<PropertyCatalog>());
            game.AttachLifeRules(Read<LifeCatalog>());
            game.AttachFavourRules(Read<FavourCatalog>());
            game.AttachYardRules(Read<YardCatalog>());
            game.AttachFamilyRules(Read<FamilyCatalog>());
            game.AttachAppointmentRules(Read<AppointmentCatalog>());
            game.AttachIntoxicantRules(Read<IntoxicantCatalog>());
            game.AttachKinshipRules(Read<KinshipCatalog>());
            game.AttachPregnancyRules(Read<PregnancyCatalog>());
            game.AttachHobbyCraftRules(Read<HobbyCraftCatalog>());
            game.AttachSideHustleRules(Read<SideHustleCatalog>());
            game.AttachCosmeticRules(Read<CosmeticsCatalog>());
            game.AttachSoundRules(Read<InstitutionSoundCatalog>());
            return game;
        }

        /// <summary>The clock as a command carries it: now, the round now falls in, and the month it is in Denver.</summary>
        static CareerCommandTime Now()
        {
            // One reading of the clock, in UTC milliseconds, feeds all three parts of the time.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The round comes from FixedClock for this instant; the Denver month is looked up with
            // the zone's IANA name and its Windows name.
            return new CareerCommandTime(now, FixedClock.At(now).roundId, BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", now));
        }

        /// <summary>
        /// A fresh id for each command: "cmd-" followed by the 32 hex digits of a new GUID.
        /// </summary>
        static string NewActionId() => "cmd-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Fills the draft from the character creator's document in the folder (character.json), checked with its content
        /// rules, and keeps the face-off pack beside it (faceoff.entry.json and faceoff.glb) in the cache under the save
        /// folder, reading back what was kept.
        /// </summary>
        static void Import(string folder, TextWriter output, GameplayCatalog catalog, IntakeDraft draft, string faceOffRoot)
        {
            // The imported document replaces the draft's whole profile and its name; a draft's
            // earlier changes are not kept.
            var document = JsonUtility.FromJson<CharacterDocument>(File.ReadAllText(Path.Combine(folder, "character.json")));
            draft.Profile = PrisonCharacterProjections.PrisonIntake(document, catalog);
            draft.Name = document.identity.name.display;
            output.WriteLine("Imported " + draft.Name + " from the character creator.");
            string glbPath = Path.Combine(folder, "faceoff.glb"), entryPath = Path.Combine(folder, "faceoff.entry.json");
            // The face-off pack is optional: without both of its files, the import ends after the
            // character.
            if (!File.Exists(glbPath) || !File.Exists(entryPath)) return;
            byte[] glb = File.ReadAllBytes(glbPath), entry = File.ReadAllBytes(entryPath);
            var named = JsonUtility.FromJson<FaceOffEntry>(System.Text.Encoding.UTF8.GetString(entry));
            var cache = new FaceOffCache(faceOffRoot);
            // The pack is stored at revision 1 under the character's id, with the sizes and
            // SHA-256 hashes of its files; Store returns the reason text when it refuses, null
            // otherwise.
            string refused = cache.Store(document.identity.id, 1, new FaceOffPointer { body = named.body?.model, glbBytes = named.glb?.bytes ?? 0,
                glbSha256 = named.glb?.sha256, entryBytes = entry.Length, entrySha256 = FaceOffCache.Sha256(entry) }, glb, entry, JsonUtility.FromJson<FaceOffEntry>);
            // Reading back runs only when storing succeeded; a null result prints the refusal from
            // either step.
            var kept = refused == null ? cache.Load(document.identity.id, named.body.model, out refused) : null;
            if (kept == null) { output.WriteLine("Face-off pack refused: " + refused); return; }
            var model = new FaceOffGlb(kept.glb, JsonUtility.FromJson<GltfDocument>);
            // Only the attach points that the model has a mesh for are listed and used below.
            var attached = new[] { FaceOffAttachNames.Head, FaceOffAttachNames.Eyes, FaceOffAttachNames.Mouth, FaceOffAttachNames.Lashes, FaceOffAttachNames.Hair,
                FaceOffAttachNames.HairCards, FaceOffAttachNames.EyeLeft, FaceOffAttachNames.EyeRight }.Where(name => model.MeshNamed(name) >= 0).ToArray();
            output.WriteLine("Face-off head kept for " + kept.body + ", revision " + kept.revision + ": " + string.Join(", ", attached) + "; joints " + string.Join(", ", model.JointNames()));
            // The body is the first mesh that is not one of the attached parts; without a head or
            // a body no seam is cut.
            int head = model.MeshNamed(FaceOffAttachNames.Head), body = Array.FindIndex(model.doc.meshes, mesh => !attached.Contains(mesh.name));
            if (head < 0 || body < 0) return;
            // The body is cut where the head sits: at the head's lowest point, over the vertices its joints move.
            var headMesh = model.MeshData(head); var bodyMesh = model.MeshData(body);
            // Positions are stored three to a vertex with y second, so this is the head's lowest
            // y: vertices at 1.52, 1.60 and 1.48 give 1.48.
            double bottom = Enumerable.Range(0, headMesh.VertexCount).Min(i => headMesh.positions[i * 3 + 1]);
            // The neck region is taken from the body over the distinct joints the head's vertices
            // use.
            var neck = FaceOffSeam.Region(bodyMesh, headMesh.joints.Distinct().ToArray(), 0.5);
            // The plane passes through the head's lowest point with its normal pointing up, and no
            // body vertex is marked beforehand.
            var cut = FaceOffSeam.Clip(bodyMesh, new bool[bodyMesh.VertexCount], neck, new[] { 0.0, bottom, 0.0 }, new[] { 0.0, 1.0, 0.0 }).counts;
            output.WriteLine("Seam under the head: " + cut.kept + " triangles kept, " + cut.removedAbove + " removed above, " + cut.cut + " cut, " + cut.newVertices + " new vertices.");
        }

        /// <summary>Builds the new character a line at a time until done creates the career; false when the input ends first.</summary>
        static bool Intake(TextReader input, TextWriter output, GameplayCatalog catalog, PersistentCareer career, string saveDirectory)
        {
            // The role starts as Inmate and is taken as typed until done passes it on.
            var draft = new IntakeDraft();
            string role = "Inmate";
            output.WriteLine(IntakeHint);
            for (string line; (line = input.ReadLine()) != null;)
            {
                line = line.Trim();
                int space = line.IndexOf(' ');
                string word = space < 0 ? line : line[..space], value = space < 0 ? "" : line[(space + 1)..].Trim();
                // Read once per line; import replaces the draft's profile and so refreshes this
                // too, or the summary would show the old profile.
                var profile = draft.Profile;
                switch (word)
                {
                    case "name": draft.Name = value; break;
                    case "sex": profile.sex = value; break;
                    // An age that is not a number is ignored without a message; a number is
                    // normalized by the draft before it is kept.
                    case "age": if (int.TryParse(value, out var age)) profile.intakeAge = IntakeDraft.NormalizeAge(age); break;
                    case "model":
                        var model = catalog.stockModels.FirstOrDefault(m => m.id == value);
                        // An unknown model lists the model ids and skips the summary.
                        if (model == null) { output.WriteLine("Models: " + string.Join(", ", catalog.stockModels.Select(m => m.id))); continue; }
                        draft.Apply(model); break;
                    case "skin": profile.skinTone = value; break;
                    case "hair-colour": profile.hairColor = value; break;
                    case "hair": profile.hairStyle = value; break;
                    // Each die gives 1 to 6, since the upper bound of Next is exclusive.
                    case "roll": draft.Roll(() => Random.Shared.Next(1, 7)); break;
                    case "add":
                    case "remove":
                        // The player counts axes from 1 and the draft from 0, so "add 2" moves a
                        // point on axis index 1; a failed parse or a refused move prints one
                        // message.
                        if (!int.TryParse(value, out var axis) || !draft.Allocate(axis - 1, word == "add" ? 1 : -1)) output.WriteLine("That point cannot move.");
                        break;
                    case "role": role = value; break;
                    case "import":
                        // A refused import prints its message and skips the summary; the draft
                        // keeps whatever the import had set before it failed.
                        try { Import(value, output, catalog, draft, Path.Combine(saveDirectory, "faceoff")); profile = draft.Profile; }
                        catch (Exception refused) when (refused is ArgumentException || refused is IOException || refused is InvalidOperationException) { output.WriteLine(refused.Message); continue; }
                        break;
                    case "done":
                        try
                        {
                            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            // A new career gets a fresh id, the current time and its Denver month;
                            // an ArgumentException from building it keeps intake going with the
                            // message printed.
                            career.Create(CareerSession.Create(catalog, draft, role, Guid.NewGuid().ToString("N"), now,
                                BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", now)));
                            var view = career.View();
                            // The new character's starting room is named from the catalog.
                            output.WriteLine(view.name + " begins in " + catalog.Room(view.locationId).name + ".");
                            return true;
                        }
                        catch (ArgumentException refused) { output.WriteLine(refused.Message); continue; }
                    default: output.WriteLine(IntakeHint); continue;
                }
                // The summary follows every accepted change; a profile without attributes shows
                // none.
                output.WriteLine("Attributes " + string.Join(" ", profile.attributes ?? new int[0]) + ", " + draft.Remaining + " to spend; "
                    + profile.sex + ", " + profile.intakeAge + ", " + profile.modelId + ", " + role + ".");
            }
            // Input ended before done created a career.
            return false;
        }
    }
}
