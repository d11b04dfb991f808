using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Bars.Gameplay;
using UnityEngine;

namespace Bars
{
    /// <summary>
    /// What the start prints in place of the game's screens: the room as the engine would set it up, what an applied
    /// command plays, and the mirror. Each line is what a presentation rule hands the engine, read from the data shipped
    /// beside the catalogs.
    /// </summary>
    static partial class BarsProgram
    {
        /// <summary>The data the presentation rules read: four catalogs and the sound maps, each a text file.</summary>
        sealed class Stage
        {
            public ObjectCatalog objects;
            public CiviliansCatalog civilians;
            public CutsceneManifest manifest;
            public CommissaryModels models;
            public FootstepRules.Map footsteps;
            public Dictionary<string, string> beds;
            public TelevisionSoundRules.Map tv;
            public ResidentSoundRules.Map residents, scenes;
            public FightContactRules.Map fight;
        }

        /// <summary>The presentation data, validated where its classes carry a check.</summary>
        static Stage LoadStage(string dataDirectory, GameplayCatalog catalog)
        {
            T Read<T>() => JsonUtility.FromJson<T>(File.ReadAllText(Path.Combine(dataDirectory, typeof(T).Name + ".json")));
            string Map(string name) => File.ReadAllText(Path.Combine(dataDirectory, name + ".txt"));
            var stage = new Stage
            {
                objects = Read<ObjectCatalog>(), civilians = Read<CiviliansCatalog>(), manifest = Read<CutsceneManifest>(), models = Read<CommissaryModels>(),
                footsteps = FootstepRules.Parse(Map(FootstepRules.MapName)), beds = RoomAudioRules.ParseStringMap(Map(RoomAudioRules.RoomMap), "beds"),
                tv = TelevisionSoundRules.Parse(Map(TelevisionSoundRules.MapName)), residents = ResidentSoundRules.Parse(Map(ResidentSoundRules.MapName)),
                scenes = SceneSoundRules.Parse(Map(SceneSoundRules.MapName)), fight = FightContactRules.Parse(Map(FightContactRules.MapName)),
            };
            var refused = ObjectRules.Refusals(stage.objects);
            if (refused.Count > 0) throw new InvalidDataException("Object catalog: " + refused[0]);
            stage.civilians.Validate(catalog);
            stage.manifest.Validate();
            stage.models.Validate();
            return stage;
        }

