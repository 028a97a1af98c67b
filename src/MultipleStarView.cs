/*
 * Shows the curated multiple-star catalog in an ImGui tab and draws rings around catalog primaries
 * on the sky overlay. Load polls two background tasks, one for the ORB6 orbit file and one for the
 * catalog, and is called again on every poll. Once the catalog arrives, its primaries become a
 * dictionary of systems and a list of sky markers. Draw first syncs the tab's selection with the
 * window's selected star, then renders the filters, the selected system's component table and a
 * zoomable plot of relative positions with orbit curves. DrawOverlay never loads anything itself;
 * once the catalog exists, it filters markers through cached results and records each ring's
 * screen position in Targets for PickPrimary's hit test.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using System.Linq;

namespace OhMyStars;

internal static class MultipleStarView
{
    /// <summary>
    /// Screen positions of the rings from the latest overlay pass. PickPrimary hit-tests against
    /// this list, so it only holds what DrawOverlay produced on its most recent call.
    /// </summary>
    private static readonly List<MultipleStarCatalog.Target> Targets = [];
    /// <summary>
    /// Sky markers for every primary with a valid RA/Dec. This list is filled once, when the
    /// catalog load completes in Load.
    /// </summary>
    private static readonly List<PrimaryMarker> Markers = [];
    /// <summary>
    /// Ids of marker systems that have at least one companion passing the component filters. This
    /// set is rebuilt only when the component cutoff or either exclusion flag differs from the
    /// cached copies below.
    /// </summary>
    private static readonly HashSet<long> SystemsWithEligibleCompanions = [];
    /// <summary>
    /// NaN never compares equal to any value, so the first DrawOverlay call always sees the filters
    /// as changed and builds the caches.
    /// </summary>
    private static double _cachedComponentCutoff = double.NaN;
    /// <summary>
    /// Markers that pass every overlay filter. DrawOverlay loops over this list each frame instead
    /// of re-testing all markers.
    /// </summary>
    private static readonly List<PrimaryMarker> EligibleMarkers = [];
    private static double _cachedPrimaryCutoff = double.NaN;
    /// <summary>
    /// Systems keyed by primary star id. The dictionary stays empty until the catalog finishes
    /// loading, so lookups simply fail before that.
    /// </summary>
    private static Dictionary<long, MultipleStarCatalog.System> _systems = [];
    /// <summary>
    /// Hip is the star id narrowed to int. InverseParsecs is 0 when the distance is missing or not
    /// positive.
    /// </summary>
    private readonly record struct PrimaryMarker(
        long Id, int Hip, double3 Direction, float InverseParsecs, double? Magnitude);
    /// <summary>
    /// Radius in pixels of each overlay ring, also used as the pick tolerance around a ring centre.
    /// </summary>
    internal const float RingRadius = 8f;

    public const double DefaultMagnitudeCutoff = 8.9;
    public const double DefaultComponentMagnitudeCutoff = 11;
    public const float MinMagnitudeCutoff = 0f;
    public const float MaxMagnitudeCutoff = 20f;

    public static double MagnitudeCutoff = DefaultMagnitudeCutoff;
    public static double ComponentMagnitudeCutoff = DefaultComponentMagnitudeCutoff;

    /// <summary>
    /// Pending catalog load. A null value means Load starts a new task, which is how the Retry
    /// button restarts loading.
    /// </summary>
    private static Task<MultipleStarCatalog>? _loading;
    private static Task<MultipleStarOrbits>? _loadingOrbits;
    /// <summary>
    /// Loaded orbits. _orbitError and _orbits are mutually exclusive, and both stay null while the
    /// task is still running.
    /// </summary>
    private static MultipleStarOrbits? _orbits;
    private static string? _orbitError;
    /// <summary>
    /// Orbit curves for the selected system, cached until the selection changes or the orbits
    /// finish loading.
    /// </summary>
    private static MultipleStarOrbits.Curve[]? _orbitCurves;
    private static MultipleStarCatalog? _catalog;
    private static string? _error;
    /// <summary>
    /// Primary id of the system shown in the tab. Only Select writes it.
    /// </summary>
    private static long? _selected;
    private static bool _showFilters;
    private static bool _showCatalogIds;
    private static bool _cachedExcludeWdsOnly;
    private static bool _cachedExcludeVisual;
    /// <summary>
    /// Labels of components that the layout placed approximately. Layout receives this set, and it
    /// is cleared on every selection change.
    /// </summary>
    private static readonly HashSet<string> ApproximatePositions = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached plot layout, keyed by component label, for the selected system. A null value makes
    /// DrawPlot compute it again.
    /// </summary>
    private static Dictionary<string, MultipleStarCatalog.Offset>? _layout;
    private static float _zoom = 1f;
    /// <summary>
    /// Pan as a fraction of the plot extent in the range -1 to 1, so a value of 1 shifts the view
    /// by the full extent.
    /// </summary>
    private static float _panEast, _panNorth;
    /// <summary>
    /// Per-component checkbox overrides keyed by star id. IsPlotVisible consults them, and they are
    /// dropped on selection change.
    /// </summary>
    private static readonly Dictionary<long, bool> ComponentVisibility = [];

    public static bool ShowPrimaryRings;
    public static bool LimitRingsToCenter;
    public const float DefaultRingRadiusPercent = 25f;
    public static float RingRadiusPercent = DefaultRingRadiusPercent;
    public static bool ShowBurnham;
    public static bool ShowStruve;
    public static bool ExcludeWdsOnly;
    public static bool ExcludeVisual;
    private static bool _cachedShowBurnham;
    private static bool _cachedShowStruve;
    public static bool TabVisible;

    public static long? SelectedPrimaryId => _selected;

    /// <summary>
    /// Returns the id of the nearest ring from the last overlay pass within RingRadius pixels of
    /// the mouse.
    /// </summary>
    internal static long? PickPrimary(float2 mouse) =>
        MultipleStarCatalog.PickNearest(Targets, mouse.X, mouse.Y, RingRadius);

    /// <summary>
    /// With both identifier filters off, every system passes. With one or both on, a system passes
    /// if any member has a non-empty identifier of a checked group, so checking both gives the
    /// union of the two groups.
    /// </summary>
    private static bool MatchesIdentifierFilters(MultipleStarCatalog.System system)
    {
        if (!ShowBurnham && !ShowStruve) return true;
        if (ShowBurnham && system.Members.Any(star => star["bds"].Length > 0 || star["bu"].Length > 0)) return true;
        return ShowStruve && system.Members.Any(star => star["stf"].Length > 0 || star["stt"].Length > 0);
    }

    /// <summary>
    /// Must be called before the data is read. Each call only inspects the tasks and never waits on
    /// an unfinished one, so it can run every frame.
    /// </summary>
    private static void Load()
    {
        if (_loadingOrbits is null)
        {
            _loadingOrbits = Task.Run(() => MultipleStarOrbits.Load(ModPaths.Combine("catalogs", "orb6orbits.txt")));
        }
        // The null checks on the result and the error make sure a completed task is consumed
        // exactly once.
        if (_loadingOrbits.IsCompleted && _orbits is null && _orbitError is null)
        {
            if (_loadingOrbits.IsFaulted)
            {
                _orbitError = _loadingOrbits.Exception.GetBaseException().Message;
                Console.WriteLine($"OhMyStars: could not load ORB6 catalog: {_loadingOrbits.Exception}");
            }
            else
            {
                _orbits = _loadingOrbits.GetAwaiter().GetResult();
                // Forces DrawPlot to build curves again now that orbits exist.
                _orbitCurves = null;
            }
        }
        _loading ??= Task.Run(() => OmsCatalog.Value);
        // The method returns here after a successful load, which is why the marker list below is
        // only built once per loaded catalog.
        if (!_loading.IsCompleted || _catalog != null || _error != null) return;
        if (_loading.IsFaulted)
        {
            _error = _loading.Exception.GetBaseException().Message;
            Console.WriteLine($"OhMyStars: could not load Multi catalog: {_loading.Exception}");
            return;
        }
        _catalog = _loading.GetAwaiter().GetResult();
        // ToDictionary throws on a duplicate key, so each system's primary id must be unique.
        _systems = _catalog.Systems.ToDictionary(s => s.Primary.Id);
        foreach (var system in _catalog.Systems)
        {
            var star = system.Primary;
            // Only stars with role "P", RA in [0, 24) hours and Dec in [-90, 90] degrees get
            // markers. Others stay in _systems but get no overlay ring.
            if (star.Role == "P" && star.Number("ra") is { } ra && ra >= 0 && ra < 24 &&
                star.Number("dec") is { } dec && dec >= -90 && dec <= 90)
                Markers.Add(new PrimaryMarker(star.Id, checked((int)star.Id),
                    StarDirectionConverter.RaDecToDirection(ra, dec),
                    star.Number("dist") is { } d && d > 0 ? (float)(1 / d) : 0f,
                    star.Number("mag")));
        }
    }

    /// <summary>
    /// Calling Load here means a query can start the background load. The method returns false
    /// until the catalog has arrived, and after that only for primaries that have a companion
    /// passing the current component filters.
    /// </summary>
    public static bool HasPrimary(long omsId)
    {
        Load();
        return _systems.TryGetValue(omsId, out var system) &&
               MultipleStarCatalog.HasEligibleCompanion(
                   system, ComponentMagnitudeCutoff, ExcludeWdsOnly, ExcludeVisual);
    }

    /// <summary>
    /// Choosing the same id again is a no-op, so the plot keeps its zoom and pan. A new id discards
    /// every per-system cache and resets the view.
    /// </summary>
    private static void Select(long? id)
    {
        if (_selected == id) return;
        _selected = id;
        _layout = null;
        ApproximatePositions.Clear();
        _orbitCurves = null;
        ComponentVisibility.Clear();
        ResetPlot();
    }
    public static void DrawHelp()
    {
        if (ImGui.Button("Back"))
        {
            OhMyStarsWindow.CloseMultipleStarHelp();
            return;
        }
        ImGui.Separator();
        ImGui.TextWrapped(
            "Multiple star systems are very common!  The way(s) in which stars get identified and " +
            "recorded sometimes makes determining whether a star nearby to another is truly an " +
            "orbital companion difficult.  Catalogs recording them often list them using their " +
            "best data and estimations as being truly a system Companion, a purely optical Visual " +
            "star from Earth's area persspective, or Questionable / Indeterminate.");
        ImGui.NewLine();
        ImGui.TextWrapped(
            "The catalog used for OMS is compiled from several different sources - mainly the AT-HYG " +
            "and WDS (Washington Double Stars) catalogs.  Efforts were made to sort out inconsistencies " +
            "and which data to keep and use - it's an ongoing effort, so believe some of the stars " +
            "information with skepticism.  If you find glaring errors or omissions please let the author " +
            "know!");
    }

    /// <summary>
    /// When the window's selected star is a companion rather than a primary, its primary_oms_id
    /// field is parsed with the invariant culture, and the owning system is selected instead. Any
    /// id that maps to no system clears the selection.
    /// </summary>
    public static void SyncSelection()
    {
        Load();
        if (_catalog is null) return;
        var desired = OhMyStarsWindow.SelectedOmsId;
        if (desired is { } id && !_systems.ContainsKey(id) &&
            _catalog.Stars.TryGetValue(id, out var selectedStar) &&
            long.TryParse(selectedStar["primary_oms_id"], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var owner) &&
            _systems.ContainsKey(owner))
            desired = owner;
        Select(desired is { } selectedId && _systems.ContainsKey(selectedId) ? selectedId : null);
    }

    public static void Draw()
    {
        SyncSelection();
        var showRings = ShowPrimaryRings;
        if (ImGui.Checkbox("Highlight multi star systems", ref showRings))
        {
            ShowPrimaryRings = showRings;
            OhMyStarsWindow.SaveSettings();
        }
        ImGui.SameLine();
        // Right-aligns the help button. The target X is the available width plus the current
        // cursor X, minus the button text's width.
        ImGui.SetCursorPosX(ImGui.GetContentRegionAvail().X + ImGui.GetCursorPosX() - ImGui.CalcTextSize("? Information##MultiHelp").X);
        if (ImGui.Button("? Information##MultiHelp")) OhMyStarsWindow.OpenMultipleStarHelp();
        if (ImGui.IsItemHovered()) KSA.ConsoleWidgets.Tooltip("Information");
        ImGui.Text("Filters");
        ImGui.SameLine();
        if (ImGui.ArrowButton("##MultiFilters", _showFilters ? ImGuiDir.Down : ImGuiDir.Right)) _showFilters = !_showFilters;
        if (ImGui.IsItemHovered()) KSA.ConsoleWidgets.Tooltip("Filters");
        if (_showFilters)
        {
            ImGui.Separator();
            DrawFilters();
        }
        ImGui.Separator();
        if (_error is not null)
        {
            ImGui.TextWrapped($"Could not load curated catalog: {_error}");
            if (ImGui.Button("Retry catalog load"))
            {
                // Clearing both fields makes the next Load call start a fresh catalog task.
                _loading = null;
                _error = null;
            }
        }
        else if (_catalog is null)
            ImGui.Text("Loading curated multiple-star catalog...");
        else DrawSystem();
    }

    private static void DrawFilters()
    {
        // The sliders work on float copies of the double settings, and a changed value is written
        // back rounded to two decimals.
        var magnitudeCutoff = (float)MagnitudeCutoff;
        var secondaryCutoff = (float)ComponentMagnitudeCutoff;
        KSA.ConsoleWidgets.BeginRow("Primary apparent magnitude cutoff");
        if (KSA.ConsoleWidgets.SliderFloat("MultiMagnitudeCutoff", ref magnitudeCutoff,
            MinMagnitudeCutoff, MaxMagnitudeCutoff, magnitudeCutoff.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)))
        {
            MagnitudeCutoff = Math.Round(magnitudeCutoff, 2);
            // Drops the previous frame's pick targets. DrawOverlay rebuilds them and, by comparing
            // against its cached values, recomputes the eligible markers under the new cutoff.
            Targets.Clear();
            OhMyStarsWindow.SaveSettings();
        }
        KSA.ConsoleWidgets.EndRow();
        KSA.ConsoleWidgets.BeginRow("Component apparent magnitude cutoff");
        if (KSA.ConsoleWidgets.SliderFloat("MultiComponentMagnitudeCutoff", ref secondaryCutoff,
            MinMagnitudeCutoff, MaxMagnitudeCutoff, secondaryCutoff.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)))
        {
            ComponentMagnitudeCutoff = Math.Round(secondaryCutoff, 2);
            Targets.Clear();
            OhMyStarsWindow.SaveSettings();
        }
        KSA.ConsoleWidgets.EndRow();
        var showBurnham = ShowBurnham;
        if (ImGui.Checkbox("Show Burnham", ref showBurnham))
        {
            ShowBurnham = showBurnham;
            Targets.Clear();
            OhMyStarsWindow.SaveSettings();
        }
        if (ImGui.IsItemHovered())
            KSA.ConsoleWidgets.Tooltip("Shows only systems with a Burnham identifier (BDS or BU), excluding all others. Checking both identifier filters shows both groups.");
        var showStruve = ShowStruve;
        if (ImGui.Checkbox("Show F. Struve / O. Struve", ref showStruve))
        {
            ShowStruve = showStruve;
            Targets.Clear();
            OhMyStarsWindow.SaveSettings();
        }
        if (ImGui.IsItemHovered())
            KSA.ConsoleWidgets.Tooltip("Shows only systems with an F. Struve (STF) or O. Struve (STT) identifier, excluding all others. Checking both identifier filters shows both groups.");
        var excludeWds = ExcludeWdsOnly;
        if (ImGui.Checkbox("Exclude WDS-only entries", ref excludeWds))
        {
            ExcludeWdsOnly = excludeWds;
            Targets.Clear();
            OhMyStarsWindow.SaveSettings();
        }
        var excludeVisual = ExcludeVisual;
        if (ImGui.Checkbox("Exclude Visual Entries", ref excludeVisual))
        {
            ExcludeVisual = excludeVisual;
            Targets.Clear();
            OhMyStarsWindow.SaveSettings();
        }
        var limitRings = LimitRingsToCenter;
        if (ImGui.Checkbox("Limit highlights to center radius", ref limitRings))
        {
            LimitRingsToCenter = limitRings;
            Targets.Clear();
            OhMyStarsWindow.SaveSettings();
        }
        KSA.ConsoleWidgets.BeginRow("Highlight radius (% of screen height)");
        // The slider writes RingRadiusPercent directly through the ref, so only the save and the
        // target clear depend on the change flag.
        if (KSA.ConsoleWidgets.SliderFloat("MultiHighlightRadius", ref RingRadiusPercent,
            0f, 50f, $"{RingRadiusPercent.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}%"))
        {
            Targets.Clear();
            OhMyStarsWindow.SaveSettings();
        }
        KSA.ConsoleWidgets.EndRow();
    }

    private static void DrawSystem()
    {
        // With no selected system, the tab can still show the window's selected star on its own,
        // provided the catalog has it.
        if (_selected is not { } id || !_systems.TryGetValue(id, out var system))
        {
            if (OhMyStarsWindow.SelectedOmsId is { } selectedId &&
                _catalog!.Stars.TryGetValue(selectedId, out var selectedStar))
            {
                DrawStarHeading(selectedStar);
                ImGui.Separator();
                DrawCoordinates(selectedStar);
                ImGui.Separator();
                ImGui.TextWrapped("The selected star has no recorded companions.");
            }
            return;
        }

        // The checks run in order: a WDS-only primary hidden by the exclusion flag comes first,
        // then a system whose companions all fail the filters. Only a system passing both checks
        // gets the full view.
        if (!MultipleStarCatalog.IsEntryVisible(system.Primary, ExcludeWdsOnly))
            ImGui.TextWrapped("Selected system has a WDS-only primary. Disable Exclude WDS-only entries to inspect it.");
        else if (!MultipleStarCatalog.HasEligibleCompanion(system,
            ComponentMagnitudeCutoff, ExcludeWdsOnly, ExcludeVisual))
            ImGui.TextWrapped("No companion for the selected star passes the current Multi filters.");
        else
        {
            DrawStarHeading(system.Primary);
            if (ImGui.ArrowButton("##MultiCatalogIds", _showCatalogIds ? ImGuiDir.Down : ImGuiDir.Right))
                _showCatalogIds = !_showCatalogIds;
            if (_showCatalogIds)
                foreach (var (label, attr) in CatalogIdentifiers.Catalogs)
                {
                    // Field blanks out empty, "unknown" and "U" values, so identifiers missing
                    // from the primary are skipped. The hip attribute is always labelled "HIP".
                    var value = Field("", system.Primary[attr]);
                    if (value.Length > 0) ImGui.Text($"{(attr == "hip" ? "HIP" : label)}: {StarDesignations.CatalogIdentifier(attr, "", value, OhMyStarsWindow.SupportsStruveSymbols)}");
                }
            ImGui.Separator();
            DrawCoordinates(system.Primary);
            ImGui.Separator();
            DrawComponents(system);
        }
    }

    private static void DrawStarHeading(MultipleStarCatalog.Star star)
    {
        // Scales the current font by 1.3 for the heading. The push must be matched by the PopFont
        // below.
        ImGui.PushFont(ImGui.GetFont(), ImGui.GetFontSize() * 1.3f);
        DrawFields(StarDesignations.PrimaryHeading(star, OhMyStarsWindow.SupportsStruveSymbols));
        DrawFields(StarDesignations.Bayer(star["bayer"], star["con"]));
        ImGui.PopFont();
    }

    private static void DrawCoordinates(MultipleStarCatalog.Star star)
    {
        // Builds one line such as "RA 5.919 h / Dec 7.407 deg", dropping either part whose number
        // is missing.
        var fields = new[] { string.Join(" / ",
            new[] { Field("RA", star.Number("ra")?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), "h"),
                    Field("Dec", star.Number("dec")?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), "deg") }
            .Where(field => field.Length > 0))
        };
        DrawFields(fields);
    }

    private static void DrawComponents(MultipleStarCatalog.System system)
    {
        // Falls back to the Latin words when the font has no Greek glyph, and the headers and
        // legend follow that choice.
        var rho = ImGui.GetFont().IsGlyphInFont('\u03C1') ? "\u03C1" : "rho";
        var theta = ImGui.GetFont().IsGlyphInFont('\u03B8') ? "\u03B8" : "theta";
        var headers = new[] { "Star / Rel", "App Mag", rho == "rho" ? "rho" : $"{rho} rho",
            theta == "theta" ? "Theta" : $"{theta} Theta", "rel-V km/s", "Spectral", "Abs Mag" };
        var allowed = system.Members
            .Where(star => MultipleStarCatalog.IsEntryVisible(star, ExcludeWdsOnly, ExcludeVisual)).ToArray();
        // Kept separately so the note below the table can name the components that have no plotted
        // position.
        var noPositional = allowed.Where(star => MultipleStarCatalog.HasNoPositionData(star, system)).ToArray();
        // False sorts before true, so bright components come first, all above the "fainter than"
        // note, and positioned ones before the others. The sort is stable, so catalog order is kept
        // within each group.
        var displayed = allowed.OrderBy(star => MultipleStarCatalog.IsDimComponent(star, system.Primary, ComponentMagnitudeCutoff))
            .ThenBy(star => MultipleStarCatalog.HasNoPositionData(star, system))
            .ToArray();
        var rows = new List<string[]>();
        foreach (var star in displayed)
        {
            var relationship = star.RelationshipDisplay;
            var row = new[] { relationship.Length > 0 ? $"{star.ListLabel} / {relationship}" : star.ListLabel,
                star.Number("mag")?.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                MeasurementField("", star["rho_arcsec"]), MeasurementField("", star["theta_deg"]),
                star.Id == system.Primary.Id ? "" : MultipleStarCatalog.RelativeProperMotionMagnitude(star, system.Primary) is { } velocity
                    ? velocity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "U",
                Field("", star["spect"]), star.Number("absmag")?.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) ?? "" };
            rows.Add(row);
        }
        var indices = Enumerable.Range(0, headers.Length).ToArray();
        var widths = headers.Select(header => ImGui.CalcTextSize(header).X).ToArray();
        // Column 5 is the Spectral header, which is drawn as a small button, so it is widened by
        // the button's frame padding on both sides.
        widths[5] += ImGui.GetStyle().FramePadding.X * 2;
        foreach (var row in rows)
            for (var i = 0; i < row.Length; i++) widths[i] = Math.Max(widths[i], ImGui.CalcTextSize(row[i]).X);
        var firstX = ImGui.GetCursorPosX();
        // Leaves room at the start of each row for the visibility checkbox plus two spaces, so
        // text columns line up whether or not a row has a checkbox.
        var checkboxOffset = ImGui.GetFrameHeight() + ImGui.CalcTextSize("  ").X;
        var spaceWidth = ImGui.CalcTextSize("  ").X;
        var columnX = firstX + checkboxOffset;
        foreach (var i in indices)
        {
            if (i > 0) ImGui.SameLine(0);
            ImGui.SetCursorPosX(columnX);
            if (headers[i] == "Spectral")
            {
                if (ImGui.SmallButton("Spectral##MultiSpectralLegend")) OhMyStarsWindow.OpenSpectrumLegend();
            }
            else { ImGui.AlignTextToFramePadding(); ImGui.Text(headers[i]); }
            columnX += widths[i] + spaceWidth;
        }
        ImGui.Separator();
        var hidden = false;
        for (var row = 0; row < rows.Count; row++)
        {
            var star = displayed[row];
            var values = rows[row];
            // Components are sorted with dim ones last, so the separator and the note about
            // fainter stars appear exactly once, just above the first dim row.
            if (!hidden && MultipleStarCatalog.IsDimComponent(star, system.Primary, ComponentMagnitudeCutoff))
            {
                hidden = true;
                ImGui.Separator();
                ImGui.TextWrapped($"Fainter than apparent magnitude {ComponentMagnitudeCutoff.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} (check to plot)");
            }
            // Only non-primary components that have position data get a checkbox, because only
            // they can be plotted. A click stores an override for that star's id.
            if (star.Id != system.Primary.Id && !MultipleStarCatalog.HasNoPositionData(star, system))
            {
                ImGui.SetCursorPosX(firstX);
                var visible = MultipleStarCatalog.IsPlotVisible(star, system.Primary,
                    ComponentMagnitudeCutoff, ComponentVisibility, ExcludeWdsOnly, ExcludeVisual);
                if (ImGui.Checkbox($"##MultiVisible{star.Id}", ref visible)) ComponentVisibility[star.Id] = visible;
                ImGui.SameLine(0);
            }
            var cellX = firstX + checkboxOffset;
            var firstCellInRow = true;
            foreach (var i in indices)
            {
                // Empty cells draw nothing, but the cursor still advances by the column width so
                // later cells stay in their columns. SameLine is used only after the row's first
                // drawn cell.
                if (values[i].Length > 0)
                {
                    if (!firstCellInRow) ImGui.SameLine(0);
                    ImGui.SetCursorPosX(cellX);
                    ImGui.Text(values[i]);
                    firstCellInRow = false;
                }
                if (widths[i] > 0) cellX += widths[i] + spaceWidth;
            }
        }
        if (noPositional.Length > 0)
            ImGui.TextWrapped("Components without position data (no RA/Dec or rho) are shown above without a plotted position: " +
                              string.Join(", ", noPositional.Select(star => star.Label)));
        ImGui.Separator();
        ImGui.Text(rho == "rho" ? "rho:  angular separation (arcseconds)" : $"{rho} / rho:  angular separation (arcseconds)");
        ImGui.Text(theta == "theta" ? "theta: position angle (deg)" : $"{theta} / theta: position angle (deg)");
        ImGui.Text("U = Unknown relative velocity");
        if (allowed.Any(star => star.IsWdsPosition)) ImGui.Text("* = WDS only sourced entry");
        DrawPlot(system);
    }

    private static void ResetPlot()
    {
        _zoom = 1f;
        _panEast = _panNorth = 0f;
    }

    /// <summary>
    /// Splits a multi-measurement value on "|" and drops blank or unknown items. Each remaining
    /// item is parsed with the invariant culture and rounded to one decimal, so "0.87|unknown|3.42"
    /// becomes "0.9|3.4". A non-numeric item makes double.Parse throw.
    /// </summary>
    private static string MeasurementField(string label, string value) =>
        Field(label, string.Join("|", value.Split('|').Where(item => Field("", item).Length > 0)
            .Select(item => double.Parse(item, System.Globalization.CultureInfo.InvariantCulture)
                .ToString("F1", System.Globalization.CultureInfo.InvariantCulture))));

    /// <summary>
    /// Returns an empty string for null, whitespace, "unknown" or "U" (case-insensitive). Otherwise
    /// it returns "label value unit" trimmed, so Field("", "G2V") gives "G2V" and Field("RA",
    /// "5.919", "h") gives "RA 5.919 h".
    /// </summary>
    internal static string Field(string label, string? value, string unit = "")
    {
        if (string.IsNullOrWhiteSpace(value) || value.Equals("unknown", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("U", StringComparison.OrdinalIgnoreCase)) return "";
        return $"{label} {value} {unit}".Trim();
    }

    /// <summary>
    /// Joins the non-empty fields with two spaces, and draws nothing when all of them are empty.
    /// </summary>
    private static void DrawFields(params string[] fields)
    {
        var line = string.Join("  ", fields.Where(field => field.Length > 0));
        if (line.Length > 0) ImGui.TextWrapped(line);
    }
    private static ImColor8 Color(MultipleStarCatalog.Star star)
    {
        // Stars with no color index are drawn light grey.
        if (star.Number("ci") is not { } colorIndex)
            return new ImColor8(220, 220, 220, 255);
        // For a mag_src of "T", the index is scaled before conversion, so a value of 1.0 becomes
        // 0.85.
        if (star["mag_src"] == "T") colorIndex *= 0.85;
        var rgb = KSA.Astronomical.BvToRgb(colorIndex);
        return new ImColor8(rgb.X, rgb.Y, rgb.Z, 255);
    }

    private static void DrawPlot(MultipleStarCatalog.System system)
    {
        // The layout is computed once per selection and reused on every frame until Select clears
        // it.
        var drawn = _layout ??= MultipleStarCatalog.Layout(system, true, true, ApproximatePositions);
        ImGui.Separator();
        if (_orbitError is not null)
        {
            ImGui.TextWrapped($"Could not load ORB6 orbits: {_orbitError}");
            // Clearing the task and the error lets the next Load call start the orbit file read
            // again.
            if (ImGui.Button("Retry orbit catalog load"))
            {
                _loadingOrbits = null;
                _orbitError = null;
            }
        }
        else if (_orbits is null)
            ImGui.Text("Loading ORB6 orbits...");
        else _orbitCurves ??= _orbits.Curves(system, drawn);
        var width = ImGui.GetContentRegionAvail().X;
        // Below 100 pixels of width, the plot, its notes and its zoom and pan controls are all
        // skipped.
        if (width < 100) return;
        var size = Math.Min(width, 420f);
        var origin = ImGui.GetCursorScreenPos();
        var controlSize = new float2(size, size);
        // Reserves the square in the ImGui layout so widgets drawn after it are placed below the
        // plot.
        ImGui.InvisibleButton("##MultiPlot", controlSize);
        var draw = ImGui.GetWindowDrawList();
        draw.AddRectFilled(origin, origin + controlSize, new ImColor8(12, 16, 24, 255));
        var visible = system.Members.Where(star => MultipleStarCatalog.IsPlotVisible(star,
            system.Primary, ComponentMagnitudeCutoff, ComponentVisibility, ExcludeWdsOnly, ExcludeVisual)).ToArray();
        var missing = MultipleStarCatalog.MissingPositionText(visible, drawn);
        var approximations = string.Join(", ", visible.Where(star => ApproximatePositions.Contains(star.Label)).Select(star => star.Label));
        var indicators = string.Join("\n", new[] { missing,
            approximations.Length > 0 ? $"RA/Dec Approx - {approximations}" : "" }.Where(text => text.Length > 0));
        if (indicators.Length > 0)
        {
            draw.PushClipRect(origin, origin + controlSize, true);
            draw.AddText(origin + new float2(6, 6), new ImColor8(240, 240, 240, 255), indicators);
            draw.PopClipRect();
            var indicatorHeight = ImGui.CalcTextSize(indicators).Y + 12;
            // Moves the plot square below the indicator text and shrinks it to fit. A one-line
            // note with a text height of 16 gives 28, which shifts the origin by (14, 28) and
            // shrinks a 420 plot to 392. The background was already filled at the full size.
            origin += new float2(indicatorHeight * 0.5f, indicatorHeight);
            size -= indicatorHeight;
        }
        var extent = visible.Where(star => drawn.ContainsKey(star.Label)).Select(star => drawn[star.Label])
            .Select(p => Math.Sqrt(p.East * p.East + p.North * p.North)).DefaultIfEmpty(0).Max();
        var visibleLabels = visible.Select(star => star.Label).ToHashSet(StringComparer.Ordinal);
        var curves = _orbitCurves is null
            ? [] : _orbitCurves.Where(c => visibleLabels.Contains(c.Companion)).ToArray();
        foreach (var curve in curves)
            foreach (var point in curve.Points)
                // Orbital ellipses can extend beyond the catalog's known relative
                // positions. Include sampled orbital points so every orbit is inside
                // the fitted field of view.
                extent = Math.Max(extent, Math.Sqrt(point.East * point.East + point.North * point.North));
        var pan = new MultipleStarCatalog.Offset(_panEast * extent, _panNorth * extent);
        // Returns plot-local coordinates, to which the origin is added when drawing.
        Func<MultipleStarCatalog.Offset, MultipleStarCatalog.Offset> projectPoint = point =>
        {
            var p = MultipleStarCatalog.PlotPosition(point, extent, size, _zoom, pan);
            return new MultipleStarCatalog.Offset((float)p.East, (float)p.North);
        };
        // The primary sits at offset (0, 0), so projecting that point gives where the crosshair
        // lines cross. The lines stop 12 pixels short of the plot edges.
        var center = MultipleStarCatalog.PlotPosition(new MultipleStarCatalog.Offset(0, 0), extent, size, _zoom, pan);
        var primary = origin + new float2((float)center.East, (float)center.North);
        var plotMax = origin + new float2(size, size);
        draw.PushClipRect(origin, plotMax, true);
        var crosshairColor = new ImColor8(90, 100, 115, 180);
        draw.AddLine(new float2(primary.X, origin.Y + 12), new float2(primary.X, origin.Y + size - 12), crosshairColor, 1);
        draw.AddLine(new float2(origin.X + 12, primary.Y), new float2(origin.X + size - 12, primary.Y), crosshairColor, 1);
        var projectedCurves = curves.Select(curve => (curve.Companion,
            Points: curve.Points.Select(projectPoint).ToArray())).ToArray();
        foreach (var curve in projectedCurves)
        {
            float2? previous = null;
            // Each curve is drawn as an open polyline through consecutive sampled points.
            foreach (var point in curve.Points)
            {
                var screen = origin + new float2((float)point.East, (float)point.North);
                if (previous is { } last) draw.AddLine(last, screen, new ImColor8(100, 170, 210, 150), 1);
                previous = screen;
            }
        }
        var items = new List<(MultipleStarCatalog.Star Star, float2 Position, float Radius)>();
        foreach (var star in visible)
        {
            // Stars missing from the layout are skipped, as are stars whose projected position
            // falls outside the plot square after zoom and pan.
            if (!drawn.TryGetValue(star.Label, out var offset)) continue;
            var position = MultipleStarCatalog.PlotPosition(offset, extent, size, _zoom, pan);
            if (position.East < 0 || position.East > size || position.North < 0 || position.North > size) continue;
            var p = origin + new float2((float)position.East, (float)position.North);
            var magnitude = star.Number("mag") ?? 8;
            var primaryMagnitude = system.Primary.Number("mag") ?? 8;
            var diff = magnitude - primaryMagnitude;
            // The dot size follows brightness relative to the primary, with a missing magnitude
            // counted as 8. A difference of 0 gives 5 pixels. A difference of +5 gives about 1.99
            // pixels, clamped to 2. A difference of -5 gives about 12.6 pixels, clamped to 8.
            var radius = (float)Math.Clamp(5 * Math.Pow(10, -0.08 * diff), 2, 8);
            items.Add((star, p, radius));
        }
        var points = items.Select(item =>
        {
            var size = ImGui.CalcTextSize(item.Star.Label);
            // Labels are passed in plot-local coordinates with the dot radius and text size.
            // PlaceLabels returns one placement per item, in the same order as the items.
            return new MultipleStarCatalog.PlotLabel(item.Position.X - origin.X, item.Position.Y - origin.Y, item.Radius, size.X, size.Y);
        }).ToArray();
        var placements = MultipleStarCatalog.PlaceLabels(points, size, size);
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var labelSize = ImGui.CalcTextSize(item.Star.Label);
            var labelPosition = origin + new float2(placements[i].X, placements[i].Y);
            // The leader line runs from the dot to the nearest point of the label's rectangle,
            // found by clamping the dot's centre into that rectangle.
            var anchor = new float2(
                Math.Clamp(item.Position.X, labelPosition.X, labelPosition.X + labelSize.X),
                Math.Clamp(item.Position.Y, labelPosition.Y, labelPosition.Y + labelSize.Y));
            draw.AddLine(item.Position, anchor, crosshairColor, 1);
        }
        // Dots and text are drawn after all leader lines so the lines never cover them.
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            draw.AddCircleFilled(item.Position, item.Radius, Color(item.Star));
            draw.AddText(origin + new float2(placements[i].X, placements[i].Y), new ImColor8(240, 240, 240, 255), item.Star.Label);
        }
        // There is no scale bar when PlotScaleBar returns nothing. Otherwise the bar sits near the
        // bottom-left corner with 4-pixel end ticks and its text below it, and the unit is
        // singular only for exactly 1 arcsecond.
        if (MultipleStarCatalog.PlotScaleBar(extent, size, _zoom) is (var scaleSeconds, var scalePixels))
        {
            var scaleText = $"{scaleSeconds.ToString("G", System.Globalization.CultureInfo.InvariantCulture)} {(scaleSeconds == 1 ? "arcsecond" : "arcseconds")}";
            var labelSize = ImGui.CalcTextSize(scaleText);
            var bottomLeft = origin + new float2(12, size - labelSize.Y - 22);
            var lineStart = bottomLeft + new float2(0, 4);
            var lineEnd = lineStart + new float2((float)scalePixels, 0);
            var color = new ImColor8(220, 225, 235, 255);
            draw.AddLine(lineStart, lineEnd, color, 1);
            draw.AddLine(lineStart - new float2(0, 4), lineStart + new float2(0, 4), color, 1);
            draw.AddLine(lineEnd - new float2(0, 4), lineEnd + new float2(0, 4), color, 1);
            draw.AddText(bottomLeft + new float2(0, 12), color, scaleText);
        }
        draw.PopClipRect();
        // Curve points are plot-local, so each dot is converted to plot-local before the test. The
        // test uses a tolerance of 1, and only companions that have a curve are checked.
        if (items.Any(item => projectedCurves.Any(curve => curve.Companion == item.Star.Label &&
            !MultipleStarOrbits.TouchesCurve(new MultipleStarCatalog.Offset(item.Position.X - origin.X, item.Position.Y - origin.Y),
                item.Radius, curve.Points, 1))))
            ImGui.TextWrapped("* some orbit data and observed location data disagree");
        KSA.ConsoleWidgets.BeginRow("Plot zoom");
        // The zoom and pan sliders write straight into the fields, so the new view takes effect on
        // the next frame's draw.
        KSA.ConsoleWidgets.SliderFloat("MultiPlotZoom", ref _zoom, 1f, 10f,
            $"{_zoom.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}x");
        KSA.ConsoleWidgets.EndRow();
        KSA.ConsoleWidgets.BeginRow("Pan east / west");
        KSA.ConsoleWidgets.SliderFloat("MultiPlotPanEast", ref _panEast, -1f, 1f,
            _panEast.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        KSA.ConsoleWidgets.EndRow();
        KSA.ConsoleWidgets.BeginRow("Pan north / south");
        KSA.ConsoleWidgets.SliderFloat("MultiPlotPanNorth", ref _panNorth, -1f, 1f,
            _panNorth.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        KSA.ConsoleWidgets.EndRow();
        if (ImGui.Button("Reset plot view")) ResetPlot();
    }

    public static unsafe void DrawOverlay(ImDrawListPtr draw, Camera camera, double3 center, double radius)
    {
        // The pick list is cleared on every call. While rings are off, the tab is hidden or the
        // catalog has not loaded, PickPrimary finds no targets.
        Targets.Clear();
        if (!ShowPrimaryRings || !TabVisible || _catalog is null) return;
        var filtersChanged = _cachedComponentCutoff != ComponentMagnitudeCutoff ||
               _cachedExcludeWdsOnly != ExcludeWdsOnly || _cachedExcludeVisual != ExcludeVisual;
        // First-level cache: which systems have an eligible companion. It depends only on the
        // component cutoff and the two exclusion flags.
        if (filtersChanged)
        {
            SystemsWithEligibleCompanions.Clear();
            foreach (var marker in Markers)
                if (MultipleStarCatalog.HasEligibleCompanion(_systems[marker.Id], ComponentMagnitudeCutoff,
                    ExcludeWdsOnly, ExcludeVisual)) SystemsWithEligibleCompanions.Add(marker.Id);
            _cachedComponentCutoff = ComponentMagnitudeCutoff;
            _cachedExcludeWdsOnly = ExcludeWdsOnly;
            _cachedExcludeVisual = ExcludeVisual;
        }
        // Second-level cache: the final marker list. It must also be rebuilt whenever the first
        // level changed, because it reads that set.
        if (filtersChanged || _cachedPrimaryCutoff != MagnitudeCutoff || _cachedShowBurnham != ShowBurnham || _cachedShowStruve != ShowStruve)
        {
            EligibleMarkers.Clear();
            foreach (var marker in Markers)
                if (MultipleStarCatalog.IsWithinMagnitudeCutoff(marker.Magnitude, MagnitudeCutoff) &&
                    SystemsWithEligibleCompanions.Contains(marker.Id) && MatchesIdentifierFilters(_systems[marker.Id])) EligibleMarkers.Add(marker);
            _cachedPrimaryCutoff = MagnitudeCutoff;
            _cachedShowBurnham = ShowBurnham;
            _cachedShowStruve = ShowStruve;
        }
        var observerIcrfPc = GameStarSpace.GetObserverPc(camera);
        var viewport = (ImGuiViewport*)ImGui.GetMainViewport();
        var viewportMin = viewport == null ? new float2() : viewport->Pos;
        // With no main viewport, the full display size at origin (0, 0) is used.
        var viewportSize = viewport == null ? ImGui.GetIO().DisplaySize : viewport->Size;
        // This is the viewport's centre point. For example, Pos (0,0) with size
        // 1920x1080 gives (960,540). It is the circle centre for the center-radius test.
        var viewportCenter = viewportMin + viewportSize * 0.5f;
        foreach (var m in EligibleMarkers)
        {
            var id = m.Id;
            double3 ego;
            // A game body matching the Hipparcos number gives the exact position. Otherwise the
            // catalog direction is shifted for the observer's offset using the inverse distance,
            // and stars that end up behind the observer are skipped.
            if (m.Hip > 0 && SkyCulturesRenderer.TryGetGameBodyEgo(m.Hip, camera, out var exact)) ego = exact;
            else
            {
                var shifted = GameStarSpace.Shift(m.Direction, m.InverseParsecs, observerIcrfPc, out var behindObserver);
                if (behindObserver) continue;
                ego = center + StellariumRenderer.ApplyAlignment(shifted) * radius;
            }
            // Markers outside the camera's field of view, or not visible from the camera, produce
            // neither a ring nor a target.
            if (!camera.IsPointWithinFov(ego) || !StellariumRenderer.IsVisibleFromCamera(ego)) continue;
            var p = StellariumRenderer.EgoToOverlayScreen(camera, ego);
            // The optional centre limit uses a circle around the viewport centre whose radius is
            // the given percentage of the viewport height.
            if (LimitRingsToCenter && !MultipleStarCatalog.IsWithinCenterRadius(p.X,
                p.Y, viewportCenter.X, viewportCenter.Y, viewportSize.Y, RingRadiusPercent)) continue;
            Targets.Add(new MultipleStarCatalog.Target(id, p.X, p.Y));
            // The selected system is still added as a pick target, but it gets no ring.
            if (_selected == id) continue;
            var col = new ImColor8(120, 200, 255, 190);
            // A 3-pixel dark ring is drawn under the 1-pixel blue ring so the marker stays
            // readable on bright backgrounds.
            draw.AddCircle(p, RingRadius, new ImColor8(0, 0, 0, 180), 0, 3f);
            draw.AddCircle(p, RingRadius, col, 0, 1f);
        }
    }
}
