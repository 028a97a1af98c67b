/*
 * Draws the mod's window and keeps the state it shares with the views and overlays. On each call,
 * Draw shows one button per display and a sky-picker toggle, sets each view's TabVisible from the
 * chosen display, shows that display's content and ends with the telescope section. After the
 * overlays have collected their targets, PickFromMouse turns a left click in the sky into a
 * selection, chosen by the same ContentDisplay. LoadSettings reads a key=value file next to the
 * mod assembly into DeepSkyView and MultipleStarView, and SaveSettings writes the same keys back.
 */
using System.Globalization;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace OhMyStars;

/// <summary>
/// The mod's window: the Stars / Multi / Deep Sky displays, the sky picker, the telescope section
/// and the settings file they share.
/// </summary>
internal static class OhMyStarsWindow
{
    internal enum WindowDisplay
    {
        Stars,
        Multi,
        DeepSky
    }

    /// <summary>
    /// Button order in the window; Draw puts SameLine before every entry except Stars, so Stars
    /// must stay first to keep all buttons on one row.
    /// </summary>
    private static readonly (WindowDisplay Display, string Label)[] Displays =
    [
        (WindowDisplay.Stars, "Stars"), (WindowDisplay.Multi, "Multi"), (WindowDisplay.DeepSky, "Deep Sky"),
    ];

    /// <summary>
    /// Spectral classes from hottest to coolest, with their temperature range and colour.
    /// </summary>
    private static readonly (string Class, string Temperature, string Colour)[] SpectralClasses =
    [
        ("O", "above 30,000 K", "blue"), ("B", "10,000 - 30,000 K", "blue-white"), ("A", "7,500 - 10,000 K", "white"),
        ("F", "6,000 - 7,500 K", "yellow-white"), ("G", "5,200 - 6,000 K", "yellow"), ("K", "3,700 - 5,200 K", "orange"),
        ("M", "2,400 - 3,700 K", "red"),
    ];

    /// <summary>
    /// Shown under a separator in the spectrum legend, after the spectral classes.
    /// </summary>
    private static readonly (string Class, string Name)[] LuminosityClasses =
    [
        ("I", "supergiant"), ("II", "bright giant"), ("III", "giant"), ("IV", "subgiant"), ("V", "main sequence (dwarf)"),
    ];

    private const string SettingsFileName = "OhMyStars.settings";

    // Picking in the Stars display: the click must land within this many pixels of a star no
    // fainter than this magnitude.
    private const float StarPickRadius = 10f;
    /// <summary>
    /// Passed as maxMagnitude, so a star of magnitude 7.0 is skipped while 6.5 is still pickable.
    /// </summary>
    private const double StarPickMagnitude = 6.5;

    /// <summary>
    /// On/off fills for DrawCustomButton.
    /// </summary>
    private static readonly float4 ActiveButtonColor = new(0.2f, 0.55f, 0.3f, 1f);
    private static readonly float4 InactiveButtonColor = new(0.25f, 0.25f, 0.3f, 1f);

    /// <summary>
    /// Draw checks this before the spectrum legend, so the help page wins when both flags are set.
    /// </summary>
    private static bool _showMultipleStarHelp;
    private static bool _showSpectrumLegend;

    /// <summary>
    /// Changed only by Draw's display buttons; PickFromMouse reads it to decide what a click
    /// selects.
    /// </summary>
    public static WindowDisplay ContentDisplay { get; private set; } = WindowDisplay.Stars;

    public static bool IsWindowPickerActive { get; private set; }

    /// <summary>
    /// Null until a star is picked; Draw passes 0 in that case, which draws no heading.
    /// </summary>
    public static long? SelectedOmsId { get; private set; }

    /// <summary>
    /// With no Σ glyph in the current font, discoverer numbers use plain prefixes such as "STF"
    /// instead of symbols.
    /// </summary>
    public static bool SupportsStruveSymbols => ImGui.GetFont().IsGlyphInFont('\u03A3');

