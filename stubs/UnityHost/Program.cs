// Plays the Unity player's part for the Bars Unity components: it builds the GameObjects a scene would hold, sends
// Awake and Update by name, sets Time.deltaTime each frame, and moves the player's feet, as Unity would. No scene files:
// the home's marks and room sizes are plain numbers here.
using System.Reflection;
using Bars;
using Bars.Gameplay;
using UnityEngine;

const string Usage = "usage: dotnet run --project stubs/UnityHost -- --save DIR [-barsMotion reduced]";
string save = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--save" && i + 1 < args.Length) save = args[++i];
    else if (args[i] == "-barsMotion" && i + 1 < args.Length) i++;   // read by BarsMotion.Reduced from the command line
    else { Console.Error.WriteLine(Usage); return 2; }
}
if (save == null) { Console.Error.WriteLine(Usage); return 2; }
if (!File.Exists(Path.Combine(save, "career.save")) && !File.Exists(Path.Combine(save, "career.last-good")))
{ Console.Error.WriteLine("No career in " + save + ". Make one with the program's start first."); return 1; }

// 1. The career in the save folder, the home ledger beside it, and the home window they give.
var catalog = BarsProgram.LoadCatalog(Path.Combine(AppContext.BaseDirectory, "data"));
var career = new PersistentCareer(catalog, new CareerSaveStore(save, catalog, new BarsSaveProtection(save), new BarsCareerCodec()));
career.Resume();
var view = career.View();
string careerId = career.CareerId;
var ledger = BarsHomeLedgerStore.Load(save, careerId);
var window = HomeRules.Window(view, ledger.morningLeftDay);
Console.WriteLine($"{view.name}, {view.role}, day {view.day}, moment {view.momentIndex}; home ledger: morning left on day {ledger.morningLeftDay}");
Console.WriteLine("window: " + window);
if (window == HomeWindow.None)
    Console.WriteLine("No home window" + (HelpRules.IsOfficer(view.role) ? " now." : ": the career is not an officer's.") + " On to the door.");
else
{
    int clock = HomeRules.ClockMinutes(window, catalog.shifts.moments);
    Console.WriteLine(HomeRules.Heading(window));
    Console.WriteLine(HomeRules.Line(window));
    Console.WriteLine($"clock: {clock / 60:00}:{clock % 60:00}");
    if (!HomeRules.Allowed(window, "move")) Console.WriteLine("move refused: " + HomeRules.Refusal(window));
    if (HomeRules.NoDriveIn(view) is { } noDrive) Console.WriteLine("no drive in: " + noDrive);

    // 2. The home as a scene would load it: the place with its marks, and two rooms under it.
    var home = new GameObject();
    home.transform.localPosition = new Vector3(10f, 0f, 20f);
    var place = home.AddComponent<BarsHomePlace>();
    place.wakeAt = new Vector3(0f, 0f, -1f);
    place.homeAt = new Vector3(3f, 0f, 9f);
    place.eveningAt = new Vector3(0f, 0f, 4f);
    place.carDoor = new Vector3(4f, 0f, 9f);
    var rooms = new Dictionary<BarsReviewRoom, string>();
    foreach (var (id, at, size) in new[] { (HomeRules.Bedroom, new Vector3(0f, 0f, 0f), new Vector3(4f, 2.5f, 4f)),
                                           (HomeRules.FrontRoom, new Vector3(0f, 0f, 4.5f), new Vector3(5f, 2.5f, 5f)) })
    {
        var go = new GameObject();
        go.transform.SetParent(home.transform, false);
        go.transform.localPosition = at;
        var room = go.AddComponent<BarsReviewRoom>();
        room.interiorSize = size;
        rooms[room] = id;
        Send(room, "Awake");
    }
    Send(place, "Awake");
    var arrival = place.Arrival(window, window == HomeWindow.Evening);
    Console.WriteLine($"arrival: at {At(arrival.at)} facing {At(arrival.facing * Vector3.forward)}");
    var feet = arrival.at;
    for (int step = 0; step <= 5; step++)
    {
        var at = feet + (place.CarDoor - feet) * (step / 5f);
        var area = place.AreaAt(at);
        Console.WriteLine($"step {step}: feet {At(at)} area {(area != null ? rooms[area] : "outside")} at car {place.AtCar(at)}");
        if (!place.AtCar(at)) continue;
        BarsHomeLedgerStore.MarkLeft(save, careerId, view.day);
        int left = BarsHomeLedgerStore.Load(save, careerId).morningLeftDay;
        Console.WriteLine($"At the car: the ledger says the morning of day {left} was left; window now: {HomeRules.Window(view, left)}");
        break;
    }
}

// 3. A sliding door on its own object, opened and run frame by frame at 50 frames a second.
var leaf = new GameObject();
leaf.transform.localPosition = new Vector3(2f, 0f, 3f);
var door = leaf.AddComponent<BarsSlidingDoor>();
BarsSlidingDoor.Moved += (which, open) => Console.WriteLine("Moved: " + (open ? "opening" : "shutting"));
Send(door, "Awake");
Console.WriteLine($"door shut at {At(leaf.transform.localPosition)}; motion {(BarsMotion.Reduced ? "reduced" : "full")}");
door.SetOpen(true);
for (int frame = 1; !door.IsOpen; frame++)
{
    Time.deltaTime = 1f / 50f;
    Send(door, "Update");
    if (frame % 25 == 0 || door.IsOpen) Console.WriteLine($"frame {frame}: leaf at {At(leaf.transform.localPosition)}{(door.IsOpen ? ", open" : "")}");
}

// 4. The lamp and the street light, as their light components would be set.
Console.WriteLine($"{BarsHomeLight.LampName}: {BarsHomeLight.SoftWhiteKelvin} K, intensity {BarsHomeLight.Intensity(BarsHomeLight.BulbLumens)}");
Console.WriteLine($"street light: {BarsHomeLight.StreetKelvin} K, intensity {BarsHomeLight.Intensity(BarsHomeLight.StreetLumens)}");

// 5. What the engine's module registration recorded when the engine assembly loaded.
foreach (var (name, type) in TypeManagerV2.Types) Console.WriteLine($"registered type {name}: {type.FullName}");
foreach (var name in TypeManagerV2.Factories) Console.WriteLine($"registered factory {name}: makes {TypeManagerV2.Create(name).GetType().FullName}");
return 0;

// Unity finds a behaviour's message by name, whatever its access; a component without it gets nothing.
static void Send(object behaviour, string message)
    => behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);

static string At(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";
