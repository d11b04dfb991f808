/*
 * Drives BarsProgram.Run with scripted text input against throwaway save folders, judging each run
 * by its printed output. Some tests also read the one printed JSON view line. Successive Start
 * calls on the same folder are separate program runs, which is how resuming, revision counts and
 * once-only cutscenes are observed. The file also covers help search, Verify over native case
 * files, and character-creator imports. One import goes through a child dotnet process so a
 * process-wide environment setting can differ.
 */
using System.Text.Json;
using Bars;
using Bars.Gameplay;
using UnityEngine;
using Xunit;

namespace Bars.Tests
{
    /// <summary>The offline career from the program's start, on the shipped catalog, through its text front end.</summary>
    public class StartTests
    {
        static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

        /// <summary>Six points spread over the four attributes, whatever the dice gave, and one extra that is refused.</summary>
        static readonly string Allocate = string.Concat(Enumerable.Repeat("add 1\nadd 2\nadd 3\nadd 4\n", 6));

        /// <summary>
        /// Runs the program until the input ends, requires exit code 0, and returns everything it
        /// wrote.
        /// </summary>
        static string Start(string save, string input)
        {
            var output = new StringWriter();
            Assert.Equal(0, BarsProgram.Run(new StringReader(input), output, save, Data));
            return output.ToString();
        }

        /// <summary>
        /// Creates a career, then takes the single output line starting with "{" as the JSON view
        /// and reads the location from it; Single throws if there is no such line or more than one.
        /// </summary>
        static string NewCareer(out string location)
        {
            var save = Directory.CreateTempSubdirectory("bars-career").FullName;
            var said = Start(save, "name Ash Cole\nroll\n" + Allocate + "done\nview\nquit\n");
            var view = said.Split('\n').Single(line => line.StartsWith("{"));
            location = JsonDocument.Parse(view).RootElement.GetProperty("locationId").GetString();
            return save;
        }

        [Fact]
        public void IntakeRefusesUnspentPointsThenCreatesTheCareer()
        {
            var save = Directory.CreateTempSubdirectory("bars-career").FullName;
            // The first "done" comes before rolling and the second before allocating, so both
            // prompts appear before the career is created.
            var said = Start(save, "name Ash Cole\ndone\nroll\ndone\n" + Allocate + "done\nquit\n");
            Assert.Contains("Roll 3D6 for your four starting attributes first.", said);
            Assert.Contains("Allocate your six bonus points.", said);
            Assert.Contains("Ash Cole begins in ", said);
            Assert.True(File.Exists(Path.Combine(save, "career.save")));
        }

        [Fact]
        public void MovesAndAssignmentsRunAndTheCareerResumesWhereItStood()
        {
            var save = NewCareer(out var start);
            var catalog = BarsProgram.LoadCatalog(Data);
            var next = catalog.Room(start).connectedLocationIds.First(id => catalog.Room(id).accessibleTo.Contains("Inmate"));
            // A room the inmate may enter that is neither the start nor adjoining it, so moving
            // there must be forbidden.
            var far = catalog.rooms.First(r => r.id != start && !catalog.Room(start).connectedLocationIds.Contains(r.id) && r.accessibleTo.Contains("Inmate")).id;
            var said = Start(save, $"move {far}\nmove {next}\nassignment kitchen-crew\nquit\n");
            Assert.Contains("Resumed Ash Cole at revision 0.", said);
            Assert.Contains("Forbidden: This is not an available adjoining room.", said);
            Assert.Contains("Applied: Entered " + catalog.Room(next).shortName + ".", said);
            Assert.Contains("Applied: Assigned to Kitchen Crew.", said);

            var again = Start(save, "view\nquit\n");
            // The refused move adds no revision; the applied move and the assignment give the 2.
            Assert.Contains("Resumed Ash Cole at revision 2.", again);
            var view = JsonDocument.Parse(again.Split('\n').Single(line => line.StartsWith("{"))).RootElement;
            Assert.Equal(next, view.GetProperty("locationId").GetString());
            Assert.Equal("kitchen-crew", view.GetProperty("assignmentId").GetString());
        }