    public static void SetSelectedOmsStar(long omsId) => SelectedOmsId = omsId;

    public static void OpenMultipleStarHelp() => _showMultipleStarHelp = true;

    public static void CloseMultipleStarHelp() => _showMultipleStarHelp = false;

    public static void OpenSpectrumLegend() => _showSpectrumLegend = true;

    public static void Draw()
    {
        ImGui.Begin("Oh My Stars##OhMyStars");
        foreach (var (display, label) in Displays)
        {
            if (display != WindowDisplay.Stars) ImGui.SameLine();
            if (DrawCustomButton(label, ContentDisplay == display)) ContentDisplay = display;
        }
        // The overlays read these in the same frame, so they follow the display just chosen.
        DeepSkyView.TabVisible = ContentDisplay == WindowDisplay.DeepSky;
        MultipleStarView.TabVisible = ContentDisplay == WindowDisplay.Multi;
        // Each click flips the picker, and the button's colour and On/Off text follow the new
        // state.
        if (DrawCustomButton("Sky picker", IsWindowPickerActive)) IsWindowPickerActive = !IsWindowPickerActive;
        DrawThickSeparator();

        switch (ContentDisplay)
        {
            // Case order matters: help, then legend, then the normal Multi view when neither flag
            // is set.
            case WindowDisplay.Multi when _showMultipleStarHelp:
                MultipleStarView.DrawHelp();
                break;
            case WindowDisplay.Multi when _showSpectrumLegend:
                DrawSpectrumLegend();
                break;
            case WindowDisplay.Multi:
                MultipleStarView.Draw();
                break;
            case WindowDisplay.DeepSky:
                DeepSkyView.Draw();
                break;
            // Covers the Stars display.
            default:
                ImGui.TextWrapped("Turn the sky picker on and click a star in the sky to select it.");
                DrawStarHeadingAndIdentifiers(SelectedOmsId ?? 0);
                break;
        }

        DrawThickSeparator();
        DrawTelescopeHeader("Telescope");
        TelescopeView.Draw();
        ImGui.End();
    }

    /// <summary>
    /// With the picker on, a left click in the sky selects what lies under the mouse, by the
    /// display shown: a ringed multiple-star primary, a deep sky object, or else a catalogue star.
    /// </summary>
    public static unsafe void PickFromMouse(Camera camera)
    {
        // Skips frames with the picker off or no new left click, and clicks that ImGui keeps for
        // its own windows, so pressing a button in this window never picks in the sky.
        if (!IsWindowPickerActive || !ImGui.IsMouseClicked(ImGuiMouseButton.Left) || ImGui.GetIO().WantCaptureMouse)
            return;
        var mouse = ImGui.GetMousePos();
        switch (ContentDisplay)
        {
            // Without primary rings, the Multi display falls through to the default catalogue-star
            // pick.
            case WindowDisplay.Multi when MultipleStarView.ShowPrimaryRings:
                if (MultipleStarView.PickPrimary(mouse) is { } primary) SetSelectedOmsStar(primary);
                break;
            case WindowDisplay.DeepSky:
                if (DeepSkyView.PickObject(mouse) is { } id) DeepSkyView.SetSelectedFromPick(id);
                break;
            default:
                var viewport = ImGui.GetMainViewport();
                // The picker expects coordinates local to the viewport, e.g. mouse (500, 300) with
                // viewport origin (100, 50) gives (400, 250); with no main viewport the mouse
                // position is used as it is.
                var local = viewport == ImGuiViewport.NullPtr ? mouse : mouse - viewport->Pos;
                // The camera's forward direction is the centre of the search cone, and the filter
                // accepts every star.
                if (SkyCulturesRenderer.TryPickStarFaster(camera, camera.GetForwardEcl(), StarPickMagnitude, local,
                        StarPickRadius, null, out var star, _ => true))
                    SetSelectedOmsStar(star);
                break;
        }
    }

