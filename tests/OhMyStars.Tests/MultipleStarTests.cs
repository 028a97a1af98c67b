/*
 * Tests the curated multiple-star catalog, the ORB6 orbit loader, the layout and plot helpers, and
 * the "Multi" view driven through ModHarness. Catalog rows are built by column name against the
 * shipped oms_catalog.csv header. UI checks read the ImGui transcript and draw commands: rings are
 * background circles in one colour, and plot stars are filled circles. The loaded catalogs live in
 * private statics, so ForgetCatalogs resets them by reflection. The malformed-file test restores
 * the real files in finally, before later tests read them.
 */
using System.Reflection;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using Xunit;
using static OhMyStars.MultipleStarCatalog;

namespace OhMyStars.Tests;

public class MultipleStarTests
{
    /// <summary>
    /// A is the primary (role P, label A) of system 1 at RA 7 h, Dec 0. B is its companion with no
    /// coordinates. Tests append pairs to B to override its fields.
    /// </summary>
    private const string A = "oms_id=1;system_id=1;primary_oms_id=1;component=P;component_label=A;ra=7;dec=0";
    private const string B = "oms_id=2;system_id=1;primary_oms_id=1;component=C;component_label=B";
    /// <summary>
    /// Row fills values in this header's order, so the rows built here match whatever columns the
    /// shipped catalog has.
    /// </summary>
    private static readonly string[] Header = File.ReadLines(ModPaths.Combine("catalogs", "oms_catalog.csv")).First().Split(',');

    /// <summary>
    /// GetTempFileName creates the file, and it is not deleted afterwards.
    /// </summary>
    private static string Temp(params string[] lines) { var path = Path.GetTempFileName(); File.WriteAllLines(path, lines); return path; }

    /// <summary>A catalog row from "column=value;…" pairs (the last wins); other columns are blank.</summary>
    private static string Row(string pairs)
    {
        var values = new Dictionary<string, string>();
        // Each pair splits at its first '='. A repeated key overwrites the earlier one, so B +
        // ";oms_id=1" gives oms_id 1. A pair with no '=' gets IndexOf -1 and the range throws.
        foreach (var pair in pairs.Split(';')) values[pair[..pair.IndexOf('=')]] = pair[(pair.IndexOf('=') + 1)..];
        // Only header columns are emitted, so a key that is not in the header is silently dropped.
        return string.Join(",", Header.Select(column => values.GetValueOrDefault(column, "")));
    }

    private static string Catalog(params string[] rows) => Temp([string.Join(",", Header), .. rows.Select(Row)]);

    /// <summary>
    /// The leading ';' lets the result be appended to a pairs string. Several measures go in one
    /// string, separated by '|'.
    /// </summary>
    private static string Measure(string relationships, string theta, string rho, string year, string line) =>
        $";relationships={relationships};theta_deg={theta};rho_arcsec={rho};measurement_year={year};wds_source_line={line}";

    /// <summary>
    /// Each axis is checked separately against the tolerance.
    /// </summary>
    private static void Near(Offset expected, Offset actual, double tolerance = 1e-9) =>
        Assert.True(Math.Abs(actual.East - expected.East) <= tolerance && Math.Abs(actual.North - expected.North) <= tolerance, $"{expected} != {actual}");

    private static string T => ModHarness.Transcript;
    private static string[] Texts => ImGuiHost.DrawCommands.Where(c => c.Text is not null).Select(c => c.Text!).ToArray();
    private static DrawCommand[] Rings => ImGuiHost.DrawCommandsOf("background").Where(c => c.Kind == "circle" && c.ToString().Contains("#78C8FFBE")).ToArray();
    private static string[] Plot => ImGuiHost.DrawCommands.Where(c => c.Kind == "circle-filled").Select(c => c.ToString()).ToArray();

