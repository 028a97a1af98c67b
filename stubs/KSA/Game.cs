// Stand-in for the game's global state and helpers, written for this project from the mod's call
// sites. It is not the game's code. Game (a host helper) builds a scene and runs frames.
using System.Globalization;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using StarMap.API;

namespace KSA;

public static class Program
{
    private static bool _controlledVehicleActive = true;
    private static InstancedStarTechnique? _starStarTechnique;

    public static Vehicle? ControlledVehicle { get; set; }
    public static bool IsControlledVehicleActive
    {
        get => _controlledVehicleActive && ControlledVehicle is not null;
        set => _controlledVehicleActive = value;
    }
    public static bool EditorFlag { get; set; }
    /// <summary>The main view's camera.</summary>
    public static Camera MainCamera { get; set; } = new(new int2(1920, 1080));

    /// <summary>The game's star technique (the host sets it).</summary>
    public static InstancedStarTechnique? StarTechnique
    {
        get => _starStarTechnique;
        set => _starStarTechnique = value;
    }

    /// <summary>Refreshes which star sprites the given star bodies hide; the stand-in draws no sprites.</summary>
    public static void MaskStars(List<StellarBody> stars) { }

    internal static void Reset()
    {
        ControlledVehicle = null;
        _controlledVehicleActive = true;
        EditorFlag = false;
        MainCamera = new Camera(new int2(1920, 1080));
        _starStarTechnique = null;
    }
}

/// <summary>A star that is a body of the game world.</summary>
public sealed class StellarBody(string id, int hip, double3 positionEcl)
{
    public string Id { get; } = id;
    public int Hip { get; } = hip;
    public double3 PositionEcl { get; set; } = positionEcl;
    public double3 GetPositionEcl() => PositionEcl;
}

public static class Universe
{
    public static List<StellarBody> Stars { get; } = [];
}

/// <summary>What <see cref="Game.CreateScene"/> builds.</summary>
public sealed record SceneOptions
{
    /// <summary>Where the main camera (and the vehicle's boresight) looks, ecliptic axes.</summary>
    public double3 LookEcl { get; init; } = new(1, 0, 0);
    public float FieldOfViewDegrees { get; init; } = 60f;
    /// <summary>Adds the telescope part (template HubbleTube_Prefab_MainTube, connector _connector1).</summary>
    public bool Telescope { get; init; }
    /// <summary>Battery charge; null = full.</summary>
    public double? BatteryChargeJoules { get; init; }
}

public sealed record Scene(Planet Planet, Vehicle Vehicle, Camera Camera, Battery Battery, Part? Telescope,
    PowerConsumer? Consumer, KeyframeAnimationModule? Door);

public static class Game
{
    public const double AstronomicalUnit = 1.495978707e11, MetersPerParsec = 3.085677581491367e16;
    public const double EarthRadius = 6_371_000, OrbitAltitude = 400_000;
    private const double BatteryCapacityJoules = 10 * 3.6e6;
    private const float TelescopeWatts = 120f, DoorSeconds = 3f;
    private static readonly int2 Framebuffer = new(1920, 1080);

    public static int Frame { get; private set; }

    /// <summary>Clears the game, the viewports and the UI state.</summary>
    public static void Reset()
    {
        Program.Reset();
        Universe.Stars.Clear();
        ViewportRegistry.Reset();
        InstancedStarTechnique.ObserverOverrideParsecs = null;
        ImGuiHost.Reset();
        Frame = 0;
    }

    /// <summary>An Earth-sized planet at 1 AU; the controlled vehicle 400 km above it on the side
    /// that faces the view direction (so the planet is behind the camera); a battery part, and the
    /// telescope part when asked; the main camera follows the vehicle; Sol and Alpha Centauri A as
    /// star bodies.</summary>
    public static Scene CreateScene(SceneOptions? options = null)
    {
        options ??= new SceneOptions();
        var look = double3.Normalize(options.LookEcl);
        var up = Math.Abs(look.Z) < 0.99 ? new double3(0, 0, 1) : new double3(1, 0, 0);
        var planet = new Planet("Earth", new double3(AstronomicalUnit, 0, 0), EarthRadius);
        var vehicle = new Vehicle("Vehicle", planet, look * (EarthRadius + OrbitAltitude)) { BoresightEcl = look, UpEcl = up };

        var bus = vehicle.AddPart(new Part("Bus"));
        var battery = bus.Modules.Add(new Battery(new Joules(BatteryCapacityJoules),
            new Joules(Math.Clamp(options.BatteryChargeJoules ?? BatteryCapacityJoules, 0, BatteryCapacityJoules))));
        Part? telescope = null;
        PowerConsumer? consumer = null;
        KeyframeAnimationModule? door = null;
        if (options.Telescope)
        {
            telescope = vehicle.AddPart(new Part("HubbleTube_Prefab_MainTube"));
            consumer = telescope.Modules.Add(new PowerConsumer(new Watts(TelescopeWatts)));
            door = telescope.Modules.Add(new KeyframeAnimationModule(DoorSeconds));
            telescope.AddConnector("_connector0");
            telescope.AddConnector("_connector1");
        }

        var camera = new Camera(Framebuffer, options.FieldOfViewDegrees);
        camera.LookAt(look, up);
        camera.SetFollow(vehicle, defaultOrientationCentered: false, resetMode: false);
        Program.MainCamera = camera;
        Program.ControlledVehicle = vehicle;
        ImGuiHost.SetDisplay(new float2(0, 0), new float2(Framebuffer.X, Framebuffer.Y));

        Universe.Stars.Clear();
        Universe.Stars.Add(new StellarBody("Sol", 0, new double3(0, 0, 0)));
        // Alpha Centauri A: RA 14h 39m 36.5s, Dec -60° 50' 02", 1.34 pc.
        Universe.Stars.Add(new StellarBody("AlphaCentauriA", 71683,
            GalacticPlane.RaDecToEcliptic(14.66014, -60.83399) * (1.34 * MetersPerParsec)));
        return new Scene(planet, vehicle, camera, battery, telescope, consumer, door);
    }

