/*
 * Tests for the deep sky feature, in two kinds: some drive a ModHarness through ImGuiHost clicks,
 * choices and typing, then read back the transcript lines and the "background" draw commands; the
 * others call the catalog, settings, visibility cache, outline loader and outline geometry
 * directly. The shipped OpenNGC catalog is parsed once per test process through a shared Lazy, and
 * those direct tests reuse it. WithBadFile edits a shipped file in place, resets the loader's
 * private statics around the test, and always writes the original text back.
 */
using System.Globalization;
using System.Reflection;
using Brutal.ImGuiApi;
using Xunit;
using static OhMyStars.DeepSkyOutlineGeometry;
using Kind = OhMyStars.DeepSkyCatalog.CatalogKind;

namespace OhMyStars.Tests;

public class DeepSkyTests
{
    private static readonly string NgcPath = ModPaths.Combine("catalogs", "OpenNGC", "database_files", "NGC.csv");
    private static readonly string OutlinePath = ModPaths.Combine("catalogs", "OpenNGC", "outlines", "outlines_stellarium.dat");
    /// <summary>
    /// The first test that touches Value parses both files, and every later test reuses that
    /// catalog; the addendum path comes from swapping the file name, so
    /// ".../database_files/NGC.csv" gives ".../database_files/addendum.csv".
    /// </summary>
    private static readonly Lazy<DeepSkyCatalog> Shipped = new(() => DeepSkyCatalog.Load(NgcPath, NgcPath.Replace("NGC.csv", "addendum.csv")));
    /// <summary>
    /// The list label the Messier-filtered search chooses adds an "M31 - " prefix to this name,
    /// while an all-catalog search chooses the bare name.
    /// </summary>
    private const string M31 = "NGC0224 / M031 - Andromeda Galaxy";

    /// <summary>
    /// Compares whole trimmed transcript lines, so "Galaxy (G)" does not match a longer line that
    /// merely contains it; ShowsStart is the prefix form.
    /// </summary>
    private static bool Shows(string text) => ImGuiHost.Transcript.Any(line => line.Trim() == text);
    private static bool ShowsStart(string text) => ImGuiHost.Transcript.Any(line => line.Trim().StartsWith(text, StringComparison.Ordinal));
    /// <summary>
    /// The camera helpers centre the viewed position at (960, 540), so a ring there within one
    /// pixel is the ring of the centred object; the radius is compared exactly, and the tests use 8
    /// for an unselected ring and 11 for the selected one.
    /// </summary>
    private static bool RingAtCentre(float r = 8) => ImGuiHost.DrawCommandsOf("background")
        .Any(c => c.Kind == "circle" && c.Radius == r && Math.Abs(c.Points[0].X - 960) < 1 && Math.Abs(c.Points[0].Y - 540) < 1);
    // Outline edges are drawn at opacity 0.8 (alpha 204), boundary lines at 0.5.
    private static List<DrawCommand> OutlineEdges() => ImGuiHost.DrawCommandsOf("background").Where(c => c.Kind == "line" && c.Color.A == 204).ToList();

    /// <summary>
    /// The type and catalog defaults put both filters back to "all", so each call searches from
    /// unfiltered settings whatever an earlier search chose.
    /// </summary>
    private static void Search(ModHarness harness, string query, string type = "Show all object types", string catalog = "All catalogs")
    {
        harness.Do(ImGuiHost.Click("Deep Sky"));
        harness.Do(ImGuiHost.Choose("DeepSkyObjectType", type));
        harness.Do(ImGuiHost.Choose("DeepSkyCatalog", catalog));
        harness.Do(ImGuiHost.Type("DeepSkySearch", query));
    }