        [Fact]
        public void AnAlteredSaveIsRefusedAndTheLastGoodCopyIsUsed()
        {
            var save = NewCareer(out var start);
            var catalog = BarsProgram.LoadCatalog(Data);
            Start(save, "move " + catalog.Room(start).connectedLocationIds.First(id => catalog.Room(id).accessibleTo.Contains("Inmate")) + "\nquit\n");
            var primary = Path.Combine(save, "career.save");
            var bytes = File.ReadAllBytes(primary);
            // Flips the lowest bit of the primary save's last byte.
            bytes[^1] ^= 1;
            File.WriteAllBytes(primary, bytes);
            // Revision 0 is the state before the move, so the backup is taken to hold the previous
            // good save.
            Assert.Contains("Resumed Ash Cole at revision 0 from the last good backup.", Start(save, "quit\n"));
        }

        /// <summary>The rooms an inmate walks through, one move each, on the shortest way between two rooms.</summary>
        internal static List<string> Route(GameplayCatalog catalog, string from, string to)
        {
            // Runs a breadth-first search from the start room, recording each room's predecessor.
            // TryAdd keeps the first, shortest discovery, and only rooms open to inmates are
            // entered.
            var back = new Dictionary<string, string> { [from] = null };
            for (var queue = new Queue<string>(back.Keys); queue.Count > 0;)
            {
                var room = catalog.Room(queue.Dequeue());
                foreach (var next in room.connectedLocationIds)
                    if (catalog.Room(next).accessibleTo.Contains("Inmate") && back.TryAdd(next, room.id)) queue.Enqueue(next);
            }
            var path = new List<string>();
            // Walks back from the destination until reaching the start, whose predecessor is null.
            // The start is left out and the destination kept, so A to B to C gives [B, C], and
            // asking for the start itself gives an empty list. An unreachable destination throws
            // KeyNotFoundException.
            for (var at = to; back[at] != null; at = back[at]) path.Insert(0, at);
            return path;
        }

        [Fact]
        public void ASearchOnTheTierPlaysItsCutsceneInFullOnceAndShortAfterARestart()
        {
            var save = NewCareer(out var start);
            var catalog = BarsProgram.LoadCatalog(Data);
            // The first tier in the same zone as the starting room, so the route stays reachable.
            var tier = catalog.cells.tierIds.First(id => catalog.Room(id).zoneId == catalog.Room(start).zoneId);
            var moves = string.Concat(Route(catalog, start, tier).Select(room => "move " + room + "\n"));
            Assert.Matches("cutscene: shakedown in " + tier + @" cell \d+ \(neutral\), Full", Start(save, moves + "property inspect|bunk\nquit\n"));
            // A fresh run on the same save, so the shakedown is remembered across the restart and
            // plays short.
            Assert.Matches("cutscene: shakedown in " + tier + @" cell \d+ \(neutral\), Short", Start(save, "property inspect|table\nquit\n"));
        }

        [Fact]
        public void HelpShowsTheTopicsThatMatchOrSaysNothingDoes()
        {
            var said = Start(NewCareer(out _), "help fight\nhelp xyzzy\nquit\n");
            Assert.Contains("Fights: A fight is fought out move by move", said);
            // Only topics matching "fight" are shown; the food topic stays out.
            Assert.DoesNotContain("Food: ", said);
            Assert.Contains(HelpRules.NoMatch("xyzzy"), said);
        }