    /// <summary>One frame: the controlled vehicle's modules update, cameras follow and dock, then
    /// a UI frame runs the mod's before-GUI, the game's viewport window and the mod's after-GUI.</summary>
    public static void RunFrame(LoadedMod? mod, double dt = 1.0 / 60.0)
    {
        Program.ControlledVehicle?.Update(dt);
        Program.MainCamera.UpdateFollow();
        ViewportRegistry.UpdateCameras();
        ImGuiHost.NewFrame();
        mod?.BeforeGui();
        DrawViewportWindow();
        mod?.AfterGui();
        ImGuiHost.EndFrame();
        Frame++;
    }

    private static void DrawViewportWindow()
    {
        var viewport = ViewportRegistry.Secondary;
        if (!viewport.Visible) return;
        var camera = viewport.GetCamera();
        var (ra, dec) = GalacticPlane.EclipticToRaDec(camera.GetForwardEcl());
        ImGui.SetNextWindowPos(viewport.Position);
        ImGui.Begin(viewport.Name);
        ImGui.Text(string.Create(CultureInfo.InvariantCulture,
            $"[Viewport] {viewport.Size.X}x{viewport.Size.Y} fov {camera.FieldOfView:0.###} deg, RA {ra:0.000} h Dec {dec:0.000} deg{(viewport.FixedController.DockingConnector is { } c ? ", docked to " + c.Id : "")}"));
        ImGui.End();
    }
}

public static class Astronomical
{
    /// <summary>Star colour from the B-V colour index: a blackbody-like colour of the temperature
    /// 4600 K * (1 / (0.92 bv + 1.7) + 1 / (0.92 bv + 0.62)).</summary>
    public static byte4 BvToRgb(double bv)
    {
        bv = Math.Clamp(bv, -0.4, 2.0);
        double t = 4600 * (1 / (0.92 * bv + 1.7) + 1 / (0.92 * bv + 0.62)) / 100.0;
        double r = t <= 66 ? 255 : 329.698727446 * Math.Pow(t - 60, -0.1332047592);
        double g = t <= 66 ? 99.4708025861 * Math.Log(t) - 161.1195681661 : 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
        double b = t >= 66 ? 255 : t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
        static byte Channel(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);
        return new byte4(Channel(r), Channel(g), Channel(b), 255);
    }
}

public static class GalacticPlane
{
    /// <summary>The J2000 obliquity of the ecliptic, degrees.</summary>
    public const double ObliquityDegrees = 23.4392811;
    private static readonly double Cos = Math.Cos(ObliquityDegrees * Math.PI / 180), Sin = Math.Sin(ObliquityDegrees * Math.PI / 180);

    /// <summary>Equatorial to ecliptic axes: a rotation about X by the obliquity.</summary>
    public static double3 EquatorialToEcliptic(double3 v) => new(v.X, v.Y * Cos + v.Z * Sin, -v.Y * Sin + v.Z * Cos);
    public static double3 EclipticToEquatorial(double3 v) => new(v.X, v.Y * Cos - v.Z * Sin, v.Y * Sin + v.Z * Cos);

    /// <summary>Unit ecliptic direction of RA (hours) and Dec (degrees).</summary>
    public static double3 RaDecToEcliptic(double raHours, double decDegrees)
    {
        double ra = raHours * Math.PI / 12, dec = decDegrees * Math.PI / 180;
        return EquatorialToEcliptic(new double3(Math.Cos(dec) * Math.Cos(ra), Math.Cos(dec) * Math.Sin(ra), Math.Sin(dec)));
    }

    /// <summary>RA (hours, 0..24) and Dec (degrees) of an ecliptic direction.</summary>
    public static (double RaHours, double DecDegrees) EclipticToRaDec(double3 ecliptic)
    {
        var v = double3.Normalize(EclipticToEquatorial(ecliptic));
        double ra = Math.Atan2(v.Y, v.X) * 12 / Math.PI;
        return (ra < 0 ? ra + 24 : ra, Math.Asin(Math.Clamp(v.Z, -1, 1)) * 180 / Math.PI);
    }
}