    [Fact]
    public void SearchNarrowsByWordsTypeAndCatalogAndChoosingShowsDetails()
    {
        using var harness = new ModHarness();
        Search(harness, "andromeda", "Galaxy (G)", "Messier");
        harness.Do(ImGuiHost.Choose("DeepSkyObjects", "M31 - " + M31));
        Assert.True(Shows("[Combo] DeepSkyObjects: M31 - " + M31) && Shows("Galaxy (G)") && ShowsStart("Identifiers: NGC0224, M031, ")
            && Shows("Apparent Magnitude: 3.44") && Shows("Constellation: Andromeda"), ModHarness.Transcript);

        Search(harness, "ngc 211");
        harness.Do(ImGuiHost.Choose("DeepSkyObjects", "NGC0211"));
        Assert.True(Shows("Duplicate entry (Dup)") && Shows("Identifiers: NGC0211, NGC0203") && ShowsStart("Duplicate catalog entry:"), ModHarness.Transcript);

        // Every word must match the same entry, and no entry holds both words, so the list is
        // empty.
        Search(harness, "andromeda nebula");
        // Opening the list makes its empty-state text appear in the transcript.
        harness.Do(ImGuiHost.Click("DeepSkyObjects"));
        Assert.True(Shows("No matching objects."), ModHarness.Transcript);
    }

    [Fact]
    public void RingsFollowTypeCutoffCatalogsAndSelectionAndAreReadBackAtTheNextStart()
    {
        // The camera aims at M31's catalog position, so its ring, when drawn, is the one at the
        // screen centre.
        using (var harness = new ModHarness(ModHarness.LookingAt(0.71232, 41.2691, 10)))
        {
            Search(harness, "M 31");
            harness.Check("Show deep sky objects", true);
            // The options are expanded only when the transcript shows their header collapsed.
            if (Shows("[>] DeepSkyVisibilityOptions")) harness.Do(ImGuiHost.Click("DeepSkyVisibilityOptions"));
            harness.Check("Galaxy", true);
            // M31's magnitude is 3.44, so a galaxy cutoff of 3.4 hides its ring and a cutoff of 5
            // shows it.
            harness.Do(ImGuiHost.Set("DeepSkyMagnitudeG", 3.4f));
            Assert.False(RingAtCentre());
            harness.Do(ImGuiHost.Set("DeepSkyMagnitudeG", 5f));
            Assert.True(RingAtCentre());
            harness.Check("NGC", false);
            Assert.True(RingAtCentre()); // still a Messier object
            harness.Check("Messier", false);
            // With both NGC and Messier off, no enabled catalog lists M31.
            Assert.False(RingAtCentre());
            harness.Check("Messier", true);
            harness.Do(ImGuiHost.Choose("DeepSkyObjects", M31));
            // Choosing the object enlarges its ring from 8 to 11 and draws its name as a label.
            Assert.True(RingAtCentre(11));
            Assert.Contains(ImGuiHost.DrawCommandsOf("background"), c => c.Kind == "text" && c.Text == M31);
        }
        // The first harness's unload at the end of its using block stores the settings this one
        // reads back: highlight circles on, galaxies on at cutoff 5, NGC off (Messier was turned
        // back on).
        using (var harness = new ModHarness(ModHarness.LookingAt(0.71232, 41.2691, 10), keepSettings: true))
        {
            var settings = DeepSkyView.Settings;
            Assert.True(settings.ShowHighlightCircles && settings.Styles["G"].Enabled && !settings.Catalogs[Kind.NGC]);
            Assert.Equal(5f, settings.Styles["G"].MagnitudeCutoff);
            harness.Do(ImGuiHost.Click("Deep Sky"));
            Assert.True(RingAtCentre());
            harness.Check("Show deep sky objects", false); // the only change before this unload
        }
        // A harness without a target is enough here, since only the stored checkbox value is read.
        using (new ModHarness(keepSettings: true))
            Assert.False(DeepSkyView.Settings.ShowHighlightCircles);
    }