    private static void DrawSpectrumLegend()
    {
        // Returning on Back skips the rest of the legend for this frame.
        if (ImGui.Button("Back##SpectralLegend"))
        {
            _showSpectrumLegend = false;
            return;
        }
        ImGui.Separator();
        ImGui.Text("Spectral type, e.g. G2V: class, subclass 0-9, luminosity class");
        foreach (var (spectralClass, temperature, colour) in SpectralClasses)
            ImGui.Text($"{spectralClass}: {temperature}, {colour}");
        ImGui.Separator();
        foreach (var (luminosityClass, name) in LuminosityClasses)
            ImGui.Text($"{luminosityClass}: {name}");
    }

    /// <summary>
    /// A button coloured and labelled by its on/off state; returns true when clicked. The label
    /// stays the widget's id.
    /// </summary>
    public static bool DrawCustomButton(string label, bool active)
    {
        ImGui.PushStyleColor(ImGuiCol.Button, active ? ActiveButtonColor : InactiveButtonColor);
        // The text after ## keeps the widget id fixed while the visible On/Off part changes, e.g.
        // "Stars: On##Stars".
        bool clicked = ImGui.Button($"{label}: {(active ? "On" : "Off")}##{label}");
        ImGui.PopStyleColor(1);
        return clicked;
    }

    public static void DrawThickSeparator()
    {
        var start = ImGui.GetCursorScreenPos();
        var width = ImGui.GetContentRegionAvail().X;
        // A 3-pixel bar across the available width; the 5-pixel Dummy moves the cursor below it
        // and leaves a 2-pixel gap.
        ImGui.GetWindowDrawList().AddRectFilled(start, start + new float2(width, 3), new ImColor8(110, 110, 130, 255));
        ImGui.Dummy(new float2(width, 5));
    }

    public static void DrawTelescopeHeader(string text)
    {
        // The same font at 1.3 times the size, e.g. 13 px becomes 16.9 px.
        ImGui.PushFont(ImGui.GetFont(), ImGui.GetFontSize() * 1.3f);
        ImGui.TextWrapped(text);
        ImGui.PopFont();
    }

    public static void DrawConstellationHeader(string abbreviation)
    {
        // Draws only when the abbreviation is non-empty and has a known full name.
        if (abbreviation.Length > 0 && KSA.StarDesignations.ConstellationFullName(abbreviation) is { Length: > 0 } name)
            ImGui.TextColored(ConsoleStyle.TextMuted, name);
    }

    /// <summary>
    /// Heading, Bayer designation, constellation and catalogue identifiers of a curated star; 0 or
    /// an unknown id draws nothing.
    /// </summary>
    public static void DrawStarHeadingAndIdentifiers(long omsId)
    {
        if (omsId == 0) return;
        MultipleStarCatalog.Star? star;
        try
        {
            // An unknown id returns without drawing anything.
            if (!OmsCatalog.Value.Stars.TryGetValue(omsId, out star)) return;
        }
        catch (Exception ex)
        {
            // A failed load shows its message. OmsCatalog does not keep the failure, so the next
            // frame tries the load again.
            ImGui.TextWrapped($"Could not load curated catalog: {ex.Message}");
            return;
        }
        // Empty heading parts are dropped before the parts are joined with two spaces.
        DrawTelescopeHeader(string.Join("  ", StarDesignations.PrimaryHeading(star, SupportsStruveSymbols).Where(part => part.Length > 0)));
        if (StarDesignations.Bayer(star["bayer"], star["con"]) is { Length: > 0 } bayer) ImGui.Text(bayer);
        DrawConstellationHeader(star["con"]);
        // Goes through the columns in Catalogs order and skips empty values. The label is passed
        // as "" because it is already shown before the colon.
        foreach (var (label, attribute) in CatalogIdentifiers.Catalogs)
        {
            var value = star[attribute];
            if (value.Length > 0)
                ImGui.Text($"{label}: {StarDesignations.CatalogIdentifier(attribute, "", value, SupportsStruveSymbols)}");
        }
    }

