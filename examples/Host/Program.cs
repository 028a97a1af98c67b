// Host example: does the mod loader's and the game's part with the project's stand-in (stubs/KSA).
// It builds a scene, loads the mod through its [StarMapMod] class, runs frames, applies scripted
// user actions in order and prints the last frame's transcript and draw-list primitives.
//
//   dotnet run --project examples/Host -- [scene] [actions]
// Scene:   --ra HOURS --dec DEG  where the main camera looks (default 5.588 h, -5.39 deg)
//          --fov DEG             vertical field of view (default 60)
//          --telescope           the vehicle carries the telescope part (120 W, 3 s aperture door)
//          --charge KWH          battery charge of the 10 kWh battery (default full; 0 = empty)
//          --stars PATH          a star binary to load into the game's star technique
//          --generate CSV        make a star binary from a CSV catalog with the mod's generator
//                                (default options) and load it, e.g. examples/Host/stars.csv
//          --frames N            frames to run once loading settles, before the actions (default 2)
//          --ego                 print the mod's EgoTransform.TryVehicleToEgo for the vehicle, seen
//                                from the main camera and from a camera at the planet's centre
//          --mod PATH            the mod assembly (default: src/bin/<Configuration>/net10.0/OhMyStars.dll)
// Actions: --click LABEL_OR_ID  --toggle LABEL  --type ID TEXT  --set ID VALUE  --choose COMBO ITEM
//          --mouse X Y (move and left-click)  --close-viewport  --wait N (run N frames)
using System.Globalization;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using StarMap.API;

const double Dt = 1.0 / 60.0;
const int ActionFrameCap = 600;

double ra = 5.588, dec = -5.39, chargeKwh = -1;
float fov = 60f;
bool telescope = false, ego = false;
int frames = 2;
string? starsPath = null, modPath = null, generateCsv = null;
var actions = new List<string[]>();

try
{
    for (int i = 0; i < args.Length; i++)
    {
        string Next() => ++i < args.Length ? args[i] : throw new ArgumentException($"{args[i - 1]} needs a value.");
        double Number() => double.Parse(Next(), CultureInfo.InvariantCulture);
        switch (args[i])
        {
            case "--ra": ra = Number(); break;
            case "--dec": dec = Number(); break;
            case "--fov": fov = (float)Number(); break;
            case "--telescope": telescope = true; break;
            case "--ego": ego = true; break;
            case "--charge": chargeKwh = Number(); break;
            case "--stars": starsPath = Next(); break;
            case "--generate": generateCsv = Next(); break;
            case "--frames": frames = (int)Number(); break;
            case "--mod": modPath = Next(); break;
            case "--click" or "--toggle" or "--wait": actions.Add([args[i], Next()]); break;
            case "--type" or "--set" or "--choose" or "--mouse": actions.Add([args[i], Next(), Next()]); break;
            case "--close-viewport": actions.Add([args[i]]); break;
            default: throw new ArgumentException($"Unknown argument '{args[i]}'.");
        }
    }
}
catch (Exception ex) when (ex is ArgumentException or FormatException)
{
    Console.Error.WriteLine(ex.Message);
    Console.Error.WriteLine("Arguments: [--ra H] [--dec D] [--fov D] [--telescope] [--charge KWH] [--stars PATH] [--generate CSV] [--frames N] [--ego] [--mod PATH]");
    Console.Error.WriteLine("           then actions: --click L | --toggle L | --type ID TEXT | --set ID V | --choose COMBO ITEM | --mouse X Y | --close-viewport | --wait N");
    return 2;
}

modPath ??= FindMod();
if (modPath is null || !File.Exists(modPath))
{
    Console.Error.WriteLine($"Mod assembly not found{(modPath is null ? "" : ": " + modPath)}. Build src/OhMyStars.csproj or pass --mod PATH.");
    return 1;
}

// The scene: a planet, the controlled vehicle 400 km above it, the main camera at the vehicle.
Game.Reset();
var scene = Game.CreateScene(new SceneOptions
{
    LookEcl = GalacticPlane.RaDecToEcliptic(ra, dec),
    FieldOfViewDegrees = fov,
    Telescope = telescope,
    BatteryChargeJoules = chargeKwh >= 0 ? chargeKwh * 3.6e6 : null,
});