    [Fact]
    public void NebulaOutlineIsDrawnAndAPickerClickInsideSelectsItsObject()
    {
        // The declination -5.3897 is NGC1976's, so M42 sits at the screen centre.
        using var harness = new ModHarness(ModHarness.LookingAt(5.58791, -5.3897, 3));
        Search(harness, "andromeda");
        // M31 is selected first, so the M42 outline starts unselected at thickness 1.
        harness.Do(ImGuiHost.Choose("DeepSkyObjects", M31));
        harness.Check("Show deep sky objects", true);
        harness.Check("Show nebula outlines", true);
        var edges = OutlineEdges();
        // M42's contour has 10 points and its closed loop has one edge per point, so the count
        // also shows no M31 edge in this view.
        Assert.Equal(10, edges.Count);
        // Edges on both sides of x = 960 mean the screen centre lies inside the outline, where the
        // click lands.
        Assert.True(edges.All(e => e.Thickness == 1) && edges.Min(e => e.Points[0].X) < 960 && edges.Max(e => e.Points[0].X) > 960);
        harness.Check("Sky picker", true);
        ImGuiHost.ClickMouse(new(960, 540));
        harness.Frames(2);
        // The click inside the outline selects its object, replacing the earlier M31 selection.
        Assert.True(Shows("NGC1976 / M042 - Great Orion Nebula,Orion Nebula") && Shows("Star cluster + nebula (Cl+N)"), ModHarness.Transcript);
        Assert.All(OutlineEdges(), e => Assert.Equal(2, e.Thickness)); // the selected outline is thicker
        harness.Check("Sky picker", false);
    }

    /// <summary>The mod loads a file once per process: the loader's statics are put back as at a start
    /// (no other way leads to a fresh load) around a test run on the spoiled file.</summary>
    private static void WithBadFile(string path, string find, string replace, Type loader, string[] fields, Action<string> test)
    {
        var good = File.ReadAllText(path);
        void Forget()
        {
            // An int field goes back to -1 and any other field to null, the values the loader
            // starts from.
            foreach (var field in fields.Select(name => loader.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!))
                field.SetValue(null, field.FieldType == typeof(int) ? -1 : null);
        }
        // The test gets the original text so it can mend the file itself halfway; the finally
        // block restores the file and resets the statics again, so later tests load the real file
        // afresh.
        try { File.WriteAllText(path, good.Replace(find, replace)); Forget(); test(good); }
        finally { File.WriteAllText(path, good); Forget(); }
    }

    [Fact]
    public void MalformedCatalogShowsTheErrorAndRetryLoadsTheMendedFile() =>
        WithBadFile(NgcPath, "Name;Type;", "Name;Kind;", typeof(DeepSkyView), ["_loading", "_catalog", "_error", "_visibility"], good =>
        {
            using var harness = new ModHarness();
            harness.Do(ImGuiHost.Click("Deep Sky"));
            Assert.True(ShowsStart("OpenNGC load failed: Unexpected OpenNGC header in "), ModHarness.Transcript);
            // The file is mended before Retry, so the retry can only succeed by reading the file
            // again.
            File.WriteAllText(NgcPath, good);
            harness.Do(ImGuiHost.Click("Retry OpenNGC load"));
            harness.Do(ImGuiHost.Type("DeepSkySearch", "andromeda"));
            Assert.True(Shows("1 matching catalog entries"), ModHarness.Transcript);
        });

    [Fact]
    public void MalformedOutlineFileShowsTheErrorAndRetryLoadsTheMendedFile() =>
        WithBadFile(OutlinePath, "-5.01119 vertex", "-5.01119 vertx", typeof(DeepSkyOutlineRenderer),
            ["_loading", "_loaded", "_error", "_alignment", "_catalogMask"], good =>
        {
            using var harness = new ModHarness(ModHarness.LookingAt(5.58791, -5.3897, 3));
            harness.Do(ImGuiHost.Click("Deep Sky"));
            harness.Check("Show deep sky objects", true);
            harness.Check("Show nebula outlines", true);
            Assert.True(ShowsStart("Nebula outline load failed: ") && ImGuiHost.Transcript.Any(l => l.EndsWith(":6: unknown outline command 'vertx'.")));
            Assert.Empty(OutlineEdges());
            File.WriteAllText(OutlinePath, good);
            harness.Do(ImGuiHost.Click("Retry nebula outlines"));
            // After the retry the M42 outline's 10 edges are drawn again.
            Assert.Equal(10, OutlineEdges().Count);
        });

