using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Bars.Gameplay;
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
        const string Usage = "usage: dotnet run --project . -- [--save DIR] | verify DIR";
        const string IntakeHint = "intake: name <text> | sex Male|Female | age <18-85> | model <id> | skin <#rrggbb> | hair-colour <#rrggbb> | hair <style> | roll | add <1-4> | remove <1-4> | role Inmate|Officer | done";

        public static int Main(string[] args)
        {
            string save = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bars", "career");
            if (args.Length == 2 && args[0] == "verify") return Verify(args[1], Console.Out, Path.Combine(AppContext.BaseDirectory, "data"));
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--save" && i + 1 < args.Length) save = args[++i];
                else { Console.Error.WriteLine(Usage); return 2; }
            }
            return Run(Console.In, Console.Out, save, Path.Combine(AppContext.BaseDirectory, "data"));
        }

        /// <summary>Everything the start does, reading commands from input and answering on output.</summary>
        public static int Run(TextReader input, TextWriter output, string saveDirectory, string dataDirectory)
        {
            var catalog = LoadCatalog(dataDirectory);
            var help = LoadHelp(dataDirectory);
            var stage = LoadStage(dataDirectory, catalog);
            var career = new PersistentCareer(catalog, new CareerSaveStore(saveDirectory, catalog,
                new BarsSaveProtection(saveDirectory), new BarsCareerCodec()));
            if (File.Exists(Path.Combine(saveDirectory, "career.save")) || File.Exists(Path.Combine(saveDirectory, "career.last-good")))
            {
                try { career.Resume(); }
                catch (InvalidDataException refused) { output.WriteLine(refused.Message); return 1; }
                var resumed = career.View();
                output.WriteLine("Resumed " + resumed.name + " at revision " + resumed.revision + (career.RecoveredBackup ? " from the last good backup." : "."));
            }
            else if (!Intake(input, output, catalog, career)) return 1;
            // The cutscenes this career has seen, kept beside the save so a scene seen once plays short after a restart too.
            string ledgerPath = Path.Combine(saveDirectory, "cutscenes.json");
            var ledger = File.Exists(ledgerPath) ? JsonUtility.FromJson<CutsceneLedger>(File.ReadAllText(ledgerPath)) : null;
            if (ledger?.careerId != career.CareerId) ledger = new CutsceneLedger { careerId = career.CareerId };
            // The makeup worn today, kept beside the save as the look encodes itself.
            string lookPath = Path.Combine(saveDirectory, "makeup.txt");
            var look = MakeupLook.Decode(File.Exists(lookPath) ? File.ReadAllText(lookPath) : null, catalog.cosmetics);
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
            Play(career.StartCutscenes());
            for (string line; (line = input.ReadLine()) != null;)
            {
                line = line.Trim();
                if (line == "") continue;
                if (line == "quit") break;
                if (line == "view") { output.WriteLine(JsonSerializer.Serialize(career.View(), ViewJson)); continue; }
                int space = line.IndexOf(' ');
                string kind = space < 0 ? line : line[..space], argument = space < 0 ? "" : line[(space + 1)..].Trim();
                switch (kind)
                {
                    case "choices": foreach (var choice in career.Choices(Now())) output.WriteLine(choice.key + ": " + choice.label); continue;
                    case "room-choices":
                        foreach (var choice in career.RoomChoices(Now()))
                            output.WriteLine(choice.id + ": " + choice.label + (choice.enabled ? "" : " (" + choice.disabledReason + ")"));
                        continue;
                    case "room-events": foreach (var happening in career.RoomEvents()) output.WriteLine(happening.id + ": " + happening.summary); continue;
                    case "officers": foreach (var officer in career.ShiftOfficers(argument)) output.WriteLine(officer.id + ": " + officer.name); continue;
                    case "preview":
                        int split = argument.IndexOf(' ');
                        var preview = career.Preview(split < 0 ? argument : argument[..split], split < 0 ? "" : argument[(split + 1)..].Trim());
                        output.WriteLine("preview " + preview.status + ": " + preview.message);
                        continue;
                    case "help":
                        var topics = HelpRules.Visible(help, argument);
                        if (topics.Length == 0) output.WriteLine(HelpRules.NoMatch(argument));
                        foreach (var topic in topics) output.WriteLine(topic.title + ": " + topic.summary + "\n  - " + string.Join("\n  - ", topic.details));
                        continue;
                    case "tutorial":
                        foreach (var step in HelpRules.Steps(help, career.View().role))
                            output.WriteLine(step.title + ": " + step.body + "\n  [ ] " + string.Join("\n  [ ] ", step.checklist));
                        continue;
                    case "scene": Scene(output, catalog, stage, career.View(), look, career.Weather, Now().denverMonth); continue;
                    case "mirror": look = Mirror(output, catalog, career.View(), look, argument, lookPath); continue;
                }
                var time = Now();
                var before = career.View();
                var prepared = career.Prepare(NewActionId(), career.View().revision, kind, argument, time);
                var result = career.Commit(prepared, time.now);
                output.WriteLine(result.status + ": " + result.message);
                if (result.sounds.Length > 0) output.WriteLine("sounds: " + string.Join(", ", result.sounds.Select(sound => sound + " at " + N(LoudnessRules.LevelFor(sound)))));
                if (result.fight != null) output.WriteLine("fight: " + (result.fight.attackerWon ? "the attacker won" : "the defender held"));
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
            var catalog = LoadCatalog(dataDirectory);
            int failed = 0;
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
            return failed == 0 ? 0 : 1;
        }

        /// <summary>The help topics and the tutorial, validated.</summary>
        public static HelpCatalog LoadHelp(string dataDirectory)
        {
            var help = JsonUtility.FromJson<HelpCatalog>(File.ReadAllText(Path.Combine(dataDirectory, "HelpCatalog.json")));
            help.Validate();
            return help;
        }

        static readonly JsonSerializerOptions ViewJson = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>The gameplay catalog and every rule catalog shipped with it, validated and attached in the chain's order.</summary>
        public static GameplayCatalog LoadCatalog(string dataDirectory)
        {
            T Read<T>() => JsonUtility.FromJson<T>(File.ReadAllText(Path.Combine(dataDirectory, typeof(T).Name + ".json")));
            var game = Read<GameplayCatalog>();
            game.Validate();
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
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return new CareerCommandTime(now, FixedClock.At(now).roundId, BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", now));
        }

        static string NewActionId() => "cmd-" + Guid.NewGuid().ToString("N");

        /// <summary>Builds the new character a line at a time until done creates the career; false when the input ends first.</summary>
        static bool Intake(TextReader input, TextWriter output, GameplayCatalog catalog, PersistentCareer career)
        {
            var draft = new IntakeDraft();
            string role = "Inmate";
            output.WriteLine(IntakeHint);
            for (string line; (line = input.ReadLine()) != null;)
            {
                line = line.Trim();
                int space = line.IndexOf(' ');
                string word = space < 0 ? line : line[..space], value = space < 0 ? "" : line[(space + 1)..].Trim();
                var profile = draft.Profile;
                switch (word)
                {
                    case "name": draft.Name = value; break;
                    case "sex": profile.sex = value; break;
                    case "age": if (int.TryParse(value, out var age)) profile.intakeAge = IntakeDraft.NormalizeAge(age); break;
                    case "model":
                        var model = catalog.stockModels.FirstOrDefault(m => m.id == value);
                        if (model == null) { output.WriteLine("Models: " + string.Join(", ", catalog.stockModels.Select(m => m.id))); continue; }
                        draft.Apply(model); break;
                    case "skin": profile.skinTone = value; break;
                    case "hair-colour": profile.hairColor = value; break;
                    case "hair": profile.hairStyle = value; break;
                    case "roll": draft.Roll(() => Random.Shared.Next(1, 7)); break;
                    case "add":
                    case "remove":
                        if (!int.TryParse(value, out var axis) || !draft.Allocate(axis - 1, word == "add" ? 1 : -1)) output.WriteLine("That point cannot move.");
                        break;
                    case "role": role = value; break;
                    case "done":
                        try
                        {
                            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            career.Create(CareerSession.Create(catalog, draft, role, Guid.NewGuid().ToString("N"), now,
                                BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", now)));
                            var view = career.View();
                            output.WriteLine(view.name + " begins in " + catalog.Room(view.locationId).name + ".");
                            return true;
                        }
                        catch (ArgumentException refused) { output.WriteLine(refused.Message); continue; }
                    default: output.WriteLine(IntakeHint); continue;
                }
                output.WriteLine("Attributes " + string.Join(" ", profile.attributes ?? new int[0]) + ", " + draft.Remaining + " to spend; "
                    + profile.sex + ", " + profile.intakeAge + ", " + profile.modelId + ", " + role + ".");
            }
            return false;
        }
    }
}