// The loader's part: load the assembly, create the [StarMapMod] class, call its load method.
var mod = ModLoader.LoadFrom(modPath);
Console.WriteLine($"Host: loaded {mod.ModType.FullName} from {modPath}");
if (generateCsv is not null)
{
    // The generator is the mod's public API; the host reaches it by reflection, as it loads the mod.
    var generator = mod.ModType.Assembly.GetType("OhMyStars.StarBinaryGenerator", throwOnError: true)!;
    var options = Activator.CreateInstance(mod.ModType.Assembly.GetType("OhMyStars.GeneratorOptions", throwOnError: true)!);
    starsPath ??= Path.Combine(Path.GetTempPath(), "OhMyStars-host-stars.bin");
    var written = generator.GetMethod("GenerateBinary")!.Invoke(null, [generateCsv, starsPath, options, null]);
    Console.WriteLine($"Host: generated {written} stars from {generateCsv} -> {starsPath}");
}
if (starsPath is not null)
{
    var technique = new InstancedStarTechnique();
    Console.WriteLine($"Host: loaded {technique.LoadBinary(starsPath)} stars from {starsPath}");
    KSA.Program.StarTechnique = technique;
}
mod.AllModsLoaded();
if (ego)
{
    // The mod's public call, made as another mod would make it.
    var toEgo = mod.ModType.Assembly.GetType("OhMyStars.EgoTransform", throwOnError: true)!.GetMethod("TryVehicleToEgo")!;
    var atPlanet = new Camera(new int2(1920, 1080)) { PositionEcl = scene.Planet.GetPositionEcl() };
    foreach (var (name, camera) in new[] { ("main camera", scene.Camera), ("camera at the planet's centre", atPlanet) })
    {
        object?[] call = [scene.Vehicle, camera, scene.Planet, null];
        Console.WriteLine($"Host: TryVehicleToEgo(vehicle, {name}) = {toEgo.Invoke(null, call)}, ego {call[3]}");
    }
}

Settle();
for (int f = 0; f < frames; f++) Game.RunFrame(mod, Dt);

foreach (var action in actions)
{
    switch (action[0])
    {
        case "--click": Apply(ImGuiHost.Click(action[1])); break;
        case "--toggle": Apply(ImGuiHost.Toggle(action[1])); break;
        case "--type": Apply(ImGuiHost.Type(action[1], action[2])); break;
        case "--set": Apply(ImGuiHost.Set(action[1], action[2])); break;
        case "--choose": Apply(ImGuiHost.Choose(action[1], action[2])); break;
        case "--mouse":
            ImGuiHost.ClickMouse(new float2(float.Parse(action[1], CultureInfo.InvariantCulture), float.Parse(action[2], CultureInfo.InvariantCulture)));
            Game.RunFrame(mod, Dt);
            break;
        case "--close-viewport":
            ViewportRegistry.CloseSecondaryViewport();
            Game.RunFrame(mod, Dt);
            break;
        case "--wait":
            for (int f = int.Parse(action[1], CultureInfo.InvariantCulture); f > 0; f--) Game.RunFrame(mod, Dt);
            break;
    }
    Settle();
}

// The final frame, then unload; print what that frame showed.
Game.RunFrame(mod, Dt);
var transcript = ImGuiHost.Transcript.ToList();
var commands = ImGuiHost.DrawCommands.ToList();
var problems = ImGuiHost.Problems.ToList();
mod.Unload();

Console.WriteLine($"== Transcript (frame {Game.Frame}, battery {scene.Battery.Charge.Value / 3.6e6:0.000} kWh) ==");
foreach (var line in transcript) Console.WriteLine(line);
Console.WriteLine($"== Draw lists ({commands.Count} primitives) ==");
foreach (var command in commands) Console.WriteLine(command);
foreach (var problem in problems) Console.WriteLine("UI problem: " + problem);
return 0;

// Runs frames until the queued action has been consumed by its widget.
void Apply(UiAction action)
{
    for (int f = 0; f < ActionFrameCap && !action.Done; f++) Game.RunFrame(mod, Dt);
    if (action.Done) return;
    Console.Error.WriteLine($"Host: no widget took the action {action} within {ActionFrameCap} frames.");
    ImGuiHost.ClearActions();
}

// Runs frames until no transcript line says "Loading" for three frames in a row (background loads
// finish in real time, so frames are spaced out while waiting; at most about 20 s).
void Settle()
{
    var clock = System.Diagnostics.Stopwatch.StartNew();
    for (int quiet = 0; quiet < 3 && clock.Elapsed < TimeSpan.FromSeconds(20);)
    {
        Game.RunFrame(mod, Dt);
        if (ImGuiHost.Transcript.Any(line => line.Contains("Loading", StringComparison.Ordinal))) { quiet = 0; Thread.Sleep(5); }
        else quiet++;
    }
}

// src/bin/<Configuration>/<tfm>/OhMyStars.dll, from this host's own bin/<Configuration>/<tfm>/.
static string? FindMod()
{
    var output = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
    string tfm = output.Name, configuration = output.Parent?.Name ?? "Debug";
    for (var dir = output; dir is not null; dir = dir.Parent)
    {
        var candidate = Path.Combine(dir.FullName, "src", "bin", configuration, tfm, "OhMyStars.dll");
        if (File.Exists(candidate)) return candidate;
    }
    return null;
}