    [Theory]
    [InlineData("ngc 0224", null, "All", "NGC0224")]      // prefix joined with its number, zeros dropped
    [InlineData("Ngc 224 m 32", null, "All", "")]         // every term must match the same entry
    [InlineData("ngc 2112", null, "All", "")]             // a term does not run across two identifiers
    [InlineData("", "G", "Messier", "NGC0224 NGC0221 NGC0205")] // type filter; Messier number order
    [InlineData("", null, "Other", "B033 ESO056-115 M040 Mel022")]
    public void SearchMatchesTermsTypeAndCatalog(string query, string? type, string catalog, string expected) =>
        Assert.Equal(expected, string.Join(" ", Shipped.Value.Search(query, type, Enum.Parse<Kind>(catalog)).Select(e => e.Name)));

    [Fact]
    public void ShippedCatalogParsesSignedDecFallbackMagnitudeAndDistance()
    {
        var entry = Shipped.Value.Entries.ToDictionary(e => e.Name);
        // NGC1976's declination is negative and must keep its sign; it is compared to four decimal
        // places.
        Assert.Equal(-5.3897, entry["NGC1976"].DecDegrees!.Value, 4);
        // IC0434 has no visual magnitude, so the B-band value is shown with a note.
        Assert.Equal("Apparent Magnitude: 11.00 (B-band; visual unavailable)", entry["IC0434"].DisplayDetails.ApparentMagnitude);
        // The distance comes from the catalog's parallax and is formatted with a thousands
        // separator.
        Assert.Equal("Distance: 2,277.628 light years (from catalog parallax)", entry["NGC0225"].DisplayDetails.Distance);
    }