    /// <summary>Selects a star as the picker does, from a cleared selection, with the Multi display shown.</summary>
    private static void Select(ModHarness h, long id)
    {
        h.Do(ImGuiHost.Click("Multi"));
        // Clearing to 0 and running a frame before the real id means each call starts from an
        // empty selection, even when the id repeats.
        OhMyStarsWindow.SetSelectedOmsStar(0);
        h.Frames();
        OhMyStarsWindow.SetSelectedOmsStar(id);
        h.Settle();
    }

    private static void Open(ModHarness h, string arrow)
    {
        h.Frames();
        // A section is clicked only when it shows a closed arrow "[>]", so a section that is
        // already open stays open.
        if (T.Contains("[>] " + arrow)) h.Do(ImGuiHost.Click(arrow));
    }

    [Fact]
    public void SystemViewOfASelectedCompanionWithOrbitPlotAndControls()
    {
        using var h = new ModHarness(ModHarness.LookingAt(7.576631, 31.888278));
        Select(h, 3685003); // YY Gem, Castor C
        Open(h, "MultiCatalogIds");
        foreach (var line in new[] { "Castor  Σ 1110  WDS 07346+3153", "HIP: 36850", "F. Struve: Σ 1110",
                     "RA 7.577 h / Dec 31.888 deg", "*B / A>B", "C / A>C" })
            Assert.Contains(line, T);
        // The ORB6 orbit of Castor AB: 128 segments.
        Assert.Equal(128, ImGuiHost.DrawCommands.Count(c => c.Kind == "line" && c.ToString().Contains("#64AAD296")));
        Assert.Contains("100 arcseconds", Texts);
        // The plot is snapshotted, zoom and pan must change it, and Reset must restore exactly the
        // same circles.
        var plot = Plot;
        h.Do(ImGuiHost.Set("MultiPlotZoom", 3));
        h.Do(ImGuiHost.Set("MultiPlotPanEast", 0.5f));
        Assert.NotEqual(plot, Plot);
        h.Do(ImGuiHost.Click("Reset plot view"));
        Assert.Equal(plot, Plot);
        h.Do(ImGuiHost.Click("Spectral"));
        Assert.Contains("M: 2,400 - 3,700 K, red", T);
        // Each page's Back leads back to the plot view, which is confirmed by the Reset button
        // reappearing.
        h.Do(ImGuiHost.Click("Back##SpectralLegend"));
        h.Do(ImGuiHost.Click("? Information"));
        Assert.Contains("Multiple star systems are very common!", T);
        h.Do(ImGuiHost.Click("Back"));
        Assert.Contains("[Button] Reset plot view", T);
    }

    [Theory]
    [InlineData(95947, "RA/Dec Approx - B")] // Albireo B: RA/Dec only
    [InlineData(101769, "Not Shown - B")] // β Del B: neither RA/Dec nor a measure
    [InlineData(32349, "The selected star has no recorded companions.")] // Sirius
    public void PlotNotesSayHowOrWhetherComponentsArePlaced(long id, string note)
    {
        using var h = new ModHarness();
        Select(h, id);
        // The note may be a transcript line or draw-list text, so both are searched.
        Assert.Contains(note, T + "\n" + string.Join("\n", Texts));
    }

    [Fact]
    public void CheckingADimComponentPlotsIt()
    {
        using var h = new ModHarness();
        Select(h, 71683); // α Cen; Proxima (C) is 11.13
        Assert.Contains("Fainter than apparent magnitude 11.00 (check to plot)", T);
        // Proxima's 11.13 is over the 11.00 cutoff, so its "C" label is not drawn until its
        // checkbox is ticked.
        Assert.DoesNotContain("C", Texts);
        h.Check("MultiVisible70890", true);
        Assert.Contains("C", Texts);
    }