    /// <summary>
    /// Sits in the folder that holds the mod assembly, not in the working directory.
    /// </summary>
    private static string SettingsPath => ModPaths.Combine(SettingsFileName);

    /// <summary>
    /// Writes the deep sky settings and the Multi filters as key=value lines.
    /// </summary>
    public static void SaveSettings()
    {
        // The deep sky lines come first, then the Multi keys. Numbers use the invariant culture,
        // so the decimal mark is always "."; booleans are written as True/False, which
        // bool.TryParse reads back.
        var lines = DeepSkyView.Settings.Serialize().Concat(
        [
            "MultiMagnitudeCutoff=" + MultipleStarView.MagnitudeCutoff.ToString(CultureInfo.InvariantCulture),
            "MultiComponentMagnitudeCutoff=" + MultipleStarView.ComponentMagnitudeCutoff.ToString(CultureInfo.InvariantCulture),
            $"MultiShowPrimaryRings={MultipleStarView.ShowPrimaryRings}",
            $"MultiLimitRingsToCenter={MultipleStarView.LimitRingsToCenter}",
            "MultiRingRadiusPercent=" + MultipleStarView.RingRadiusPercent.ToString(CultureInfo.InvariantCulture),
            $"MultiShowBurnham={MultipleStarView.ShowBurnham}",
            $"MultiShowStruve={MultipleStarView.ShowStruve}",
            $"MultiExcludeWdsOnly={MultipleStarView.ExcludeWdsOnly}",
            $"MultiExcludeVisual={MultipleStarView.ExcludeVisual}",
        ]);
        try
        {
            // A write failure is only logged, and the values in memory stay as they are.
            File.WriteAllLines(SettingsPath, lines);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"OhMyStars: could not save settings: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the settings file back; a missing file or value leaves that setting at its default.
    /// </summary>
    public static void LoadSettings()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (File.Exists(SettingsPath))
        {
            foreach (var line in File.ReadLines(SettingsPath))
            {
                // Splits at the first '=', so a value may itself contain '='.
                var separator = line.IndexOf('=');
                // Lines with no '=' or a leading '=' are ignored. Keys and values are trimmed, and
                // a repeated key keeps its last value.
                if (separator > 0) values[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }
        }

        // Gets the whole dictionary, Multi keys included.
        DeepSkyView.Settings = DeepSkySettings.Read(values);
        MultipleStarView.MagnitudeCutoff = Number("MultiMagnitudeCutoff", MultipleStarView.DefaultMagnitudeCutoff,
            MultipleStarView.MinMagnitudeCutoff, MultipleStarView.MaxMagnitudeCutoff);
        MultipleStarView.ComponentMagnitudeCutoff = Number("MultiComponentMagnitudeCutoff", MultipleStarView.DefaultComponentMagnitudeCutoff,
            MultipleStarView.MinMagnitudeCutoff, MultipleStarView.MaxMagnitudeCutoff);
        MultipleStarView.ShowPrimaryRings = Bool("MultiShowPrimaryRings");
        MultipleStarView.LimitRingsToCenter = Bool("MultiLimitRingsToCenter");
        // Clamped to 0-50, e.g. a stored 80 loads as 50.
        MultipleStarView.RingRadiusPercent = (float)Number("MultiRingRadiusPercent", MultipleStarView.DefaultRingRadiusPercent, 0, 50);
        MultipleStarView.ShowBurnham = Bool("MultiShowBurnham");
        MultipleStarView.ShowStruve = Bool("MultiShowStruve");
        MultipleStarView.ExcludeWdsOnly = Bool("MultiExcludeWdsOnly");
        MultipleStarView.ExcludeVisual = Bool("MultiExcludeVisual");

        // True only for a present key whose text parses to true; "yes", a missing key or a
        // malformed value all give false.
        bool Bool(string key) => values.TryGetValue(key, out var text) && bool.TryParse(text, out var value) && value;
        // Unreadable or non-finite text gives the fallback; finite values are clamped to the range.
        double Number(string key, double fallback, double min, double max) => values.TryGetValue(key, out var text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    }
}
