/*
 * Builds tiny star catalogs as CSV files in a per-test temp folder and runs the star binary
 * generator on them, through both its direct calls and its background jobs. Background jobs are
 * started through Run, which polls the static IsRunning flag until the job ends. ReadBinary reads
 * back the game layout: an int count, a float scale, then 20 bytes per star. The sister identity
 * records are read back with StarIdentityFile. Generator status and Program.StarTechnique are
 * static, so Dispose clears the technique, and the assembly-wide attribute in ModHarness runs
 * tests one at a time.
 */
using Brutal.ImGuiApi;
using KSA;
using Xunit;

namespace OhMyStars.Tests;

/// <summary>The star binary generator's public calls on small catalogs written to a temp folder.</summary>
public sealed class GeneratorTests : IDisposable
{
    // HYG-style rows: Sol (dropped and re-added last), three stars brighter than the default 8.795
    // cutoff (Eta Ori named by Bayer + con), Proxima (too faint), a row without magnitude.
    private static readonly string[] Hyg =
    [
        "id,hip,proper,bayer,con,ra,dec,dist,mag,absmag,ci",
        "0,,Sol,,,0,0,0,-26.7,4.85,0.656",
        "32263,32349,Sirius,Alp,CMa,6.752481,-16.716116,2.6371,-1.44,1.454,0.009",
        "27919,27989,Betelgeuse,Alp,Ori,5.919529,7.407063,152.6718,0.45,-5.469,1.5",
        "25223,25281,,Eta,Ori,5.407950,-2.397146,276.2431,3.35,-3.857,-0.17",
        "70667,70890,Proxima Centauri,,Cen,14.495985,-62.679485,1.2959,11.01,15.447,1.807",
        "119614,,,,,1.0,1.0,10,,,",
    ];

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and the fixed
    /// file names used below never collide between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("oms-generator-").FullName;

    /// <summary>
    /// Load stores the technique in a static, so clearing it keeps one test's loaded stars out of
    /// the next. The recursive delete also removes subfolders such as "sub" and "out".
    /// </summary>
    public void Dispose() { Program.StarTechnique = null; Directory.Delete(_dir, true); }

    private string Write(string name, params string[] lines)
    {
        var path = Path.Combine(_dir, name);
        // Creating the parent first lets names with a subfolder, such as "sub/A.csv" or
        // "out/hip.toml", be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
        return path;
    }

    private string Out(string name) => Path.Combine(_dir, name);

    /// <summary>Generates the HYG sample into the named binary and returns its path.</summary>
    private string Generate(string name, GeneratorOptions options)
    {
        // The input is always named hyg.csv, so a second call in the same test overwrites it.
        StarBinaryGenerator.GenerateBinary(Write("hyg.csv", Hyg), Out(name), options);
        return Out(name);
    }

    /// <summary>Loads the binary into a new star technique set as the game's.</summary>
    private static int Load(string bin) => (Program.StarTechnique = new InstancedStarTechnique()).LoadBinary(bin);