        static string N(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        static string At(RoomPoint point) => N(point.x) + "," + N(point.y);

        static string Worn(MakeupLook look) => look.Bare ? "" : " (" + string.Join(", ", look.Levels.Select(level => level.Key + " " + level.Value)) + ")";

        /// <summary>The current room, one line per part: who stands where, the floor, the light and weather, the sound beds,
        /// the fixtures, the thrown line to each placed resident, the role and the makeup of the day.</summary>
        static void Scene(TextWriter output, GameplayCatalog catalog, Stage stage, CareerView view, MakeupLook makeup, CareerWeather weather, int month)
        {
            var room = catalog.Room(view.locationId);
            output.WriteLine(room.name + ", " + view.role + ": " + RoleSummary.For(view.role));
            var here = view.population?.nearby ?? Array.Empty<KnownResidentView>();
            var drawn = RoomOccupancyRules.Drawn(room.id, here.Select(r => r.id), view.room.residents, view.room.position);
            output.WriteLine("people: " + drawn.Count + " drawn of " + here.Length + " here"
                + string.Concat(drawn.Take(4).Select(d => ", " + d.Id + " at " + At(d.Point))) + (drawn.Count > 4 ? ", ..." : ""));
            var civilians = CivilianPresence.Drawn(stage.civilians, room.id, view.momentIndex);
            output.WriteLine("civilians: " + (civilians.Length == 0 ? "none" : string.Join(", ", civilians.Select((kind, i) =>
                kind + " (" + CivilianPresence.ModelFor(kind) + ") at " + At(CivilianPresence.PointFor(i, civilians.Length))))));
            string floor = FootstepRules.FloorFor(room.shortName, room.zoneId), shoe = FootstepRules.ShoeFor(view.role == "Officer");
            output.WriteLine("floor: " + floor + ", " + shoe + " walking: "
                + string.Join(", ", stage.footsteps.Takes(floor, FootstepRules.Walk, shoe).Select(take => FootstepRules.Directory + "/" + take)));
            weather ??= CareerWeather.Seasonal();
            // The day's end, after the last moment, has no schedule; the daylight rules read that as daylight.
            string schedule = catalog.shifts.moments.ElementAtOrDefault(view.momentIndex)?.schedule;
            bool daylight = WeatherLookRules.Daylight(view.momentIndex, weather.seasonId);
            output.WriteLine("daylight: sun " + (DaylightRules.SunUp(month, DaylightRules.ClockMinutes(schedule)) ? "up" : "down") + " at "
                + (schedule ?? "the day's end") + " in Denver in month " + month + "; the look's " + (daylight ? "day" : "night"));
            var look = WeatherLookRules.For(weather);
            var exposure = WeatherLookRules.ExposureFor(room.shortName, room.type);
            var grade = WeatherLookRules.Grade(look, WeatherLookRules.Factor(exposure, daylight));
            output.WriteLine("weather: " + weather.classification + ", sky " + look.sky + ", fog " + N(look.fogDensity) + ", " + exposure
                + ", saturation " + N(grade.saturation) + ", brightness " + N(grade.brightness));
            var loops = WeatherAudioRules.Loops(WeatherAudioRules.SkyFor(weather), WeatherAudioRules.ExposureFor(room.id, room.shortName, room.type), daylight, weather.seasonId, room.id);
            output.WriteLine("weather loops: " + (loops.Length == 0 ? "none" : string.Join(", ", loops.Select(WeatherAudioRules.LoopFile))));
            output.WriteLine("bed: " + RoomAudioRules.RoomAudioDir + "/" + RoomAudioRules.BedFor(stage.beds, room.id) + ".ogg");
            if (room.shortName.Contains("TV"))
            {
                string programme = TelevisionSoundRules.ProgrammeFor(room.id, 0);
                output.WriteLine("tv: " + programme + ", " + TelevisionSoundRules.ResourceFor(stage.tv.FileFor(programme)));
            }
            if (drawn.Count > 0) output.WriteLine("residents heard: " + string.Join(", ", stage.residents.loops.Select(loop => ResidentSoundRules.Directory + "/" + loop)));
            var fixtures = catalog.property.Fixtures(room.id);
            output.WriteLine("fixtures: " + (fixtures.Length == 0 ? "none" : string.Join("; ", fixtures.Select(fixture => Fixture(stage.objects, fixture.label, view)))));
            var geometry = catalog.roomGeometry.Room(room.id);
            output.WriteLine("throws: " + (view.room.residents.Length == 0 ? "nobody placed" : string.Join("; ", view.room.residents.Select(target =>
            {
                var line = ThrownLineRules.Between(geometry, catalog.roomGeometry.bodyRadius, view.room.position, target.point, view.room.residents,
                    ExtractionTriggerRules.PlayerId, target.residentId);
                return target.residentId + (line.clear ? " clear" : " stopped by " + line.stoppedBy) + " after " + N(line.metresFlown) + " m, " + N(line.flightSeconds) + " s";
            }))));
            var today = makeup.OnDay(view.day);
            output.WriteLine("makeup: " + (MakeupRules.CanWear(catalog.cosmetics, view.character.sex, view.role, view.day)
                ? MakeupRules.Summary(catalog.cosmetics, view.makeup.owned, today) + Worn(today)
                : MakeupRules.Refusal(catalog.cosmetics, view.character.sex, view.role, view.day)));
        }

        /// <summary>A fixture as the object rules read it: how many blows break it with the best thing the player carries.</summary>
        static string Fixture(ObjectCatalog objects, string label, CareerView view)
        {
            var thing = objects.ForFixtureLabel(label);
            if (thing == null) return label;
            if (thing.Unbreakable) return label + " (" + thing.material + "): unbreakable";
            var implement = ObjectRules.BestImplement(objects, view.world.inventoryItemIds, thing);
            int marks = ObjectRules.BlowMarks(objects, thing, implement, view.character.weightKg, view.character.muscleArms, null);
            string with = implement == null ? "bare-handed" : "with " + implement.label;
            return label + " (" + thing.material + "): " + (marks == 0 ? "no mark " + with : (thing.breakability + marks - 1) / marks + " blows " + with);
        }

        /// <summary>The shots of the cut that plays, each with its scene sound, the grade of its outcome and the models of its items.</summary>
        static void Shots(TextWriter output, Stage stage, CutsceneTrigger trigger, CutsceneCut cut)
        {
            var shots = stage.manifest.Shots(trigger.scene, cut);
            if (shots.Length == 0) return;
            string name = cut.ToString().ToLowerInvariant();
            output.WriteLine("shots: " + string.Join(", ", shots.Select(shot => shot.n + " " + shot.stage + " " + N(shot.seconds) + " s"
                + (SceneSoundRules.FamilyFor(trigger.scene, name, shot.stage) is { } family
                    ? " [" + SceneSoundRules.Directory + "/" + stage.scenes.Takes(family).FirstOrDefault() + "]" : "")))
                + "; grade " + stage.manifest.Grade(trigger.outcome).id
                + string.Concat(trigger.items.Select(item => "; " + item + ": " + (stage.models.Find(item)?.model ?? "no model"))));
        }

        /// <summary>
        /// What an applied command plays: the announcements and music cue between the views before and after, the hush of
        /// a pending incident, a fight's timeline and its sounds, and the extraction a standoff calls for.
        /// </summary>
        static void Played(TextWriter output, GameplayCatalog catalog, Stage stage, PersistentCareer career, CareerView before, CommandResult result,
            ExtractionStandoff standoff, long now)
        {
            var after = career.View();
            var room = catalog.Room(after.locationId);
            var heard = EventAudioRules.Heard(EventAudioRules.Of(before), EventAudioRules.Of(after), catalog.shifts.moments.Select(m => m.id).ToArray());
            if (heard.Length > 0)
                output.WriteLine("heard: " + string.Join(", ", heard.Select(h => h.StartsWith("pa:", StringComparison.Ordinal)
                    ? h + " (" + RoomAudioRules.PaPath(h[3..], EventAudioRules.DistanceFor(room.id, room.name), 1) + ")" : h)));
            var incident = after.room?.incident;
            var quiet = incident == null ? RoomHushRules.Quiet.None : RoomHushRules.QuietFor(incident.type, incident.answered, now, incident.deadline);
            if (quiet != RoomHushRules.Quiet.None)
                output.WriteLine("hush: " + quiet + ", " + RoomHushRules.Path(RoomAudioRules.BedFor(stage.beds, room.id), RoomHushRules.Phase.Hush));
            if (result.fight != null)
            {
                var moves = catalog.combatMoves;
                var exchange = PrisonCombat.ForFight(moves, result.fight);
                // A clip lasts as long as the move that plays it; a clip no move plays, a reaction's, lasts the reaction's frames.
                var timeline = ExchangeTimelineRules.Build(moves, exchange,
                    clip => (float)(moves.moves.FirstOrDefault(m => m.clip == clip)?.TotalFrames ?? moves.reactionFrames) / moves.framesPerSecond);
                output.WriteLine("timeline: " + N(ExchangeTimelineRules.Length(timeline)) + " s: "
                    + string.Join(", ", timeline.Select(s => N(s.start) + " " + s.side + " " + s.clip)));
                output.WriteLine("fight sounds: " + string.Join(", ", FightContactRules.OnTimeline(stage.fight, moves, exchange, timeline)
                    .Select(h => N(h.seconds) + " " + h.side + " " + FightContactRules.Directory + "/" + h.family)));
            }
            if (standoff == null) return;
            var officers = career.ShiftOfficers(standoff.fromRoomId).Take(ExtractionRules.Roles.Length).ToArray();
            if (officers.Length < ExtractionRules.Roles.Length) { output.WriteLine("extraction: no team of six on shift"); return; }
            var team = officers.Select((o, i) => new ExtractionOfficer { id = o.id, name = o.name, role = ExtractionRules.Roles[i] }).ToArray();
            long seed = WorldRules.StableHash(career.CareerId + "|" + standoff.day + "|" + standoff.momentIndex + "|extraction");
            foreach (bool complied in new[] { true, false })
            {
                var extraction = ExtractionRules.Compose(catalog.combatMoves, seed, team, standoff.subjectId, standoff.subjectName, complied);
                output.WriteLine("extraction if you " + (complied ? "cuff up" : "refuse") + ": " + extraction.summary + " ("
                    + string.Join(", ", extraction.steps.Select(s => s.kind + (FightContactRules.ExtractionStep(stage.fight, s.kind) is { } family ? " " + family : ""))) + ")");
            }
        }

        /// <summary>
        /// Puts bought makeup on at the mirror or takes it off, a level at a time: refused where the cosmetics rules say it
        /// cannot be worn; otherwise the look is kept encoded in the save folder and the summary printed.
        /// </summary>
        static MakeupLook Mirror(TextWriter output, GameplayCatalog catalog, CareerView view, MakeupLook look, string argument, string lookPath)
        {
            if (!MakeupRules.CanWear(catalog.cosmetics, view.character.sex, view.role, view.day))
            {
                output.WriteLine(MakeupRules.Refusal(catalog.cosmetics, view.character.sex, view.role, view.day));
                return look;
            }
            int space = argument.IndexOf(' ');
            string way = space < 0 ? argument : argument[..space], product = space < 0 ? "" : argument[(space + 1)..].Trim();
            if (way != "more" && way != "less") { output.WriteLine("mirror more|less <product-id>"); return look; }
            look = way == "more" ? look.More(catalog.cosmetics, product, view.day) : look.Less(product, view.day);
            File.WriteAllText(lookPath, look.Encode());
            output.WriteLine(MakeupRules.Summary(catalog.cosmetics, view.makeup.owned, look) + Worn(look));
            return look;
        }
    }
}