    [Fact]
    public void RingsSkipTheSelectedSystemArePickableAndFiltersAreReadBack()
    {
        // The first scope changes the settings, and the second reloads with keepSettings to show
        // they were saved.
        using (var h = new ModHarness(ModHarness.LookingAt(20.6, 20)))
        {
            Select(h, 32349);
            h.Check("Highlight multi star systems", true);
            Assert.Equal(4, Rings.Length); // 70 Oph, Albireo, β Del, δ Equ
            Open(h, "MultiFilters");
            h.Check("Limit highlights to center radius", true);
            Assert.Equal(2, Rings.Length); // 25 % of the height keeps β Del and δ Equ
            // A 10 % radius leaves the single ring of β Del.
            h.Do(ImGuiHost.Set("MultiHighlightRadius", 10));
            var ring = Assert.Single(Rings);
            h.Check("Sky picker", true);
            // The click lands on the ring's first point, and the frames after it let the picker
            // act.
            ImGuiHost.ClickMouse(ring.Points[0]);
            h.Frames(2);
            h.Check("Sky picker", false);
            Assert.Contains("Rotanev  β 151  WDS 20375+1436", T);
            // The picked system becomes the selection, and the selected system gets no ring.
            Assert.Empty(Rings);
        }
        // The restored settings are read back from the view's statics.
        using (new ModHarness(keepSettings: true))
            Assert.True(MultipleStarView.ShowPrimaryRings && MultipleStarView.LimitRingsToCenter && MultipleStarView.RingRadiusPercent == 10f);
    }

    [Theory]
    [InlineData("Show Burnham", null, 1)] // β Del (BU 151)
    [InlineData("Show F. Struve / O. Struve", null, 2)] // 70 Oph, δ Equ
    [InlineData("Exclude WDS-only entries", null, 1)] // Albireo
    [InlineData("MultiMagnitudeCutoff", "4.3", 3)] // δ Equ is 4.49
    [InlineData("MultiComponentMagnitudeCutoff", "5", 2)] // Albireo B is 5.12, 70 Oph B 6.17
    public void EachFilterChangesTheRings(string filter, string? value, int rings)
    {
        using var h = new ModHarness(ModHarness.LookingAt(20.6, 20));
        Select(h, 32349);
        h.Check("Highlight multi star systems", true);
        Open(h, "MultiFilters");
        if (value is null) h.Check(filter, true);
        else h.Do(ImGuiHost.Set(filter, value));
        // Starting from the 4 rings around RA 20.6 h, Dec 20°, each filter alone leaves the given
        // count.
        Assert.Equal(rings, Rings.Length);
    }