    [Theory]
    [InlineData(";Type:1|", ";;Type:1|", false, "NGC.csv:2, got 33.")]
    [InlineData(";OCl;", ";Cl;", false, "NGC.csv:2: Invalid OpenNGC name/type")]
    [InlineData("00:43:36.38", "00:43:3x.38", false, "NGC.csv:2: Invalid OpenNGC coordinate")]
    [InlineData("00:43:36.38", "24:00:00.00", false, "NGC.csv:2: Out-of-range OpenNGC coordinate")]
    [InlineData(";7.00;", ";7,00;", false, "NGC.csv:2: Invalid OpenNGC magnitude")]
    [InlineData("", "", true, "addendum.csv:2: Duplicate OpenNGC name 'NGC0225'.")]
    public void MalformedCatalogRecordsFailTheLoadWithFileAndLine(string find, string replace, bool duplicateInAddendum, string message)
    {
        var lines = File.ReadAllLines(NgcPath);
        var row = lines.Single(line => line.StartsWith("NGC0225;"));
        var dir = Directory.CreateTempSubdirectory().FullName;
        string ngc = Path.Combine(dir, "NGC.csv"), addendum = Path.Combine(dir, "addendum.csv");
        // The empty find string of the duplicate case is skipped because string.Replace throws on
        // an empty oldValue.
        File.WriteAllText(ngc, find.Length > 0 ? $"{lines[0]}\n{row}\n".Replace(find, replace) : $"{lines[0]}\n{row}\n");
        File.WriteAllText(addendum, lines[0] + "\n" + (duplicateInAddendum ? row + "\n" : ""));
        // Only a substring of the message is checked, so the file path in front of ":2" does not
        // matter.
        try { Assert.Contains(message, Assert.Throws<InvalidDataException>(() => DeepSkyCatalog.Load(ngc, addendum)).Message); }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void VisibilityFollowsEachSettingAndTheCacheRebuildsOnEachChange()
    {
        var settings = new DeepSkySettings();
        var cache = new DeepSkyVisibilityCache(Shipped.Value);
        // IsVisible is the direct test and GetEntries the cached one, and both must give the same
        // names in catalog order.
        void Expect(string names)
        {
            Assert.Equal(names, string.Join(" ", Shipped.Value.Entries.Where(settings.IsVisible).Select(e => e.Name)));
            Assert.Equal(names, string.Join(" ", cache.GetEntries(settings).Select(e => e.Name)));
        }
        // Default settings show no entry.
        Expect("");
        (settings.Styles["G"].Enabled, settings.Styles["G"].MagnitudeCutoff) = (true, 3.44f); // the cutoff is included
        Expect("NGC0224 ESO056-115");
        // Unchanged settings give back the same cached list instance.
        Assert.Same(cache.GetEntries(settings), cache.GetEntries(settings));
        // Lowering the cutoff below M31's 3.44 drops it and keeps ESO056-115.
        settings.Styles["G"].MagnitudeCutoff = 3.43f;
        Expect("ESO056-115");
        (settings.Styles["G"].Enabled, settings.Styles["Cl+N"].Enabled) = (false, true); // NGC1977 has no magnitude
        Expect("NGC1976 NGC1977");
        settings.IncludeUnknownMagnitude = false;
        // Turning off unknown magnitudes drops NGC1977, which has none.
        Expect("NGC1976");
        settings.Catalogs[Kind.NGC] = false; // M42 is still a Messier object
        Expect("NGC1976");
        settings.Catalogs[Kind.Messier] = false;
        Expect("");
        settings.Styles["Dup"].Enabled = settings.Styles["NonEx"].Enabled = settings.Catalogs[Kind.NGC] = settings.Catalogs[Kind.IC] = true;
        Expect("NGC1976"); // duplicate and nonexistent entries never show
    }

    [Fact]
    public void SettingsRoundTripInAnyCultureAndBadValuesFallBackOrClamp()
    {
        var culture = CultureInfo.CurrentCulture;
        var settings = new DeepSkySettings { ShowHighlightCircles = true, IncludeUnknownMagnitude = false };
        (settings.Styles["PN"].Enabled, settings.Styles["PN"].MagnitudeCutoff, settings.Catalogs[Kind.Other]) = (true, 9.75f, false);
        try
        {
            // German formatting writes decimals with a comma, so a culture-dependent number format
            // would break the round trip.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var lines = settings.Serialize().ToList();
            // Serialize gives "key=value" lines; splitting them on '=' rebuilds the dictionary
            // that Read takes.
            Assert.Equal(lines, DeepSkySettings.Read(lines.Select(l => l.Split('=')).ToDictionary(p => p[0], p => p[1])).Serialize());
        }
        finally { CultureInfo.CurrentCulture = culture; }

        var read = DeepSkySettings.Read(new Dictionary<string, string> { ["DeepSkyType_G_Enabled"] = "True", ["DeepSkyType_G_Magnitude"] = "99",
            ["DeepSkyType_OCl_Magnitude"] = "NaN", ["DeepSkyCatalog_IC"] = "False", ["DeepSkyShowNebulaOutlines"] = "yes" });
        // "99" is clamped to the maximum cutoff of 25, and "NaN" falls back to the default cutoff
        // of 12 for the disabled OCl type.
        Assert.Equal((true, 25f, false, 12f), (read.Styles["G"].Enabled, read.Styles["G"].MagnitudeCutoff, read.Styles["OCl"].Enabled, read.Styles["OCl"].MagnitudeCutoff));
        // A missing NGC key keeps its default of true, and "yes" is not a boolean, so outlines
        // read as off.
        Assert.Equal((false, true, false), (read.Catalogs[Kind.IC], read.Catalogs[Kind.NGC], read.ShowNebulaOutlines));
    }

    [Fact]
    public void ShippedOutlinesMatchTheirObjectsByIdentifierAndDropTheClosingVertex()
    {
        var outlines = DeepSkyOutlines.Load(OutlinePath, Shipped.Value);
        // Contours keep file order, and the point counts already omit each contour's repeated
        // closing vertex.
        Assert.Equal(["M42 NGC1976 10", "M31 NGC0224 16"], outlines.Contours.Select(c => $"{c.SourceName} {c.Entry.Name} {c.Points.Length}"));
        // Sh2-276 has no catalog entry, so it is listed as unmatched but still counted among the
        // three source contours.
        Assert.Equal("Sh2-276 of 3", string.Join(",", outlines.UnmatchedNames) + " of " + outlines.SourceContourCount);
    }

    [Theory]
    [InlineData("5.6 -5.0 vertex", "24 -5.0 vertex", ":2: invalid outline coordinate.")]
    [InlineData("5.6 -5.0 vertex", "5.6 -5.0 start X", ":2: invalid or nested outline start.")]
    [InlineData("5.5 -4.9 start M42", "5.5 -4.9 vertex", ":1: outline vertex/end without start.")]
    [InlineData("5.5 -4.9 end", "5.5 -5.9 end", ":4: outline must be a closed polygon")]
    [InlineData("5.5 -4.9 end", "", ": incomplete or empty outline catalog.")]
    public void MalformedOutlinesFailTheLoadWithTheLine(string find, string replace, string message)
    {
        var path = Path.GetTempFileName();
        // Four lines: a start, two vertices, and an end back at the start point that closes the
        // polygon; each case breaks one line, and the message begins with the path and the line
        // number.
        File.WriteAllText(path, "5.5 -4.9 start M42\n5.6 -5.0 vertex\n5.5 -5.8 vertex\n5.5 -4.9 end\n".Replace(find, replace));
        try { Assert.StartsWith(path + message, Assert.Throws<InvalidDataException>(() => DeepSkyOutlines.Load(path, Shipped.Value)).Message); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ClipSegmentCutsAtTheViewSidesAndTheCameraPlane()
    {
        // The third coordinate is positive in front of the camera; visible x lies within ±w, so
        // x(t) = -2 + 4t is visible from t = 0.25 to t = 0.75.
        Assert.True(ClipSegment(new(-2, 0, 1), new(2, 0, 1), out var start, out var end) && (start, end) == (0.25, 0.75));
        // The third coordinate falls from 1 to -1 and reaches the camera plane at t = 0.5; the
        // tolerance allows a cut just short of that plane.
        Assert.True(ClipSegment(new(0, 0, 1), new(0, 0, -1), out start, out end) && start == 0 && Math.Abs(end - 0.5) < 1e-6);
        // The whole segment lies right of the view, so nothing is left after clipping.
        Assert.False(ClipSegment(new(2, 0, 1), new(3, 0, 1), out _, out _));
    }

    private static readonly ClipPoint[] Square = [new(-0.5, -0.5, 1), new(0.5, -0.5, 1), new(0.5, 0.5, 1), new(-0.5, 0.5, 1)];
    // Its far edge is behind the camera: in view it covers NDC y >= -0.5, widening upward.
    private static readonly ClipPoint[] HalfBehind = [new(-0.5, -0.5, 1), new(0.5, -0.5, 1), new(0.5, 0.5, -0.5), new(-0.5, 0.5, -0.5)];

    [Theory]
    [InlineData(false, 0, 0, true)]
    [InlineData(false, 0.5, 0, true)] // on an edge
    [InlineData(false, 0.7, 0, false)]
    [InlineData(true, 0, 0.9, true)]  // inside only once clipped at the camera plane
    public void ContainsTestsThePolygonClippedToTheView(bool halfBehind, double x, double y, bool inside) =>
        Assert.Equal(inside, Contains(halfBehind ? HalfBehind : Square, new(x, y), [], [], out _));

    [Fact]
    public void PickPrefersTheHeldRingThenTheSmallestContainingOutline()
    {
        ClipPoint[] big = [new(-3, -3, 1), new(3, -3, 1), new(3, 3, 1), new(-3, 3, 1)];
        Target[] targets = [new(5, big), new(9, Square)];
        // At the origin both outlines contain the point and the smaller square (9) wins; at x =
        // 0.8 only the big one (5) does; a held ring (3) is returned even though both outlines
        // contain the point.
        Assert.Equal(new long?[] { 9, 5, 3 }, [Pick(null, targets, new(0, 0), [], []), Pick(null, targets, new(0.8, 0), [], []), Pick(3, targets, new(0, 0), [], [])]);
    }
}