    /// <summary>Starts a job and polls IsRunning until it ends (at most 10 s).</summary>
    private static void Run(Action start)
    {
        // The wait loop below only runs while IsRunning is true. If the job is not marked as
        // running when start returns, the loop ends at once and the assertions read whatever state
        // is there.
        start();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (StarBinaryGenerator.IsRunning && clock.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(5);
        // This fails the test with a message instead of letting it hang when a job overruns its 10
        // seconds.
        Assert.False(StarBinaryGenerator.IsRunning, "The job did not end within 10 s.");
    }

    /// <summary>
    /// One star record: three float direction components, a size byte, three colour bytes and a
    /// float inverse distance, 3×4 + 4 + 4 = 20 bytes.
    /// </summary>
    private record struct Star(float X, float Y, float Z, byte Size, byte R, byte G, byte B, float InverseParsecs);

    private static (int Count, float Scale, List<Star> Stars) ReadBinary(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        int count = reader.ReadInt32();
        float scale = reader.ReadSingle();
        // ToList forces every read while the reader is still open; the fields are read in record
        // order.
        var stars = Enumerable.Range(0, count).Select(_ => new Star(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
            reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadSingle())).ToList();
        // Checks that no bytes trail the last record. For example, count 4 needs exactly 8 + 4×20
        // = 88 bytes.
        Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
        return (count, scale, stars);
    }

    /// <summary>
    /// The ! assumes a sister file was written beside the binary; each test that calls this expects
    /// one.
    /// </summary>
    private static List<StarIdentityFile.Record> Sister(string binary) => StarIdentityFile.TryRead(StarIdentityFile.GetSisterPath(binary))!;

    /// <summary>
    /// An empty name leaves nothing between the bars, so three unnamed stars and Sol read "|||Sol".
    /// </summary>
    private static string Names(string binary) => string.Join("|", Sister(binary).Select(r => r.Name));

    /// <summary>Sirius's direction: RA hours and Dec degrees turned to ecliptic axes.</summary>
    private static void AssertSirius(float x, float y, float z)
    {
        var sirius = GalacticPlane.RaDecToEcliptic(6.752481, -16.716116);
        // The check passes when the sum of absolute differences over the three axes is below 1e-4.
        Assert.True(Math.Abs(sirius.X - x) + Math.Abs(sirius.Y - y) + Math.Abs(sirius.Z - z) < 1e-4, $"({x}, {y}, {z})");
    }

    [Fact]
    public void GenerateBinaryWritesTheGameLayoutWithSolLastAndOneSisterRecordPerStar()
    {
        var bin = Out("stars.bin");
        // The 4 stars are Sirius, Betelgeuse, Eta Ori and the re-added Sol. Proxima (11.01) is
        // over the cutoff, row 119614 has no magnitude, and the CSV's own Sol row is dropped.
        Assert.Equal(4, StarBinaryGenerator.GenerateBinary(Write("hyg.csv", Hyg), bin, new GeneratorOptions()));

        // An 8-byte header (count and scale) plus 4 records of 20 bytes gives 88 bytes.
        Assert.Equal(8 + 20 * 4, new FileInfo(bin).Length);
        var (count, scale, stars) = ReadBinary(bin);
        Assert.Equal((4, 0.15f), (count, scale));
        // Sol is expected last, with direction (1,0,0), size 128, colour 255/242/231 and inverse
        // parsecs 1e9.
        Assert.Equal(new Star(1, 0, 0, 128, 255, 242, 231, 1e9f), stars[^1]);
        AssertSirius(stars[0].X, stars[0].Y, stars[0].Z);
        // 1 / 2.6371 ≈ 0.37921, compared to 5 decimals.
        Assert.Equal(1 / 2.6371f, stars[0].InverseParsecs, 5);

        var sister = Sister(bin);
        Assert.Equal("Sirius|Betelgeuse|Eta Ori|Sol", Names(bin));
        // Sol has no HIP value, so its record carries 0.
        Assert.Equal(new[] { 32349, 27989, 25281, 0 }, sister.Select(r => r.Hip));
        // The sister records mirror the binary's order and values, star by star.
        Assert.Equal(stars.Select(s => (s.X, s.InverseParsecs)), sister.Select(r => (r.DirX, r.InverseParsecs)));
        Assert.Equal((-1.44f, 1.454f, 0.009f), (sister[0].Magnitude, sister[0].AbsoluteMagnitude, sister[0].ColorIndex));
    }

    [Fact]
    public void StartGenerationReportsTheWrittenStarsAndTheAlwaysIncludeNamesNotFound()
    {
        var bin = Out("forced.bin");
        // CompletedWriteJobs is static and counts across tests, so the test compares against its
        // value from before the job.
        int jobs = StarBinaryGenerator.CompletedWriteJobs;
        // The list is quoted, padded and lower-case, yet "proxima centauri" still matches the
        // proper name "Proxima Centauri". Vega is not in the sample, so it is reported as not
        // found.
        var options = new GeneratorOptions { UseAlwaysInclude = true, AlwaysIncludeByProperName = true, AlwaysIncludeList = " \"proxima centauri\" , Vega" };
        Run(() => StarBinaryGenerator.StartGeneration(Write("hyg.csv", Hyg), bin, options));

        // 5 stars: the default 4 plus the forced Proxima.
        Assert.Equal($"Generated 5 stars -> {bin} (always-include not found: Vega)", StarBinaryGenerator.StatusMessage);
        // A finished write job leaves Progress at 1 and raises the counter by exactly one.
        Assert.Equal((1f, jobs + 1), (StarBinaryGenerator.Progress, StarBinaryGenerator.CompletedWriteJobs));
        // Proxima passes no filter but is forced in.
        Assert.Equal("Sirius|Betelgeuse|Eta Ori|Proxima Centauri|Sol", Names(bin));
    }

    [Fact]
    public void StartAnalysisFillsLastAnalysisWhoseLinesCountEveryRowAndWritesNothing()
    {
        int jobs = StarBinaryGenerator.CompletedWriteJobs;
        Run(() => StarBinaryGenerator.StartAnalysis(Write("hyg.csv", Hyg), new GeneratorOptions()));

        // 4 of 6 rows: Proxima fails the filters, row 119614 has no magnitude, and the CSV's Sol
        // row is dropped. Sol is re-added and counted among the 4.
        Assert.Equal("Analysis complete: 4 of 6 rows would be written.", StarBinaryGenerator.StatusMessage);
        Assert.Equal(jobs, StarBinaryGenerator.CompletedWriteJobs);
        // Only hyg.csv remains in the folder, which shows that analysis wrote no file.
        Assert.Single(Directory.GetFiles(_dir));
        var lines = StarBinaryGenerator.LastAnalysis!.ToLines(lightYears: true);
        // Distances convert to light years: 2.6371 pc × 3.26156 ≈ 8.60 ly and 276.2431 pc ≈ 900.98
        // ly. The 3 apparent-magnitude matches are the three kept catalog stars. Only Sirius and
        // Betelgeuse count as named. 88 bytes rounds to 0.00 MB.
        Assert.Equal(["Catalog: hyg.csv", "Columns: ra/dec, mag, absmag, dist, ci, proper, hip", "Data rows: 6",
            "Stars to write: 4 (incl. Sol)", "Game binary size: 0.00 MB",
            "Filter matches (OR-ed): app mag 3 | abs mag 0 | closer 0 | farther 0",
            "Dropped: filters 1 | too dim 0 | no position 0 | no magnitude 1 | no abs mag 0 | Sol rows 1",
            "Kept: named 2 | Tycho colour fix 0 | no distance 0",
            "Apparent magnitude range: -1.44 to 3.35", "Distance range: 8.60 to 900.98 ly"], lines);
    }

    [Theory]
    [InlineData(null, false, "Error: Input CSV file does not exist.")]
    [InlineData("ra,dec,dist", false, "Error: Required CSV column 'mag' was not found.")]
    [InlineData("ra,dec,mag", true, "Error: A distance filter is enabled, but the CSV has no distance or parallax column.")]
    public void AnErrorEndsTheJobWithErrorInTheStatus(string? header, bool maxDistance, string expected)
    {
        // A null header points at a path that is never written, so the file is missing. Otherwise
        // the file holds a one-row CSV under the given header.
        var csv = header is null ? Out("missing.csv") : Write("bad.csv", header, "6.75,-16.7,2");
        int jobs = StarBinaryGenerator.CompletedWriteJobs;
        // Only the third case enables the distance filter, and its header has no dist column.
        Run(() => StarBinaryGenerator.StartGeneration(csv, Out("bad.bin"), new GeneratorOptions { UseMaxDistance = maxDistance }));

        Assert.Equal(expected, StarBinaryGenerator.StatusMessage);
        // A failed job neither raises the write counter nor leaves an output file.
        Assert.Equal(jobs, StarBinaryGenerator.CompletedWriteJobs);
        Assert.False(File.Exists(Out("bad.bin")));
    }

    [Fact]
    public void ExportWithoutALoadedStarTechniqueSaysSoAndStartsNoJob()
    {
        Program.StarTechnique = null;
        // With no technique, the error is set within this call, so no Run polling is needed.
        StarBinaryGenerator.StartExportCurrentStars(Out("export.bin"), true, true, null);

        Assert.Equal("Error: the game's star renderer is not available yet.", StarBinaryGenerator.StatusMessage);
        Assert.False(StarBinaryGenerator.IsRunning);
    }

    [Fact]
    public void AGeneratedBinaryLoadsInTheStarTechniqueAndExportWritesItBackWithTheSisterNames()
    {
        var bin = Generate("stars.bin", new GeneratorOptions());
        // Loading returns the star count read from the file, 4 here.
        Assert.Equal(4, Load(bin));

        var export = Out("export.bin");
        // A path that does not exist comes first in the source list, and the export still takes
        // names from the real binary after it.
        Run(() => StarBinaryGenerator.StartExportCurrentStars(export, addSol: true, writeSister: true, [Out("none.bin"), bin]));

        Assert.Equal($"Exported 4 stars -> {export}", StarBinaryGenerator.StatusMessage);
        // Sol is already loaded, so it isn't added twice.
        Assert.Equal(File.ReadAllBytes(bin), File.ReadAllBytes(export));
        Assert.Equal(Sister(bin), Sister(export));
    }

    [Fact]
    public void ExportWithoutSourceSistersLeavesNamesEmptyAndAddsAMissingSol()
    {
        // The binary holds only the 3 catalog stars, with no Sol.
        Load(Generate("nosol.bin", new GeneratorOptions { AddSol = false }));

        var export = Out("export.bin");
        Run(() => StarBinaryGenerator.StartExportCurrentStars(export, addSol: true, writeSister: true, null));

        var (count, _, stars) = ReadBinary(export);
        // 3 loaded stars plus the added Sol make 4, and Sol's 1e9 inverse distance marks it as the
        // last record.
        Assert.Equal(4, count);
        Assert.Equal(1e9f, stars[^1].InverseParsecs);
        Assert.Equal("|||Sol", Names(export));
        // Without a source sister file, the magnitude is unknown and is written as NaN.
        Assert.True(float.IsNaN(Sister(export)[0].Magnitude));
    }

    [Fact]
    public void FindCatalogFilesKeepsEachCsvWithAUsableHeaderOnceAndSorted()
    {
        var usable = Write("b.csv", "ra,dec,mag");
        // Pipe-delimited, with x/y/z as position and vmag as magnitude, and it is accepted.
        var pipe = Write("sub/A.csv", "x|y|z|vmag");
        // nomag lacks a magnitude column, noposition lacks ra/dec, and notes.txt is not a .csv;
        // none of them should be returned.
        Write("nomag.csv", "ra,dec,dist");
        Write("noposition.csv", "mag,dist");
        Write("notes.txt", "ra,dec,mag");

        // sub/A.csv is reachable both from _dir and from _dir/sub but is expected only once. The
        // missing folder adds nothing and raises no error. b.csv sorts before sub/A.csv by full
        // path.
        Assert.Equal([usable, pipe], StarBinaryGenerator.FindCatalogFiles([_dir, _dir + "/sub", Out("missing")]));
    }

    [Theory]
    // Each header resolves a different way: RA hours + dist, RA degrees + parallax (pipe),
    // radians (tab), distance winning over parallax (semicolon).
    [InlineData("hip,ra,dec,dist,mag", "1,6.752481,-16.716116,2.6371,-1.44", 2.6371)]
    [InlineData("vmag|radeg|dej2000|plx", "-1.44|101.287215|-16.716116|379.21", 1000 / 379.21)]
    [InlineData("mag\trarad\tdecrad", "-1.44\t1.767795392\t-0.291751262", 0)]
    [InlineData("Mag;RA;Dec;Distance;Parallax", "-1.44;6.752481;-16.716116;2.6371;999", 2.6371)]
    public void ColumnsResolveByNameWhateverTheDelimiterAndUnits(string header, string row, double distancePc)
    {
        var bin = Out("one.bin");
        StarBinaryGenerator.GenerateBinary(Write("one.csv", header, row), bin, new GeneratorOptions { AddSol = false });

        var star = Sister(bin).Single();
        AssertSirius(star.DirX, star.DirY, star.DirZ);
        // Parallax 379.21 mas gives 1000/379.21 ≈ 2.637 pc. With no distance column, the expected
        // value is 0.
        Assert.Equal(distancePc > 0 ? (float)(1 / distancePc) : 0f, star.InverseParsecs, 5);
    }

    /// <summary>
    /// The cases: with 5 ly, only Proxima at 1.2959 pc ≈ 4.23 ly passes. With 200 pc minimum, only
    /// Eta Ori (276 pc) passes. With app mag ≤ 0 or abs mag ≤ -4, Sirius and Betelgeuse (-5.469)
    /// pass but Eta Ori (-3.857) does not. With no filter, every row with a position and a
    /// magnitude is kept.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 5f, float.NaN, float.NaN, "70667")] // 5 ly: Sirius at 8.6 ly is out
    [InlineData(float.NaN, float.NaN, 200f, float.NaN, "25223")] // the row of unknown distance fails
    [InlineData(0f, float.NaN, float.NaN, -4f, "32263,27919")] // OR-ed: app mag or abs mag
    [InlineData(float.NaN, float.NaN, float.NaN, float.NaN, "32263,27919,25223,70667,119615")]
    public void FiltersKeepARowThatPassesAnyEnabledOne(float maxApp, float maxLy, float minPc, float maxAbs, string ids)
    {
        // The extra row 119615 has magnitude 9.5 and no distance.
        var csv = Write("f.csv", [.. Hyg, "119615,,,,,2.0,10.0,,9.5,,"]);
        var options = new GeneratorOptions
        {
            AddSol = false,
            UseMaxApparentMagnitude = !float.IsNaN(maxApp), MaxApparentMagnitude = maxApp,
            UseMaxDistance = !float.IsNaN(maxLy), MaxDistance = maxLy, DistanceInLightYears = true,
            UseMinDistance = !float.IsNaN(minPc), MinDistance = minPc * 3.26156377695f,
            UseMaxAbsoluteMagnitude = !float.IsNaN(maxAbs), MaxAbsoluteMagnitude = maxAbs,
        };
        StarBinaryGenerator.GenerateBinary(csv, Out("f.bin"), options);

        Assert.Equal(ids, string.Join(",", Sister(Out("f.bin")).Select(r => r.CatalogId)));
    }

    [Theory]
    [InlineData(SizingColorMode.PowerShellFlux, "0", "0.65", 128, 255, 226, 204)] // 136 capped; linear colour
    [InlineData(SizingColorMode.PowerShellFlux, "7", "", 17, 51, 51, 51)] // held at 17, white cut to 20 %
    [InlineData(SizingColorMode.KsaNative, "0.5", "0.65", 68, 255, 242, 231)] // StarScale 8 → 68
    [InlineData(SizingColorMode.KsaNative, "6.5", "", 17, 65, 65, 65)] // scale 1.01: dimmed × 0.25, size DimStart
    public void SizeAndColourFollowTheSizingMode(SizingColorMode mode, string mag, string ci, int size, int r, int g, int b)
    {
        var bin = Out("one.bin");
        // All four cases share StarScale 8 and MagnitudeOffset 0.5; only the mode, magnitude and
        // colour index vary.
        var options = new GeneratorOptions { AddSol = false, SizingColorMode = mode, StarScale = 8, MagnitudeOffset = 0.5f };
        // One star at RA 6 h, Dec 0; an empty ci leaves the colour index unknown.
        StarBinaryGenerator.GenerateBinary(Write("one.csv", "ra,dec,mag,ci", $"6,0,{mag},{ci}"), bin, options);

        var star = ReadBinary(bin).Stars.Single();
        Assert.Equal((size, r, g, b), (star.Size, star.R, star.G, star.B));
    }

    [Fact]
    public void TooDimAndNoAbsMagRowsDropUnlessForcedAndTychoColoursAreScaled()
    {
        // Rows: 1 is faint with an absmag, 2 is faint without one, 3 is bright with one, 4 has
        // only a Tycho id, and 5 has Tycho and HIP.
        var csv = Write("t.csv", "id,tyc,hip,ra,dec,mag,absmag,ci",
            "1,,,1,0,11,11,0.65", "2,,,2,0,11,,0.65", "3,,,3,0,2,1,", "4,4-5-1,,4,0,2,,1.0", "5,6-7-1,9,5,0,2,2,1.0");
        var options = new GeneratorOptions
        {
            AddSol = false, SizingColorMode = SizingColorMode.KsaNative, UseMaxApparentMagnitude = false,
            UseAbsoluteMagnitudeForSizing = true, UseAlwaysInclude = true, AlwaysIncludeList = "2,4",
        };
        StarBinaryGenerator.GenerateBinary(csv, Out("t.bin"), options);

        // 1 too dim; 2 forced (no abs mag, too dim) keeps full colour; 4 forced, sized by app mag.
        var sister = Sister(Out("t.bin"));
        // Rows 2 and 4 have no abs mag and are kept only through the always-include ids "2,4".
        Assert.Equal(new[] { 2, 3, 4, 5 }, sister.Select(r => r.CatalogId));
        var full = Astronomical.BvToRgb(0.65);
        // Stars[0] is row 2, because binary order matches the sister list checked above.
        var forced = ReadBinary(Out("t.bin")).Stars[0];
        Assert.Equal((full.X, full.Y, full.Z), (forced.R, forced.G, forced.B));
        // Tycho-only row 4 is scaled by 0.85; row 5 has a HIP number.
        Assert.Equal(new[] { 0.85f, 1f }, sister.Skip(2).Select(r => r.ColorIndex));
    }

    [Fact]
    public void GenerateTomlManifestWritesTheManifestAndACopyBesideTheInput()
    {
        var csv = Write("hip.csv", Hyg);
        // The output path is in the "out" subfolder, while the copy lands beside hip.csv.
        var toml = StarBinaryGenerator.GenerateTomlManifest(csv, Out("out/hip.toml"), magnitudeScale: 0.2f, distanceIsParallax: false);

        Assert.Equal(toml, File.ReadAllText(Out("out/hip.toml")));
        Assert.Equal(toml, File.ReadAllText(Out("hip.toml")));
        // Text after # is dropped and each line is trimmed, so trailing comments do not affect the
        // matches.
        var lines = toml.Split('\n').Select(l => l.Split('#')[0].Trim()).ToList();
        // The scale is written with two decimals: 0.2 becomes 0.20.
        Assert.Contains("magnitudeScale = 0.20", lines);
        Assert.Contains("parallax = false", lines);
    }

    [Fact]
    public void ExportCatalogAndManifestCopiesRowsUpToTheCutoffIntoThe41ColumnPipeLayout()
    {
        var csv = Write("c.csv", "ra,dec,mag,ci,dist", "6.752481,-16.716116,-1.44,0.009,2.6371",
            "5.919529,7.407063,6,1.5,152.6718", "5.40795,-2.397146,6.01,-0.17,276.2431", "1,1,3,,10");

        // The cutoff is inclusive: 6 is exported while 6.01 is not, and the call returns 2 rows.
        Assert.Equal(2, StarBinaryGenerator.ExportCatalogAndManifest(csv, Out("c.dat"), Out("c.toml"), magCutoff: 6f));

        var rows = File.ReadAllLines(Out("c.dat")).Select(l => l.Split('|')).ToList();
        Assert.All(rows, r => Assert.Equal(41, r.Length));
        // Zero-based fields: 5 is the magnitude to three decimals, 8 is RA in degrees (6.752481 h
        // × 15 = 101.287215), 9 is Dec, 11 is 1000/2.6371 = 379.2044, and 40 is the colour index.
        Assert.Equal(("-1.440", "101.287215", "-16.716116", "379.2044", "0.009"), (rows[0][5], rows[0][8], rows[0][9], rows[0][11], rows[0][40]));
        Assert.Equal("6.000", rows[1][5]);
        // The manifest points at column 11, the field that holds the 1000/dist value.
        Assert.Contains("column = 11", File.ReadAllText(Out("c.toml")));

        // A degrees column is read as degrees, also beside an hours column.
        var degrees = Write("d.csv", "ra,radeg,dec,mag,ci", "6.752481,101.287215,-16.716116,-1.44,0.009");
        // magCutoff is left out here, so its default applies.
        Assert.Equal(1, StarBinaryGenerator.ExportCatalogAndManifest(degrees, Out("d.dat"), Out("d.toml")));
        Assert.Equal("101.287215", File.ReadAllText(Out("d.dat")).Split('|')[8]);
    }
}