    /// <summary>Forgets the loaded catalogs (private statics) as at a new start. A second copy of
    /// the mod in this process would unsettle the Harmony patching of later tests.</summary>
    private static void ForgetCatalogs()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        // Setting _value to null makes the next access to OmsCatalog load the catalog again.
        typeof(OmsCatalog).GetField("_value", Private)!.SetValue(null, null);
        foreach (var name in new[] { "_loading", "_catalog", "_error", "_loadingOrbits", "_orbits", "_orbitError", "_orbitCurves" })
            typeof(MultipleStarView).GetField(name, Private)!.SetValue(null, null);
        // Markers is cleared through its own Clear method found by reflection, because its type is
        // not named here.
        var markers = typeof(MultipleStarView).GetField("Markers", Private)!.GetValue(null)!;
        markers.GetType().GetMethod("Clear")!.Invoke(markers, null);
    }

    [Fact]
    public void MalformedCatalogRetriesAndBadOrbitsLeaveAPlotWithoutCurves()
    {
        var (catalog, orbits) = (ModPaths.Combine("catalogs", "oms_catalog.csv"), ModPaths.Combine("catalogs", "orb6orbits.txt"));
        // The real file contents are kept so finally can put them back.
        var (goodCatalog, goodOrbits) = (File.ReadAllText(catalog), File.ReadAllText(orbits));
        using var h = new ModHarness(ModHarness.LookingAt(7.576631, 31.888278));
        Select(h, 0);
        try
        {
            // Renaming the header column hip to hipx makes the reload fail with a missing-'hip'
            // error.
            File.WriteAllText(catalog, goodCatalog.Replace(",hip,", ",hipx,"));
            File.WriteAllText(orbits, "no records\n");
            // With the caches forgotten, Settle's frames reload both files and show the errors.
            ForgetCatalogs();
            h.Settle();
            Assert.Contains("Could not load curated catalog: Curated catalog is missing 'hip'.", T);
            File.WriteAllText(catalog, goodCatalog);
            h.Do(ImGuiHost.Click("Retry catalog load"));
            Select(h, 36850);
            Assert.Contains("Castor", T);
            Assert.Contains("Could not load ORB6 orbits: ORB6 catalog contains no recognizable records.", T);
            // Castor's catalog loaded but its orbits did not, so the plot shows three components
            // and no curve colour.
            Assert.Equal(3, Plot.Length); // A, B and C, without the orbit
            Assert.DoesNotContain(ImGuiHost.DrawCommands, c => c.ToString().Contains("#64AAD296"));
        }
        finally
        {
            // Later tests read these same files, so both are restored and the caches forgotten
            // again.
            File.WriteAllText(catalog, goodCatalog);
            File.WriteAllText(orbits, goodOrbits);
            ForgetCatalogs();
        }
    }

    /// <summary>
    /// Each row overrides B. oms_id 1 collides with A. primary_oms_id "01" is rejected. System 3
    /// has no primary. Label A repeats the primary's. Role X is neither P nor C. Two thetas go with
    /// one relationship. "AB" lacks '&gt;'. NaN is not accepted as a number.
    /// </summary>
    [Theory]
    [InlineData(B + ";oms_id=1", "Invalid or duplicate OMS ID.")]
    [InlineData(B + ";primary_oms_id=01", "Invalid group for OMS 2.")]
    [InlineData(B + ";system_id=3;primary_oms_id=3", "Missing primary OMS 3.")]
    [InlineData(B + ";component_label=A", "Invalid primary/component labels in OMS system 1.")]
    [InlineData(B + ";component=X", "Invalid component role for OMS 2.")]
    [InlineData(B + ";relationships=A>B;theta_deg=1|2;rho_arcsec=1;measurement_year=;wds_source_line=1", "Misaligned measurements for OMS 2.")]
    [InlineData(B + ";relationships=AB;theta_deg=1;rho_arcsec=1;measurement_year=;wds_source_line=1", "Invalid relationship for OMS 2.")]
    [InlineData(B + ";mag=NaN", "Invalid catalog numeric value 'NaN'.")]
    public void CatalogRowsBreakingTheRulesFailTheLoad(string row, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Load(Catalog(A, row))).Message);

    [Fact]
    public void LoadErrorsNameTheLineOfTheBadRow()
    {
        var good = Catalog(A, B);
        Assert.Equal("Incorrect catalog field count at line 4.",
            Assert.Throws<InvalidDataException>(() => Load(Temp([.. File.ReadAllLines(good), "3,1,1"]))).Message);
        var review = Temp("primary_oms_id,wds_id,name", "1,,Castor", "1,,Castor");
        Assert.Equal("Invalid or duplicate definitively-correct primary at line 3.",
            Assert.Throws<InvalidDataException>(() => Load(good, review)).Message);
    }

    [Fact]
    public void LayoutChainsMeasuresNewestFirstThenUsesCoordinates()
    {
        // Traced as: B's newer 2020 measure is theta 90°, rho 2, giving east 2. C is B plus 1
        // north. D is placed from RA/Dec, 0.001 h × 15 × 3600 = 54″ east. E is D plus 1 south. F
        // is 3 west of the primary.
        var system = Load(Catalog(A,
            B + ";oms_id=3;component_label=C" + Measure("B>C", "0", "1", "2020", "1"),
            B + Measure("A>B|A>B", "10|90", "5|2", "2000|2020", "2|3"),
            B + ";oms_id=4;component_label=D;ra=7.001;dec=0",
            B + ";oms_id=5;component_label=E" + Measure("D>E", "180", "1", "2020", "4"),
            B + ";oms_id=6;component_label=F" + Measure("AB>F", "270", "3", "", "5"))).Systems.Single();
        var approximate = new HashSet<string>();
        var layout = Layout(system, true, true, approximate);
        Near(new(2, 0), layout["B"]);
        Near(new(2, 1), layout["C"]);
        Near(new(54, 0), layout["D"]); // 0.001 h of RA on the equator
        Near(new(54, -1), layout["E"]);
        Near(new(-3, 0), layout["F"]); // group "AB" resolves to the primary
        // D and E end up in approximate because D came from coordinates and E is placed off D.
        Assert.Equal(new[] { "D", "E" }, approximate.Order());
        // With the default arguments, D's coordinates are not used and D gets no position.
        Assert.False(Layout(system).ContainsKey("D"));
    }

    [Fact]
    public void ExcludingVisualKeepsWdsOnlyCompanionsAndTheCentreRadiusIsClamped()
    {
        var mizar = OmsCatalog.Value.Systems.Single(s => s.Primary.Id == 65378);
        Assert.True(HasEligibleCompanion(mizar, 11, excludeVisual: true)); // WDS-only B
        Assert.False(HasEligibleCompanion(mizar, 11, true, true));
        // The point is 541 px from centre (960, 540). 80 % is clamped to half of the 1080 px
        // height, which is 540 px, so the point falls outside.
        Assert.False(IsWithinCenterRadius(1501, 540, 960, 540, 1080, 80)); // clamped to 50 %
    }

    [Fact]
    public void LabelsAvoidLabelsAndStarsInsideThePlot()
    {
        PlotLabel[] stars = [new(100, 100, 5, 20, 14), new(108, 100, 5, 20, 14), new(197, 190, 3, 20, 14)];
        // The first two stars are 8 px apart, so their labels compete for room. The third sits
        // near the corner of the 200×200 plot, so its label must move inward.
        var boxes = PlaceLabels(stars, 200, 200).Select((p, i) => (p.X, p.Y, W: stars[i].Width, H: stars[i].Height)).ToArray();
        static bool Overlap((float X, float Y, float W, float H) a, (float X, float Y, float W, float H) b) =>
            a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H;
        for (var i = 0; i < boxes.Length; i++)
        {
            // Every label stays inside a 2 px margin.
            Assert.True(boxes[i].X >= 2 && boxes[i].Y >= 2 && boxes[i].X + boxes[i].W <= 198 && boxes[i].Y + boxes[i].H <= 198);
            Assert.DoesNotContain(stars, s => Overlap(boxes[i], (s.X - s.Radius, s.Y - s.Radius, 2 * s.Radius, 2 * s.Radius)));
            Assert.DoesNotContain(boxes.Where((_, j) => j != i), other => Overlap(boxes[i], other));
        }
    }

    [Fact]
    public void OrbitFileKeepsSupportedUniquePairsAndRejectsBadFiles()
    {
        static string Orb(string name, string axis = "2", string unit = "a", string e = "0.5", string grade = "2", string equinox = "2000")
        {
            // A blank 245-character fixed-width record, with each field copied in at its
            // zero-based column.
            var line = new string(' ', 245).ToCharArray();
            foreach (var (at, text) in new[] { (19, "07346+3153"), (30, name), (80, "100"), (105, axis), (114, unit), (125, "30"),
                         (143, "40"), (162, "2000.0"), (187, e), (205, "50"), (223, equinox), (233, grade), (237, "Ref2000a") })
                text.CopyTo(0, line, at, text.Length);
            return new string(line);
        }
        var loaded = MultipleStarOrbits.Load(Temp("header", Orb("STF1110AB"), Orb("HU  12Aa1,2", axis: "150", unit: "m"),
            Orb("STF   1BC"), Orb("STF   2BC"), Orb("STF   3AC", grade: "6"),
            Orb("STF   4AD", equinox: "1950"), Orb("STF   5AE", e: "1.0")));
        // Of the seven records, two are kept: A–B at axis 2, and Aa1–Aa2, where unit "m" scales
        // 150 to 0.15. Both B–C records repeat one pair and neither is kept. Grade 6, equinox 1950
        // and e = 1.0 are all left out.
        Assert.Equal(new[] { ("A", "B", 2.0), ("Aa1", "Aa2", 0.15) }, loaded.Orbits.Select(o => (o.Reference, o.Companion, Math.Round(o.Axis, 6))));
        // With no header line, the truncated line is record 1.
        Assert.Equal("Truncated ORB6 record 1.", Assert.Throws<InvalidDataException>(() => MultipleStarOrbits.Load(Temp(Orb("STF1110AB")[..200]))).Message);
        Assert.Throws<InvalidDataException>(() => MultipleStarOrbits.Load(Temp("no records")));
    }

    [Fact]
    public void OrbitSamplingAndCurveTouching()
    {
        var orbit = new MultipleStarOrbits.Orbit("w", "A", "B", 2, 0.5, 0, 0, 0, 1, "");
        var points = MultipleStarOrbits.Sample(orbit, new Offset(1, 1));
        // 128 segments need 129 points, and the closing point repeats the first.
        Assert.Equal(129, points.Length);
        Near(points[0], points[^1]);
        Near(new(1, 2), points[0]); // periastron a(1 - e) to the north
        Near(new(1 + Math.Sqrt(3), 0), points[32]); // E = 90°: b to the east, ae to the south
        Near(new(1, -2), points[64]); // apastron
        // Node 90 turns the periastron from north to east.
        Near(new(2, 1), MultipleStarOrbits.Sample(orbit with { Node = 90 }, new Offset(1, 1))[0]);
        Offset[] segment = [new(0, 0), new(10, 0)];
        // A threshold between 2.4 and 2.6 for a radius of 2 matches radius plus half the line
        // width.
        Assert.True(MultipleStarOrbits.TouchesCurve(new(5, 2.4), 2, segment)); // radius plus half the line
        Assert.False(MultipleStarOrbits.TouchesCurve(new(5, 2.6), 2, segment));
        // (13, 0) lies on the segment's line but 3 past its end, so distance is measured to the
        // segment and not to the infinite line.
        Assert.False(MultipleStarOrbits.TouchesCurve(new(13, 0), 2, segment));
    }

    [Fact]
    public void PlotScaleAndOrientation()
    {
        // Extent 10″ in 400 px: (200 - 36) / 10 = 16.4 px per arcsecond.
        var (seconds, pixels) = PlotScaleBar(10, 400, 1)!.Value;
        Assert.Equal(10, seconds);
        Assert.InRange(pixels, 163.999, 164.001);
        // At 16.4 px per arcsecond, 1″ east and 1″ north both subtract from the centre 200: east
        // plots to the left and north plots up.
        Near(new(183.6, 183.6), PlotPosition(new(1, 1), 10, 400, 1, default), 1e-6);
        // Zoom 2 doubles the scale to 32.8. Panning 1″ east cancels the east offset (x = 200), and
        // north gives 200 - 32.8 = 167.2.
        Near(new(200, 167.2), PlotPosition(new(1, 1), 10, 400, 2, new Offset(1, 0)), 1e-6);
    }

    [Theory]
    [InlineData("proper=Castor;stf=STF1110;bu=9;wds_id=07346+3153", true, "Castor|Σ 1110|WDS 07346+3153")]
    [InlineData("stt=535;wds_id=21145+1000", false, "STT 535|WDS 21145+1000")]
    [InlineData("oms_id=7;hd=200790", false, "HD 200790")]
    [InlineData("oms_id=7;proper=U", false, "OMS 7")]
    public void HeadingPrefersNameDiscovererWdsThenNumbers(string pairs, bool symbols, string heading)
    {
        // Maps each column name to its index so Star can read the row's fields by name.
        var columns = Header.Select((name, index) => (name, index)).ToDictionary(p => p.name, p => p.index);
        // With symbols, STF prints as "Σ 1110" and BU is not shown. Without them, STT prints as
        // "STT 535". In the last case proper=U does not appear and the OMS id is used.
        Assert.Equal(heading.Split('|'), StarDesignations.PrimaryHeading(new Star(Row(pairs).Split(','), columns), symbols));
    }
}