public static class StarDesignations
{
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["And"] = "Andromeda", ["Ant"] = "Antlia", ["Aps"] = "Apus", ["Aqr"] = "Aquarius", ["Aql"] = "Aquila",
        ["Ara"] = "Ara", ["Ari"] = "Aries", ["Aur"] = "Auriga", ["Boo"] = "Boötes", ["Cae"] = "Caelum",
        ["Cam"] = "Camelopardalis", ["Cnc"] = "Cancer", ["CVn"] = "Canes Venatici", ["CMa"] = "Canis Major",
        ["CMi"] = "Canis Minor", ["Cap"] = "Capricornus", ["Car"] = "Carina", ["Cas"] = "Cassiopeia",
        ["Cen"] = "Centaurus", ["Cep"] = "Cepheus", ["Cet"] = "Cetus", ["Cha"] = "Chamaeleon", ["Cir"] = "Circinus",
        ["Col"] = "Columba", ["Com"] = "Coma Berenices", ["CrA"] = "Corona Australis", ["CrB"] = "Corona Borealis",
        ["Crv"] = "Corvus", ["Crt"] = "Crater", ["Cru"] = "Crux", ["Cyg"] = "Cygnus", ["Del"] = "Delphinus",
        ["Dor"] = "Dorado", ["Dra"] = "Draco", ["Equ"] = "Equuleus", ["Eri"] = "Eridanus", ["For"] = "Fornax",
        ["Gem"] = "Gemini", ["Gru"] = "Grus", ["Her"] = "Hercules", ["Hor"] = "Horologium", ["Hya"] = "Hydra",
        ["Hyi"] = "Hydrus", ["Ind"] = "Indus", ["Lac"] = "Lacerta", ["Leo"] = "Leo", ["LMi"] = "Leo Minor",
        ["Lep"] = "Lepus", ["Lib"] = "Libra", ["Lup"] = "Lupus", ["Lyn"] = "Lynx", ["Lyr"] = "Lyra", ["Men"] = "Mensa",
        ["Mic"] = "Microscopium", ["Mon"] = "Monoceros", ["Mus"] = "Musca", ["Nor"] = "Norma", ["Oct"] = "Octans",
        ["Oph"] = "Ophiuchus", ["Ori"] = "Orion", ["Pav"] = "Pavo", ["Peg"] = "Pegasus", ["Per"] = "Perseus",
        ["Phe"] = "Phoenix", ["Pic"] = "Pictor", ["Psc"] = "Pisces", ["PsA"] = "Piscis Austrinus", ["Pup"] = "Puppis",
        ["Pyx"] = "Pyxis", ["Ret"] = "Reticulum", ["Sge"] = "Sagitta", ["Sgr"] = "Sagittarius", ["Sco"] = "Scorpius",
        ["Scl"] = "Sculptor", ["Sct"] = "Scutum", ["Ser"] = "Serpens", ["Sex"] = "Sextans", ["Tau"] = "Taurus",
        ["Tel"] = "Telescopium", ["Tri"] = "Triangulum", ["TrA"] = "Triangulum Australe", ["Tuc"] = "Tucana",
        ["UMa"] = "Ursa Major", ["UMi"] = "Ursa Minor", ["Vel"] = "Vela", ["Vir"] = "Virgo", ["Vol"] = "Volans",
        ["Vul"] = "Vulpecula", ["Se1"] = "Serpens", ["Se2"] = "Serpens",
    };

    /// <summary>The IAU name of a three-letter constellation abbreviation (any case); "" when unknown.</summary>
    public static string ConstellationFullName(string abbreviation) =>
        Names.TryGetValue(abbreviation?.Trim() ?? "", out var name) ? name : "";
}

public static class ConsoleStyle
{
    public static readonly float4 TextMuted = new(0.62f, 0.64f, 0.68f, 1f);
    public static readonly float4 Pending = new(1f, 0.72f, 0.25f, 1f);
}

/// <summary>The game console's row widgets: a row label, then the widget.</summary>
public static class ConsoleWidgets
{
    private static string? _row;

    /// <summary>Shows the row label (a text line); the row's widget may be targeted by it too.</summary>
    public static void BeginRow(string label)
    {
        _row = label;
        ImGui.Text(label);
        ImGui.SameLine();
    }

    public static void EndRow() => _row = null;

    /// <summary>A slider shown as "[Slider] id: text"; <paramref name="format"/> is shown as given
    /// (printf specifiers filled in). A Set action is clamped to min..max when <paramref name="clamp"/>.</summary>
    public static bool SliderFloat(string id, ref float value, float min, float max, string format, bool clamp = true)
    {
        bool changed = UiState.ApplySlider(id, _row, ref value, min, max, clamp);
        UiState.Emit($"[Slider] {UiState.Display(id)}: {UiState.FormatPrintf(format, value)}");
        UiState.ItemAdd(UiState.TakeItemWidth(), ImGui.GetFrameHeight());
        return changed;
    }

    public static void Tooltip(string text) => ImGui.SetTooltip(text);
}
