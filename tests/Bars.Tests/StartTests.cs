using System.Text.Json;
using Bars;
using Bars.Gameplay;
using Xunit;

namespace Bars.Tests
{
    /// <summary>The offline career from the program's start, on the shipped catalog, through its text front end.</summary>
    public class StartTests
    {
        static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

        /// <summary>Six points spread over the four attributes, whatever the dice gave, and one extra that is refused.</summary>
        static readonly string Allocate = string.Concat(Enumerable.Repeat("add 1\nadd 2\nadd 3\nadd 4\n", 6));

        static string Start(string save, string input)
        {
            var output = new StringWriter();
            Assert.Equal(0, BarsProgram.Run(new StringReader(input), output, save, Data));
            return output.ToString();
        }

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
            var far = catalog.rooms.First(r => r.id != start && !catalog.Room(start).connectedLocationIds.Contains(r.id) && r.accessibleTo.Contains("Inmate")).id;
            var said = Start(save, $"move {far}\nmove {next}\nassignment kitchen-crew\nquit\n");
            Assert.Contains("Resumed Ash Cole at revision 0.", said);
            Assert.Contains("Forbidden: This is not an available adjoining room.", said);
            Assert.Contains("Applied: Entered " + catalog.Room(next).shortName + ".", said);
            Assert.Contains("Applied: Assigned to Kitchen Crew.", said);

            var again = Start(save, "view\nquit\n");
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
            bytes[^1] ^= 1;
            File.WriteAllBytes(primary, bytes);
            Assert.Contains("Resumed Ash Cole at revision 0 from the last good backup.", Start(save, "quit\n"));
        }
    }
}