        [Fact]
        public void VerifyRefusesACaseFileThatDisagreesAndSkipsAMissingOne()
        {
            var cases = Directory.CreateTempSubdirectory("bars-cases").FullName;
            var help = BarsProgram.LoadHelp(Data);
            // Keeps the shipped help sources but replaces the searches with one hand-made case,
            // which Verify reports as a fixture shape mismatch.
            File.WriteAllText(Path.Combine(cases, "HelpNativeCases.json"), JsonUtility.ToJson(new HelpNativeCases { schemaVersion = 1, sources = help.sources,
                searches = new[] { new HelpSearchCase { query = "fight", expectedTopics = new[] { 0 } } } }));
            File.WriteAllText(Path.Combine(cases, "CrewLeadershipNativeCases.json"), JsonUtility.ToJson(new CrewLeadershipNativeCases { schemaVersion = 1 }));
            var output = new StringWriter();
            // Exit code 1 because at least one case file mismatched.
            Assert.Equal(1, BarsProgram.Verify(cases, output, Data));
            var said = output.ToString();
            Assert.Contains("HelpNativeCases.json: Native help mismatch: fixture shape", said);
            Assert.Contains("CrewLeadershipNativeCases.json: Native crew leadership mismatch: fixture shape", said);   // the shipped catalog starts a crew as the code does
            // An absent case file is skipped rather than failed.
            Assert.Contains("HobbyCraftNativeCases.json: missing, skipped", said);
        }

        /// <summary>A folder holding the character creator's document, as the start's import reads it.</summary>
        static string Creator()
        {
            // Copies the shipped creator document into a fresh folder, so tests can add files
            // beside it without touching the original.
            var folder = Directory.CreateTempSubdirectory("bars-creator").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "import", "character.json"), Path.Combine(folder, "character.json"));
            return folder;
        }

        [Fact]
        public void AnImportedFaceOffPackWhoseGlbIsNotTheOneItsEntryNamesIsRefusedAndIntakeGoesOn()
        {
            var creator = Creator();
            // These 17 ASCII bytes agree with the size the entry names, so the refusal comes from
            // the GLB check rather than its length.
            File.WriteAllBytes(Path.Combine(creator, "faceoff.glb"), System.Text.Encoding.ASCII.GetBytes("glTF-not-this-one"));
            File.WriteAllText(Path.Combine(creator, "faceoff.entry.json"), "{\"glb\":{\"bytes\":17,\"sha256\":\"" + new string('0', 64) + "\"},\"body\":{\"model\":\"athletic_m01\"}}");
            var save = Directory.CreateTempSubdirectory("bars-career").FullName;
            var said = Start(save, "import " + creator + "\nroll\n" + Allocate + "done\nquit\n");
            Assert.Contains("Imported Dale Morrow from the character creator.", said);
            Assert.Contains("Face-off pack refused: the GLB is not the one the server named", said);
            Assert.Contains("Dale Morrow begins in ", said);
            // Nothing is written under the save's face-off folder for the refused pack, and intake
            // still completes.
            Assert.False(Directory.Exists(Path.Combine(save, "faceoff", "chr_0123456789ab")));
        }

        [Fact]
        public void AnImportedDocumentWhoseNoteNamesAForbiddenNameIsRefused()
        {
            var forbidden = Path.Combine(Creator(), "forbidden.txt");
            File.WriteAllText(forbidden, "# names the content rules refuse\nashwood\n");
            // Starts the built program through dotnet with a fresh save folder and redirected
            // input and output.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", "Bars.dll --save " + Directory.CreateTempSubdirectory("bars-career").FullName)
                { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["BARS_FORBIDDEN_NAME_FILE"] = forbidden;   // read once per process, so the start runs in its own
            using var program = System.Diagnostics.Process.Start(start);
            program.StandardInput.Write("import " + Path.GetDirectoryName(forbidden) + "\n");
            // Closing input ends the program's script, so ReadToEnd returns once it exits.
            program.StandardInput.Close();
            Assert.Contains("Character document: event note content: no-forbidden-names", program.StandardOutput.ReadToEnd());
        }
    }
}
