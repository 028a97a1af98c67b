/*
 * Turns star catalogs into the game's fixed-size binary star format. GenerateBinary parses a
 * delimited catalog, resolving columns by header name and passing each row through Sol removal,
 * OR-ed filters, position and brightness steps before writing records and, optionally, a parallel
 * identity ("sister") file. ExportStars re-exports stars already loaded in the game and restores
 * their names from the source files' sister files by a quantised position key. The Start* methods
 * run these jobs on a background task one at a time and report through the shared IsRunning,
 * Progress and StatusMessage properties. ExportCatalogAndManifest instead writes a fixed-column
 * pipe text catalog and a matching TOML manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Linq;
using System.IO;
using System.Text;
using KSA;
using System.Runtime.InteropServices;
using HarmonyLib;
using System.Buffers.Binary;

namespace OhMyStars
{
    public static class StarBinaryGenerator
    {
        /// <summary>
        /// Upper bound for every size byte written to the binary; each sizing path and ExportStars
        /// clamp to it.
        /// </summary>
        private const byte MaxGameScale = 128;

        /// <summary>
        /// Inverse distance given to the synthetic Sol. It is far above SolDetectInverseParsecs, so
        /// a Sol written by this class is recognised as already present when the result is exported
        /// again.
        /// </summary>
        private const float SolInverseParsecs = 1_000_000_000f;
        /// <summary>
        /// Any loaded star at or above this inverse distance (closer than 0.00001 pc) counts as Sol
        /// in ExportStars, which then skips adding another.
        /// </summary>
        private const float SolDetectInverseParsecs = 100_000f;
        /// <summary>
        /// Stored in Sol's identity record; the colour index also feeds Astronomical.BvToRgb for
        /// Sol's RGB in MakeSolRecord.
        /// </summary>
        private const double SolApparentMagnitude = -26.74;
        private const double SolAbsoluteMagnitude = 4.83;
        private const double SolColorIndex = 0.65;

        /// <summary>
        /// Shared job state set from the background task and read by callers to follow the current
        /// job; only one job runs at a time through RunInBackground.
        /// </summary>
        public static bool IsRunning { get; private set; }
        public static float Progress { get; private set; }
        public static string StatusMessage { get; private set; } = "Ready";

        /// <summary>
        /// Queues GenerateBinary and, on success, reports the count and any always-include entries
        /// that matched no row. If a job is already running the request is ignored.
        /// </summary>
        public static void StartGeneration(string inputCsvPath, string outputBinaryPath, GeneratorOptions options)
        {
            RunInBackground("Starting generation...", () =>
            {
                int written = GenerateBinary(inputCsvPath, outputBinaryPath, options);
                StatusMessage = $"Generated {written} stars -> {outputBinaryPath}";
                // LastAlwaysIncludeNotFound is refreshed by GenerateBinary in write mode just
                // before writing, so it belongs to this run.
                if (LastAlwaysIncludeNotFound.Count > 0)
                    StatusMessage += " (always-include not found: " + string.Join(", ", LastAlwaysIncludeNotFound) + ")";
            });
        }

        /// <summary>
        /// Exports the stars the game has currently loaded. The renderer is queried on the calling
        /// thread; only the file writing runs in the background.
        /// </summary>
        public static void StartExportCurrentStars(string outputBinaryPath, bool addSol, bool writeSister, IReadOnlyList<string>? sourceBinaryPaths)
        {
            var technique = GameStarSpace.GetTechnique();
            // With no renderer there is nothing to export, so the method sets an error status and
            // starts no job.
            if (technique is null)
            {
                StatusMessage = "Error: the game's star renderer is not available yet.";
                return;
            }

            // The star list and magnitude scale are obtained here at call time, and the background
            // task uses exactly these values.
            var stars = GameStarSpace.GetLoadedStars(technique);
            float magnitudeScale = technique.MagnitudeScale;

            RunInBackground("Exporting current stars...", () =>
            {
                int written = ExportStars(outputBinaryPath, stars, magnitudeScale, addSol, writeSister, sourceBinaryPaths);
                StatusMessage = $"Exported {written} stars -> {outputBinaryPath}";
            });
        }

        /// <summary>
        /// Runs work on a thread-pool task while IsRunning is set. A call made while another job
        /// runs returns at once and drops its work without changing the status.
        /// </summary>
        private static void RunInBackground(string startMessage, Action work, bool writesFile = true)
        {
            if (IsRunning) return;

            IsRunning = true;
            Progress = 0;
            StatusMessage = startMessage;

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    work();
                    // Only jobs that write a file and finish without an exception bump the
                    // counter; analysis passes writesFile false.
                    if (writesFile) Interlocked.Increment(ref _completedWriteJobs);
                }
                catch (Exception ex)
                {
                    // A failing job ends with its exception message as the status; the finally
                    // block still clears IsRunning so the next job can start.
                    StatusMessage = "Error: " + ex.Message;
                }
                finally
                {
                    IsRunning = false;
                }
            });
        }

        /// <summary>
        /// Writes the game binary: an int32 record count and a float magnitude scale (8 bytes),
        /// then 20 bytes per record in little-endian order. CatalogAnalysis.ToLines estimates file
        /// size from the same 8 + 20 × N layout.
        /// </summary>
        private static void WriteGameBinary(string path, float magnitudeScale, IReadOnlyList<GameRecord> records)
        {
            var outputDir = Path.GetDirectoryName(path);
            // Creates a missing output directory; a bare file name has no directory part and is
            // written to the current directory.
            if (!string.IsNullOrWhiteSpace(outputDir) && !Directory.Exists(outputDir))
                Directory.CreateDirectory(outputDir);

            // FileMode.Create truncates an existing file, so a previous binary at the same path is
            // replaced.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            using var bw = new BinaryWriter(fs);

            bw.Write(records.Count);
            bw.Write(magnitudeScale);

            // Field order must stay X, Y, Z, Size, R, G, B, InverseParsecs to match the layout the
            // count and size estimate assume.
            foreach (var record in records)
            {
                bw.Write(record.X);
                bw.Write(record.Y);
                bw.Write(record.Z);
                bw.Write(record.Size);
                bw.Write(record.R);
                bw.Write(record.G);
                bw.Write(record.B);
                bw.Write(record.InverseParsecs);
            }
        }

        /// <summary>
        /// Column indexes resolved from a header line; -1 means the column is absent. Every later
        /// lookup goes through TryParseDouble, GetString or GetInt, which treat -1 as missing.
        /// </summary>
        private sealed class CatalogColumns
        {
            public char Delimiter = ',';

            public int Mag = -1;
            public int AbsMag = -1;
            public int Dist = -1;
            public int Plx = -1;
            public int Ci = -1;
            public int MagSrc = -1;
            public int Hip = -1;
            public int Hyg = -1;
            public int Tyc = -1;
            public int Id = -1;
            public int Proper = -1;
            public int Bayer = -1;
            public int Con = -1;

            public int Ra = -1;
            public int Dec = -1;
            /// <summary>
            /// Set only when declination comes from a radians-named column; otherwise Dec holds
            /// degrees.
            /// </summary>
            public bool DecInRadians;
            /// <summary>
            /// ResolveColumns sets Hours, Degrees or Radians from whichever RA column name it
            /// finds.
            /// </summary>
            public RaUnit RaUnit = RaUnit.Guess;

            public int X = -1;
            public int Y = -1;
            public int Z = -1;

            public bool HasRaDec => Ra >= 0 && Dec >= 0;
            public bool HasXyz => X >= 0 && Y >= 0 && Z >= 0;
            public bool HasDistance => Dist >= 0 || Plx >= 0;
            /// <summary>
            /// A catalog is usable with an apparent-magnitude column plus either RA/Dec or all
            /// three of x, y, z; FindCatalogFiles keeps only such files.
            /// </summary>
            public bool IsUsable => Mag >= 0 && (HasRaDec || HasXyz);
        }

        /// <summary>
        /// False for a missing column, an index past the row's end, unparseable text, NaN or
        /// infinity; value is then 0. Parsing uses the invariant culture, so "1.5" parses and "1,5"
        /// does not.
        /// </summary>
        private static bool TryParseDouble(string[] cols, int index, out double value)
        {
            value = 0;
            return index >= 0 && index < cols.Length
                && double.TryParse(cols[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && double.IsFinite(value);
        }

        /// <summary>
        /// Strips whitespace, then surrounding double quotes, then whitespace again; a missing or
        /// out-of-range column yields an empty string.
        /// </summary>
        private static string GetString(string[] cols, int index)
            => index >= 0 && index < cols.Length ? cols[index].Trim().Trim('"').Trim() : string.Empty;

        /// <summary>
        /// Returns 0 for a missing, empty or non-integer field, so callers cannot tell an absent ID
        /// from a real 0.
        /// </summary>
        private static int GetInt(string[] cols, int index)
        {
            string s = GetString(cols, index);
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        /// <summary>
        /// Builds a unit vector from RA/Dec in radians and converts it with
        /// GalacticPlane.EquatorialToEcliptic. For example RA 0, Dec 0 gives (1, 0, 0) before the
        /// conversion.
        /// </summary>
        internal static Brutal.Numerics.double3 DirectionFromRaDec(double raRad, double decRad)
        {
            double cosDec = Math.Cos(decRad);
            var equatorial = new Brutal.Numerics.double3(
                cosDec * Math.Cos(raRad),
                cosDec * Math.Sin(raRad),
                Math.Sin(decRad));
            return GalacticPlane.EquatorialToEcliptic(equatorial);
        }

        /// <summary>
        /// KsaNative sizing: an exponential scale from magnitude, dimming below DimStart, and a
        /// keep decision from the dimmed colour. Returns false when every channel falls below
        /// MinBrightness.
        /// </summary>
        private static bool ComputeKsaNative(
            double sizeMagnitude, double? bv, GeneratorOptions o,
            out byte size, out byte r, out byte g, out byte b)
        {
            // Example with StarScale 8, MagnitudeScale 0.2, MagnitudeOffset 0.5 and magnitude 5.5:
            // 8 × 10^(0.2 × −5) = 0.8. Brighter stars grow by the same factor per magnitude until
            // the clamp at 30.
            float scale = o.StarScale * MathF.Pow(10f, o.MagnitudeScale * (o.MagnitudeOffset - (float)sizeMagnitude));
            scale = Math.Clamp(scale, 0f, 30f);

            float dimmingMultiplier = 1f;
            if (scale < o.DimStart)
            {
                float range = o.DimStart - o.DimEnd;
                // t is how far the scale lies between DimStart and DimEnd. With DimStart 2, DimEnd
                // 0 and scale 0.8, t = 0.6 and the multiplier is 0.4² = 0.16. Equal DimStart and
                // DimEnd dims fully to black.
                float t = range != 0 ? Math.Clamp((o.DimStart - scale) / range, 0f, 1f) : 1f;
                dimmingMultiplier = (1f - t) * (1f - t);
            }

            // Dim stars are drawn at the DimStart size and fade only through colour. In the
            // example the scale rises to 2, giving size byte (2 / 30) × 255 = 17.
            scale = Math.Max(scale, o.DimStart);
            // Scale values of about 15 or more all reach the 128 cap.
            size = (byte)Math.Min((scale / 30f) * 255f, MaxGameScale);

            Brutal.Numerics.byte4 color = bv.HasValue
                ? Astronomical.BvToRgb(bv.Value)
                : new Brutal.Numerics.byte4(255, 255, 255, 255);
            // In the example, a white channel of 255 × 0.16 = 40.8 rounds to 41.
            r = (byte)Math.Clamp((int)MathF.Round(color.X * dimmingMultiplier), 0, 255);
            g = (byte)Math.Clamp((int)MathF.Round(color.Y * dimmingMultiplier), 0, 255);
            b = (byte)Math.Clamp((int)MathF.Round(color.Z * dimmingMultiplier), 0, 255);

            // The star is kept if any channel reaches MinBrightness (a 0–1 fraction). With
            // MinBrightness 0.2, the dimmed 41 (0.16) fails and the row counts as too dim unless
            // it is always-include.
            return r / 255f >= o.MinBrightness || g / 255f >= o.MinBrightness || b / 255f >= o.MinBrightness;
        }

        /// <summary>
        /// Chooses the sizing mode. KsaNative may reject a star; the other mode keeps every star,
        /// sizing it with CalculateSizeAndAdjustColors on colours from BvToLinearRgb.
        /// </summary>
        private static void ComputeSizeAndColor(
            double sizeMagnitude, double? bv, GeneratorOptions o,
            out bool keep, out byte size, out byte r, out byte g, out byte b)
        {
            if (o.SizingColorMode == SizingColorMode.KsaNative)
            {
                keep = ComputeKsaNative(sizeMagnitude, bv, o, out size, out r, out g, out b);
                return;
            }

            if (!bv.HasValue)
            {
                // Without a colour index the star starts white before sizing may dim it.
                r = g = b = 255;
            }
            else
            {
                (r, g, b) = BvToLinearRgb(bv.Value);
            }

            // Sizes above 128 from the curve are clamped, so all magnitudes at or below about −1.6
            // end at the same size.
            size = Math.Min(CalculateSizeAndAdjustColors(sizeMagnitude, ref r, ref g, ref b), MaxGameScale);
            keep = true;
        }

        /// <summary>
        /// Identity record for the synthetic Sol: the fixed direction (1, 0, 0) and the Sol
        /// constants. GenerateBinary overwrites CatalogId with the ID of any Sol row it skipped.
        /// </summary>
        private static StarIdentityFile.Record MakeSolIdentity() => new()
        {
            Hip = 0,
            CatalogId = 0,
            DirX = 1,
            DirY = 0,
            DirZ = 0,
            InverseParsecs = SolInverseParsecs,
            Magnitude = (float)SolApparentMagnitude,
            AbsoluteMagnitude = (float)SolAbsoluteMagnitude,
            ColorIndex = (float)SolColorIndex,
            Name = "Sol"
        };

        /// <summary>
        /// Game record for Sol at the fixed direction (1, 0, 0), maximum size and the colour from
        /// Sol's colour index, matching MakeSolIdentity so the two files stay aligned.
        /// </summary>
        private static GameRecord MakeSolRecord()
        {
            var color = Astronomical.BvToRgb(SolColorIndex);
            return new GameRecord
            {
                X = 1f,
                Y = 0f,
                Z = 0f,
                Size = MaxGameScale,
                R = color.X,
                G = color.Y,
                B = color.Z,
                InverseParsecs = SolInverseParsecs
            };
        }

        /// <summary>
        /// One 20-byte output record as written by WriteGameBinary: a unit direction, size, RGB and
        /// inverse distance in 1/pc (0 when the distance is unknown).
        /// </summary>
        private struct GameRecord
        {
            public float X;
            public float Y;
            public float Z;
            public byte Size;
            public byte R;
            public byte G;
            public byte B;
            public float InverseParsecs;
        }

        private enum RaUnit { Hours, Degrees, Radians, Guess }

        // Resolves columns by well-known names, not positionally.
        private static CatalogColumns ResolveColumns(string headerLine)
        {
            var c = new CatalogColumns();

            // Delimiter precedence: any pipe wins, then any tab; a semicolon counts only when no
            // comma is present; otherwise comma.
            if (headerLine.Contains('|')) c.Delimiter = '|';
            else if (headerLine.Contains('\t')) c.Delimiter = '\t';
            else if (headerLine.Contains(';') && !headerLine.Contains(',')) c.Delimiter = ';';

            var headers = ParseCsvLine(headerLine, c.Delimiter);
            var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Length; i++)
            {
                // Header keys lose quotes, spaces and a leading byte-order mark and are matched
                // case-insensitively; if a name repeats, its first column wins.
                var key = headers[i].Trim('"', ' ', '\'', '\uFEFF');
                if (!string.IsNullOrEmpty(key) && !colMap.ContainsKey(key))
                    colMap[key] = i;
            }

            // FindColumn returns the first alias present in list order, so "mag" beats "vmag" when
            // both exist.
            c.Mag = FindColumn(colMap, "mag", "vmag", "magnitude", "phot_g_mean_mag", "appmag", "hp");
            c.AbsMag = FindColumn(colMap, "absmag", "abs_mag", "absolute_magnitude", "absolute magnitude", "absmagnitude");
            // "r_med_geo" is listed after 'dist' so an explicit distance column
            // wins when both happen to exist.
            c.Dist = FindColumn(colMap, "dist", "distance", "dist_pc", "distpc", "r_med_geo");
            // A file with both a parallax column and an explicit distance column
            // (e.g. 'dist') is distance-measured, so dist wins.
            c.Plx = c.Dist >= 0 ? -1 : FindColumn(colMap, "parallax", "plx", "plx_mas");
            // Every alias, including bp_rp, is later treated as a colour index.
            c.Ci = FindColumn(colMap, "ci", "bv", "b_v", "b-v", "bvcolor", "bp_rp", "color");

            c.MagSrc = FindColumn(colMap, "mag_src");
            c.Hip = FindColumn(colMap, "hip");
            c.Hyg = FindColumn(colMap, "hyg");
            c.Tyc = FindColumn(colMap, "tyc");
            c.Id = FindColumn(colMap, "oms_id", "id");
            c.Proper = FindColumn(colMap, "proper");
            c.Bayer = FindColumn(colMap, "bayer");
            c.Con = FindColumn(colMap, "con");

            // The RA unit comes from the column's name family: plain "ra" names mean hours, deg
            // names degrees, rad names radians. The first family found wins.
            if ((c.Ra = FindColumn(colMap, "ra", "rightascension", "right_ascension")) >= 0)
                c.RaUnit = RaUnit.Hours;
            else if ((c.Ra = FindColumn(colMap, "radeg", "ra_deg", "raj2000")) >= 0)
                c.RaUnit = RaUnit.Degrees;
            else if ((c.Ra = FindColumn(colMap, "rarad", "ra_rad")) >= 0)
                c.RaUnit = RaUnit.Radians;

            // Degree-named declination columns take precedence; a radians column is looked for
            // only when none exists.
            c.Dec = FindColumn(colMap, "dec", "declination", "decdeg", "dej2000", "dec_deg");
            if (c.Dec < 0 && (c.Dec = FindColumn(colMap, "decrad", "dec_rad")) >= 0)
                c.DecInRadians = true;

            // Position columns used only when all three exist and RA/Dec parsing fails or is
            // absent.
            c.X = FindColumn(colMap, "x");
            c.Y = FindColumn(colMap, "y");
            c.Z = FindColumn(colMap, "z");

            return c;
        }

        /// <summary>
        /// Finds *.csv files under the given directories, recursively, whose header resolves to a
        /// usable catalog. Blank or missing directories and files that fail to open are skipped.
        /// </summary>
        public static List<string> FindCatalogFiles(IEnumerable<string> directories)
        {
            var results = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var dir in directories)
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;

                IEnumerable<string> files;
                // ToList forces enumeration inside the try, so an access error while listing skips
                // the whole directory.
                try { files = Directory.EnumerateFiles(dir, "*.csv", SearchOption.AllDirectories).ToList(); }
                catch { continue; }

                foreach (var file in files)
                {
                    string full = Path.GetFullPath(file);
                    // Paths are compared by full path ignoring case, so a file reachable from two
                    // listed directories is checked once.
                    if (!seen.Add(full)) continue;

                    try
                    {
                        using var reader = new StreamReader(full, Encoding.UTF8);
                        string? header = reader.ReadLine();
                        // Only the header line is read; data rows are not validated here.
                        if (header is not null && ResolveColumns(header).IsUsable)
                            results.Add(full);
                    }
                    catch { }
                }
            }

            // Results are sorted by path ignoring case, giving a stable order regardless of
            // directory order.
            results.Sort(StringComparer.OrdinalIgnoreCase);
            return results;
        }

        /// <summary>
        /// Set by StartAnalysis when an analysis pass finishes without an exception; it keeps the
        /// previous result until then.
        /// </summary>
        public static CatalogAnalysis? LastAnalysis { get; private set; }

        /// <summary>
        /// Counters filled by an analysis pass of GenerateBinary. Each data row lands in at most
        /// one Dropped counter or in Kept, while the Matched counters may overlap because filters
        /// are OR-ed.
        /// </summary>
        public sealed class CatalogAnalysis
        {
            public string CatalogPath = string.Empty;

            public long DataRows;
            public long NoMagnitude;
            public long SolRowsSkipped;
            public long RejectedByFilters;
            public long MatchedAppMag;
            public long MatchedAbsMag;
            public long MatchedMaxDist;
            public long MatchedMinDist;
            public long NoAbsMagForSizing;
            public long NoPosition;
            public long TooDim;

            public long Kept;
            public long KeptWithoutDistance;
            public long KeptTycho;
            public long KeptNamed;

            /// <summary>
            /// Start at extreme values so the first kept star sets both bounds; ToLines checks that
            /// at least one star updated them.
            /// </summary>
            public double MinDistPc = double.MaxValue;
            public double MaxDistPc;
            public double MinMag = double.MaxValue;
            public double MaxMag = double.MinValue;

            public bool SolAdded;
            public long KeptForced;
            public int AlwaysIncludeRequested;
            public List<string> AlwaysIncludeNotFound = new();

            public string Columns = string.Empty;

            /// <summary>
            /// Includes Sol when AddSol is set, matching what a real write would produce.
            /// </summary>
            public long TotalWritten => Kept + (SolAdded ? 1 : 0);

            /// <summary>
            /// Formats the analysis for display; distances are reported in light-years or parsecs
            /// via GameStarSpace.LightYearsPerParsec.
            /// </summary>
            public List<string> ToLines(bool lightYears)
            {
                string unit = lightYears ? "ly" : "pc";
                double scale = lightYears ? GameStarSpace.LightYearsPerParsec : 1.0;

                // The size line uses the 8-byte header plus 20 bytes per record; for example
                // 100,000 stars give (8 + 2,000,000) / 1024² ≈ 1.91 MB.
                var lines = new List<string>
                {
                    "Catalog: " + Path.GetFileName(CatalogPath),
                    "Columns: " + Columns,
                    $"Data rows: {DataRows:N0}",
                    $"Stars to write: {TotalWritten:N0}" + (SolAdded ? " (incl. Sol)" : string.Empty),
                    $"Game binary size: {(8 + 20 * TotalWritten) / 1024.0 / 1024.0:F2} MB",
                    $"Filter matches (OR-ed): app mag {MatchedAppMag:N0} | abs mag {MatchedAbsMag:N0} | closer {MatchedMaxDist:N0} | farther {MatchedMinDist:N0}",
                    $"Dropped: filters {RejectedByFilters:N0} | too dim {TooDim:N0} | no position {NoPosition:N0} | no magnitude {NoMagnitude:N0} | no abs mag {NoAbsMagForSizing:N0} | Sol rows {SolRowsSkipped:N0}",
                    $"Kept: named {KeptNamed:N0} | Tycho colour fix {KeptTycho:N0} | no distance {KeptWithoutDistance:N0}"
                };

                // Skipped when nothing was kept, since the bounds would still hold their start
                // values.
                if (Kept > 0 && MinMag <= MaxMag)
                    lines.Add($"Apparent magnitude range: {MinMag:F2} to {MaxMag:F2}");
                // Skipped when no kept star had a distance, leaving MaxDistPc at 0.
                if (MaxDistPc > 0)
                    lines.Add($"Distance range: {MinDistPc * scale:N2} to {MaxDistPc * scale:N2} {unit}");
                if (AlwaysIncludeRequested > 0)
                {
                    lines.Add($"Always-include: {KeptForced:N0} rows matched from {AlwaysIncludeRequested:N0} entries");
                    if (AlwaysIncludeNotFound.Count > 0)
                        lines.Add("Always-include not found: " + string.Join(", ", AlwaysIncludeNotFound));
                }

                return lines;
            }
        }

        /// <summary>
        /// Runs GenerateBinary in analysis mode: it stops before writing, so the empty output path
        /// is never used. The job is not counted as a completed write.
        /// </summary>
        public static void StartAnalysis(string inputCsvPath, GeneratorOptions options)
        {
            RunInBackground("Analyzing catalog...", () =>
            {
                var analysis = new CatalogAnalysis { CatalogPath = inputCsvPath };
                GenerateBinary(inputCsvPath, string.Empty, options, analysis);
                LastAnalysis = analysis;
                StatusMessage = $"Analysis complete: {analysis.TotalWritten:N0} of {analysis.DataRows:N0} rows would be written.";
            }, writesFile: false);
        }

        /// <summary>
        /// Reads the catalog row by row and returns the number of records written, or in analysis
        /// mode the number that would be. Step order per row: magnitude, distance, Sol removal,
        /// always-include lookup, filters, absolute-magnitude sizing, direction, colour, size and
        /// colour, then output. Column and option mismatches throw before any row is read.
        /// </summary>
        public static int GenerateBinary(string inputCsvPath, string outputBinaryPath, GeneratorOptions options, CatalogAnalysis? analysis = null)
        {
            if (!File.Exists(inputCsvPath))
                throw new FileNotFoundException("Input CSV file does not exist.", inputCsvPath);

            var fileSize = new FileInfo(inputCsvPath).Length;
            long bytesRead = 0;

            using var fs = File.OpenRead(inputCsvPath);
            using var reader = new StreamReader(fs, Encoding.UTF8);

            string headerLine = reader.ReadLine() ?? throw new InvalidDataException("CSV file is empty.");
            // bytesRead estimates the position for progress by adding two bytes per line ending to
            // each line's UTF-8 length.
            bytesRead += Encoding.UTF8.GetByteCount(headerLine) + 2;

            var columns = ResolveColumns(headerLine);
            char delimiter = columns.Delimiter;

            int colMag = columns.Mag;
            // Apparent magnitude is required in every mode; it drives filters and sizing unless
            // absolute-magnitude sizing replaces it.
            if (colMag < 0)
                throw new InvalidDataException("Required CSV column 'mag' was not found.");

            int colAbsMag = columns.AbsMag;
            if (options.UseAbsoluteMagnitudeForSizing && colAbsMag < 0)
                throw new InvalidDataException("Absolute-magnitude sizing was selected, but the CSV has no absolute-magnitude column (for example, 'absmag').");

            int colDist = columns.Dist;
            int colPlx = columns.Plx;
            int colCi = columns.Ci;
            int colMagSrc = columns.MagSrc;
            int colHip = columns.Hip;
            int colHyg = columns.Hyg;
            int colTyc = columns.Tyc;
            int colId = columns.Id;
            int colProper = columns.Proper;
            int colBayer = columns.Bayer;
            int colCon = columns.Con;
            var raUnit = columns.RaUnit;
            int colRa = columns.Ra;
            int colDec = columns.Dec;
            bool decInRadians = columns.DecInRadians;
            int colX = columns.X;
            int colY = columns.Y;
            int colZ = columns.Z;

            bool hasRaDec = columns.HasRaDec;
            bool hasXyz = columns.HasXyz;

            if (!hasRaDec && !hasXyz)
                throw new InvalidDataException("CSV must have (ra, dec) columns (or x, y, z direction columns).");

            // Records which resolved columns are in use, listing dist over parallax as the row
            // reading does.
            if (analysis is not null)
            {
                var used = new List<string> { hasRaDec ? "ra/dec" : "x/y/z", "mag" };
                if (colAbsMag >= 0) used.Add("absmag");
                if (colDist >= 0) used.Add("dist"); else if (colPlx >= 0) used.Add("parallax");
                if (colCi >= 0) used.Add("ci");
                if (colMagSrc >= 0) used.Add("mag_src");
                if (colProper >= 0) used.Add("proper");
                if (colHip >= 0) used.Add("hip");
                analysis.Columns = string.Join(", ", used);
            }

            // Enabled filters need their columns; failing here avoids silently rejecting every row
            // later.
            if ((options.UseMaxDistance || options.UseMinDistance) && colDist < 0 && colPlx < 0)
                throw new InvalidDataException("A distance filter is enabled, but the CSV has no distance or parallax column.");
            if (options.UseMaxAbsoluteMagnitude && colAbsMag < 0)
                throw new InvalidDataException("The absolute-magnitude filter is enabled, but the CSV has no absolute-magnitude column.");

            double maxDistancePc = options.ToParsecs(options.MaxDistance);
            double minDistancePc = options.ToParsecs(options.MinDistance);

            var alwaysInclude = options.ParseAlwaysInclude();
            var alwaysIncludeFound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Always-include entries are matched against either the proper-name column or the ID
            // column, never both.
            int alwaysIncludeColumn = options.AlwaysIncludeByProperName ? colProper : colId;
            if (alwaysInclude.Count > 0 && alwaysIncludeColumn < 0)
                throw new InvalidDataException(options.AlwaysIncludeByProperName
                    ? "Always-include by proper name is enabled, but the CSV has no 'proper' column."
                    : "Always-include by ID is enabled, but the CSV has no 'oms_id' or 'id' column.");

            // When WriteSisterFile is set, identities gets one entry for each entry in results in
            // the same order, so record i of the binary and the sister file describe the same
            // star.
            var results = new List<GameRecord>();
            var identities = new List<StarIdentityFile.Record>();
            // Catalog ID of the Sol row, if one is named "Sol"; it is reused for the Sol identity
            // added at the end.
            int solCatalogId = 0;

            long lineNo = 0;
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                lineNo++;
                bytesRead += Encoding.UTF8.GetByteCount(line) + 2;

                // Progress and status refresh every 4096 rows; progress stops at 0.95 so 1.0
                // signals completion.
                if ((lineNo & 0xFFF) == 0 && fileSize > 0)
                {
                    Progress = Math.Min(0.95f, (float)bytesRead / fileSize);
                    StatusMessage = $"Processing row {lineNo} ({results.Count} stars kept)...";
                }

                // Empty lines are skipped before counting, so they are missing from DataRows.
                if (line.Length == 0) continue;
                if (analysis is not null) analysis.DataRows++;

                var cols = ParseCsvLine(line, delimiter);

                if (!TryParseDouble(cols, colMag, out double sizingMagnitude))
                {
                    if (analysis is not null) analysis.NoMagnitude++;
                    continue;
                }

                double distancePc = 0;
                // A positive dist value wins; otherwise parallax in milliarcseconds is converted,
                // e.g. 100 mas gives 1000 / 100 = 10 pc. ResolveColumns clears Plx when a dist
                // column exists, so parallax is read only for catalogs without one. Non-positive
                // values leave the distance unknown (0).
                if (TryParseDouble(cols, colDist, out double directDistance) && directDistance > 0)
                    distancePc = directDistance;
                else if (TryParseDouble(cols, colPlx, out double parallaxMas) && parallaxMas > 0)
                    distancePc = 1000.0 / parallaxMas;

                // Sol rows (by name, or with a distance of zero) are dropped here;
                // the AddSol option re-creates Sol explicitly below.
                string properName = GetString(cols, colProper);
                // A row is Sol if its proper name is "Sol" or its raw dist value is effectively
                // zero; a zero parallax does not trigger this.
                if (string.Equals(properName, "Sol", StringComparison.OrdinalIgnoreCase)
                    || (colDist >= 0 && TryParseDouble(cols, colDist, out double rawDist) && rawDist <= 0.000001))
                {
                    if (string.Equals(properName, "Sol", StringComparison.OrdinalIgnoreCase))
                        solCatalogId = GetInt(cols, colId);
                    if (analysis is not null) analysis.SolRowsSkipped++;
                    continue;
                }

                // Stays false when the absmag column is absent or the field is empty.
                bool hasAbsMag = TryParseDouble(cols, colAbsMag, out double absoluteMagnitude);

                bool isAlwaysInclude = false;
                // Matching is case-insensitive when ParseAlwaysInclude's set uses such a comparer;
                // found keys are tracked to report the unmatched ones.
                if (alwaysInclude.Count > 0)
                {
                    string key = GetString(cols, alwaysIncludeColumn);
                    if (key.Length > 0 && alwaysInclude.Contains(key))
                    {
                        isAlwaysInclude = true;
                        alwaysIncludeFound.Add(key);
                    }
                }

                // Enabled filters are OR-ed: a row survives if any enabled test passes. For
                // example with max apparent magnitude 6 and max distance 10 pc, a magnitude-7 star
                // at 5 pc is kept by distance. Rows with unknown distance fail both distance
                // tests, and always-include rows skip filtering.
                if (options.AnyFilterEnabled && !isAlwaysInclude)
                {
                    bool passAppMag = options.UseMaxApparentMagnitude && sizingMagnitude < options.MaxApparentMagnitude;
                    bool passAbsMag = options.UseMaxAbsoluteMagnitude && hasAbsMag && absoluteMagnitude < options.MaxAbsoluteMagnitude;
                    bool passMaxDist = options.UseMaxDistance && distancePc > 0 && distancePc < maxDistancePc;
                    bool passMinDist = options.UseMinDistance && distancePc > 0 && distancePc > minDistancePc;

                    if (analysis is not null)
                    {
                        if (passAppMag) analysis.MatchedAppMag++;
                        if (passAbsMag) analysis.MatchedAbsMag++;
                        if (passMaxDist) analysis.MatchedMaxDist++;
                        if (passMinDist) analysis.MatchedMinDist++;
                    }

                    if (!passAppMag && !passAbsMag && !passMaxDist && !passMinDist)
                    {
                        if (analysis is not null) analysis.RejectedByFilters++;
                        continue;
                    }
                }

                double magForSizing = sizingMagnitude;
                // With absolute-magnitude sizing, rows lacking an absolute magnitude are dropped
                // unless always-include, which then falls back to apparent magnitude.
                if (options.UseAbsoluteMagnitudeForSizing)
                {
                    if (hasAbsMag)
                    {
                        magForSizing = absoluteMagnitude;
                    }
                    else if (!isAlwaysInclude)
                    {
                        if (analysis is not null) analysis.NoAbsMagForSizing++;
                        continue;
                    }
                }

                Brutal.Numerics.double3 direction;
                // RA is converted by the resolved unit, e.g. 6 h × π / 12 = π / 2. If RA or Dec
                // fails to parse, the row may still be placed through x/y/z.
                if (hasRaDec && TryParseDouble(cols, colRa, out double raValue) && TryParseDouble(cols, colDec, out double decValue))
                {
                    double raRad = raUnit switch
                    {
                        RaUnit.Hours => raValue * Math.PI / 12.0,
                        RaUnit.Degrees => raValue * Math.PI / 180.0,
                        RaUnit.Radians => raValue,
                        _ => (raValue <= 24.0 ? raValue * Math.PI / 12.0 : raValue * Math.PI / 180.0)
                    };
                    double decRad = decInRadians ? decValue : decValue * Math.PI / 180.0;

                    direction = DirectionFromRaDec(raRad, decRad);
                }
                else if (hasXyz && TryParseDouble(cols, colX, out double xValue)
                    && TryParseDouble(cols, colY, out double yValue)
                    && TryParseDouble(cols, colZ, out double zValue))
                {
                    // x/y/z values are taken as a direction as they stand, without the ecliptic
                    // conversion applied to RA/Dec; only their direction matters after
                    // normalising.
                    direction = new Brutal.Numerics.double3(xValue, yValue, zValue);
                }
                else
                {
                    if (analysis is not null) analysis.NoPosition++;
                    continue;
                }

                // A zero or near-zero vector has no direction and is counted as having no
                // position.
                double len = direction.Length();
                if (len < 0.000000000001d)
                {
                    if (analysis is not null) analysis.NoPosition++;
                    continue;
                }

                // Normalising makes the written direction a unit vector, e.g. (3, 4, 0) becomes
                // (0.6, 0.8, 0).
                direction /= len;

                double? rawBv = null;
                bool tychoBvFixApplied = false;

                // With a mag_src column a row is Tycho when it reads "T"; otherwise when it has a
                // Tycho ID but no HIP or HYG number (both parse as 0 when missing).
                if (TryParseDouble(cols, colCi, out double ci))
                {
                    bool isTycho;
                    if (colMagSrc >= 0)
                    {
                        isTycho = string.Equals(GetString(cols, colMagSrc), "T", StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        isTycho = GetString(cols, colTyc).Length > 0 && GetInt(cols, colHip) == 0 && GetInt(cols, colHyg) == 0;
                    }

                    // Tycho colour indexes are scaled by 0.85 before use, e.g. 1.0 becomes 0.85;
                    // the scaled value is also stored in the sister file.
                    rawBv = isTycho ? ci * 0.85 : ci;
                    tychoBvFixApplied = isTycho;
                }

                // In KsaNative mode keep can be false for dim stars; the other mode always keeps.
                ComputeSizeAndColor(magForSizing, rawBv, options, out bool keep, out byte sizeByte, out byte red, out byte green, out byte blue);
                if (!keep && !isAlwaysInclude)
                {
                    if (analysis is not null) analysis.TooDim++;
                    continue;
                }

                // A forced star that failed the brightness test gets its undimmed colour back so
                // it stays visible; its size byte stays as computed.
                if (!keep)
                {
                    Brutal.Numerics.byte4 fullColor = rawBv.HasValue
                        ? Astronomical.BvToRgb(rawBv.Value)
                        : new Brutal.Numerics.byte4(255, 255, 255, 255);
                    red = fullColor.X;
                    green = fullColor.Y;
                    blue = fullColor.Z;
                }

                // Size is raised to at least 1 so no written star has zero size.
                if (sizeByte < 1) sizeByte = 1;

                // Analysis mode only counts and tracks ranges; it adds no records, so memory does
                // not grow with the catalog.
                if (analysis is not null)
                {
                    analysis.Kept++;
                    if (isAlwaysInclude) analysis.KeptForced++;
                    if (distancePc > 0)
                    {
                        analysis.MinDistPc = Math.Min(analysis.MinDistPc, distancePc);
                        analysis.MaxDistPc = Math.Max(analysis.MaxDistPc, distancePc);
                    }
                    else
                    {
                        analysis.KeptWithoutDistance++;
                    }
                    analysis.MinMag = Math.Min(analysis.MinMag, sizingMagnitude);
                    analysis.MaxMag = Math.Max(analysis.MaxMag, sizingMagnitude);
                    if (properName.Length > 0) analysis.KeptNamed++;
                    if (tychoBvFixApplied) analysis.KeptTycho++;
                    continue;
                }

                // Stores 1 / distance, e.g. 10 pc gives 0.1; unknown distance is written as 0.
                float inverseParsecs = distancePc > 0 ? (float)(1.0 / distancePc) : 0f;
                results.Add(new GameRecord
                {
                    X = (float)direction.X,
                    Y = (float)direction.Y,
                    Z = (float)direction.Z,
                    Size = sizeByte,
                    R = red,
                    G = green,
                    B = blue,
                    InverseParsecs = inverseParsecs
                });

                if (options.WriteSisterFile)
                {
                    // Name fallback: proper name, otherwise Bayer designation joined with the
                    // constellation, otherwise empty.
                    string name = properName;
                    if (name.Length == 0)
                    {
                        string bayer = GetString(cols, colBayer);
                        if (bayer.Length > 0)
                            name = (bayer + " " + GetString(cols, colCon)).Trim();
                    }

                    identities.Add(new StarIdentityFile.Record
                    {
                        Hip = GetInt(cols, colHip),
                        CatalogId = GetInt(cols, colId),
                        DirX = (float)direction.X,
                        DirY = (float)direction.Y,
                        DirZ = (float)direction.Z,
                        InverseParsecs = inverseParsecs,
                        Magnitude = (float)sizingMagnitude,
                        AbsoluteMagnitude = hasAbsMag ? (float)absoluteMagnitude : float.NaN,
                        ColorIndex = rawBv.HasValue ? (float)rawBv.Value : float.NaN,
                        Name = name
                    });
                }
            }

            // Analysis ends here, before Sol is added or anything is written; Sol is still
            // included in the returned TotalWritten when AddSol is set.
            if (analysis is not null)
            {
                analysis.SolAdded = options.AddSol;

                analysis.AlwaysIncludeRequested = alwaysInclude.Count;
                foreach (var key in alwaysInclude)
                    if (!alwaysIncludeFound.Contains(key)) analysis.AlwaysIncludeNotFound.Add(key);

                Progress = 1.0f;
                return (int)analysis.TotalWritten;
            }

            // Reported by StartGeneration after the job succeeds; reset to empty when nothing was
            // requested.
            LastAlwaysIncludeNotFound = alwaysInclude.Count > 0
                ? alwaysInclude.Where(e => !alwaysIncludeFound.Contains(e)).ToList()
                : new List<string>();

            // Sol is appended after all catalog stars, keeping the game records and sister
            // identities aligned.
            if (options.AddSol)
            {
                results.Add(MakeSolRecord());
                if (options.WriteSisterFile)
                {
                    var sol = MakeSolIdentity();
                    sol.CatalogId = solCatalogId;
                    identities.Add(sol);
                }
            }

            StatusMessage = "Writing binary...";
            // The binary is written only after the whole catalog has been read, so a parse error
            // earlier leaves any existing output untouched.
            WriteGameBinary(outputBinaryPath, options.MagnitudeScale, results);

            // The sister file sits beside the binary at the path StarIdentityFile.GetSisterPath
            // derives.
            if (options.WriteSisterFile)
                StarIdentityFile.Write(StarIdentityFile.GetSisterPath(outputBinaryPath), identities);

            Progress = 1.0f;
            return results.Count;
        }

        // Quantised direction + brightness exponent, used as the identity lookup key.
        private static long DirectionKey(float x, float y, float z, float invPc)
        {
            // Each unit component is rounded to 1/20000 steps and masked to 16 bits; ±1 becomes
            // ±20000, which fits in 16 bits. Stars closer than that step, with the same distance
            // bucket, share a key.
            long xi = (long)MathF.Round(x * 20000f) & 0xFFFF;
            long yi = (long)MathF.Round(y * 20000f) & 0xFFFF;
            long zi = (long)MathF.Round(z * 20000f) & 0xFFFF;
            // The fourth field buckets log10 of inverse distance in steps of 0.001, e.g. 0.1 /pc
            // gives −1000. Zero distance is clamped to 1e-9 and gives −9000, so stars without
            // distance still key by direction.
            long ei = (long)MathF.Round(MathF.Log10(Math.Max(invPc, 1e-9f)) * 1000f) & 0xFFFF;
            // The four 16-bit fields are packed into one 64-bit key, x in the highest bits.
            return (xi << 48) | (yi << 32) | (zi << 16) | ei;
        }

        /// <summary>
        /// Writes loaded game stars back out as a binary, with a sister file whose identities come
        /// from the source binaries' sister files when the quantised position matches. Sol is added
        /// only if requested and no loaded star is close enough to count as Sol.
        /// </summary>
        internal static int ExportStars(
            string outputBinaryPath, IReadOnlyList<GameStarSpace.LoadedStar> stars,
            float magnitudeScale, bool addSol, bool writeSister,
            IReadOnlyList<string>? sourceBinaryPaths)
        {
            // Lookup of existing identities from the source files' sister files,
            // so exported stars keep their names.
            var lookup = new Dictionary<long, StarIdentityFile.Record>();
            // Without a sister file to write, no lookup is built and source paths are ignored; a
            // source with no readable sister file is skipped.
            if (writeSister && sourceBinaryPaths is not null)
            {
                foreach (var source in sourceBinaryPaths)
                {
                    var identities = StarIdentityFile.TryRead(StarIdentityFile.GetSisterPath(source));
                    if (identities is null) continue;
                    // TryAdd keeps the first identity for a key, so earlier sources win when two
                    // stars quantise alike.
                    foreach (var id in identities)
                        lookup.TryAdd(DirectionKey(id.DirX, id.DirY, id.DirZ, id.InverseParsecs), id);
                }
            }

            var records = new List<GameRecord>(stars.Count + 1);
            var identitiesOut = new List<StarIdentityFile.Record>(writeSister ? stars.Count + 1 : 0);

            bool solFound = false;
            for (int i = 0; i < stars.Count; i++)
            {
                var star = stars[i];

                // Detects a Sol already among loaded stars, for example one written by
                // MakeSolRecord, so it is not duplicated.
                if (star.InverseParsecs >= SolDetectInverseParsecs)
                    solFound = true;

                records.Add(new GameRecord
                {
                    X = star.Direction.X,
                    Y = star.Direction.Y,
                    Z = star.Direction.Z,
                    Size = Math.Min(star.Scale, MaxGameScale),
                    R = star.R,
                    G = star.G,
                    B = star.B,
                    InverseParsecs = star.InverseParsecs
                });

                if (writeSister)
                {
                    // Unmatched stars get an unnamed identity with NaN magnitudes and colour; the
                    // position fields are filled below.
                    if (!lookup.TryGetValue(DirectionKey(star.Direction.X, star.Direction.Y, star.Direction.Z, star.InverseParsecs), out var identity))
                    {
                        identity = new StarIdentityFile.Record
                        {
                            Magnitude = float.NaN,
                            AbsoluteMagnitude = float.NaN,
                            ColorIndex = float.NaN,
                            Name = string.Empty
                        };
                    }

                    // Position fields are overwritten with the star's exact values, so the sister
                    // file matches the new binary rather than the quantised key.
                    identity.DirX = star.Direction.X;
                    identity.DirY = star.Direction.Y;
                    identity.DirZ = star.Direction.Z;
                    identity.InverseParsecs = star.InverseParsecs;
                    identitiesOut.Add(identity);
                }

                // Progress rises to 0.9 across the loop and reaches 1.0 after both files are
                // written.
                if ((i & 0xFFF) == 0 && stars.Count > 0)
                    Progress = 0.9f * i / stars.Count;
            }

            if (addSol && !solFound)
            {
                records.Add(MakeSolRecord());
                if (writeSister)
                    identitiesOut.Add(MakeSolIdentity());
            }

            WriteGameBinary(outputBinaryPath, magnitudeScale, records);

            if (writeSister)
                StarIdentityFile.Write(StarIdentityFile.GetSisterPath(outputBinaryPath), identitiesOut);

            Progress = 1.0f;
            return records.Count;
        }

        /// <summary>
        /// Builds TOML manifest text describing the fixed-column pipe format. The default column
        /// indexes 5, 8, 9, 11 and 40 match where ExportCatalogAndManifest places magnitude, RA,
        /// Dec, distance and colour index. Numbers are formatted with the invariant culture so
        /// decimal points stay dots.
        /// </summary>
        public static string BuildCanonicalTomlManifest(
            float magnitudeScale = GeneratorOptions.DefaultMagnitudeScale, bool distanceIsParallax = true,
            float starScale = 8f, char delimiter = '|',
            float magnitudeOffset = 0.5f, float dimStart = 2f, float dimEnd = 0f,
            int raColumn = 8, int decColumn = 9, int magColumn = 5, int bvColumn = 40,
            float bvMinimum = 0.05f, int distanceColumn = 11)
        {
            var sb = new StringBuilder();

            sb.AppendLine("# STAR SAMPLE MANIFEST");
            sb.AppendLine("# used with the 'generatestarbinary' command");
            sb.AppendLine("# must be named the same as the imported file, but with TOML extension");
            sb.AppendLine("# below is formatted data for import of the HEASARC hip_main.dat from the ESA");
            sb.AppendLine();
            sb.AppendLine($"starScale = {starScale.ToString("G", CultureInfo.InvariantCulture)}\t\t\t# overall scale value for stars");
            sb.AppendLine($"delimiter = '{delimiter}'\t\t\t# character for column seperation in a line");
            sb.AppendLine();
            sb.AppendLine("[brightness]");
            sb.AppendLine($"magnitudeScale = {magnitudeScale.ToString("0.00", CultureInfo.InvariantCulture)}  \t# tune this smaller for tighter spread, larger for more extreme differences");
            sb.AppendLine($"magnitudeOffset = {magnitudeOffset.ToString("0.0", CultureInfo.InvariantCulture)}\t# tune this offset to shift overall brightness");
            sb.AppendLine($"dimStart = {dimStart.ToString("0.0", CultureInfo.InvariantCulture)}\t\t\t# when brightness is below this, start dimming the star");
            sb.AppendLine($"dimEnd = {dimEnd.ToString("0.0", CultureInfo.InvariantCulture)}\t\t\t# lowest dimming value");
            sb.AppendLine();
            sb.AppendLine("[rightAscension]");
            sb.AppendLine($"column = {raColumn}\t\t\t\t# column index for right ascension, in degrees");
            sb.AppendLine();
            sb.AppendLine("[declination]");
            sb.AppendLine($"column = {decColumn}\t\t\t\t# column index for declination, in degrees");
            sb.AppendLine();
            sb.AppendLine("[magnitude]");
            sb.AppendLine($"column = {magColumn}\t\t\t\t# column index for magnitude");
            sb.AppendLine();
            sb.AppendLine("[bvColor]");
            sb.AppendLine($"column = {bvColumn}\t\t\t\t# column index for the B-V color");
            sb.AppendLine($"minimum = {bvMinimum.ToString("0.00", CultureInfo.InvariantCulture)}\t\t\t# lowest color [0..1] value before stripping");
            sb.AppendLine();
            sb.AppendLine("[distance]");
            sb.AppendLine($"column = {distanceColumn}\t\t\t\t# column index for the distance value");
            sb.AppendLine($"parallax = {(distanceIsParallax ? "true" : "false")}\t\t\t# true: column is a parallax in milliarcseconds (HIP, Gaia)");
            sb.AppendLine("\t\t\t\t\t\t# false: column is a distance in parsecs");

            return sb.ToString();
        }

        /// <summary>
        /// Builds the manifest with the default column layout and pipe delimiter, writes it to
        /// outputTomlPath if given, and also beside the input CSV with a .toml extension. Returns
        /// the text either way.
        /// </summary>
        public static string GenerateTomlManifest(
            string inputCsvPath,
            string outputTomlPath,
            float magnitudeScale = GeneratorOptions.DefaultMagnitudeScale,
            bool distanceIsParallax = true,
            float starScale = 8.0f,
            float magnitudeOffset = 0.5f,
            float dimStart = 2.0f,
            float dimEnd = 0.0f)
        {
            string toml = BuildCanonicalTomlManifest(
                magnitudeScale, distanceIsParallax, starScale, '|',
                magnitudeOffset, dimStart, dimEnd);

            if (!string.IsNullOrWhiteSpace(outputTomlPath))
            {
                string? dir = Path.GetDirectoryName(outputTomlPath);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(outputTomlPath, toml, Encoding.UTF8);
            }

            if (!string.IsNullOrWhiteSpace(inputCsvPath))
            {
                // The sidecar is skipped when it would be the same file as outputTomlPath,
                // compared ignoring case.
                string csvSidecar = Path.ChangeExtension(inputCsvPath, ".toml");
                if (!string.Equals(csvSidecar, outputTomlPath, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        string? sidecarDir = Path.GetDirectoryName(csvSidecar);
                        // Unlike the main output, the sidecar directory is never created; an
                        // existing directory or a bare file name is required, and any write
                        // failure is ignored.
                        if (string.IsNullOrWhiteSpace(sidecarDir) || Directory.Exists(sidecarDir))
                            File.WriteAllText(csvSidecar, toml, Encoding.UTF8);
                    }
                    catch
                    {
                        // Non-fatal.
                    }
                }
            }

            return toml;
        }

        /// <summary>
        /// Writes the manifest, then converts the CSV into pipe-delimited rows of 41 columns with
        /// only magnitude, RA, Dec, distance and colour index filled. Returns the number of rows
        /// written.
        /// </summary>
        public static int ExportCatalogAndManifest(
            string inputCsvPath,
            string outputDatPath,
            string outputTomlPath,
            float magnitudeScale = GeneratorOptions.DefaultMagnitudeScale,
            bool distanceIsParallax = true,
            float magCutoff = 8.795f,
            float starScale = 8.0f,
            float magnitudeOffset = 0.5f,
            float dimStart = 2.0f,
            float dimEnd = 0.0f)
        {
            if (!File.Exists(inputCsvPath))
                throw new FileNotFoundException("Input CSV file does not exist.", inputCsvPath);

            string? outDir = Path.GetDirectoryName(outputDatPath);
            if (!string.IsNullOrWhiteSpace(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            // The manifest is written before the CSV is read, so it exists even when the CSV turns
            // out empty and 0 is returned.
            _ = GenerateTomlManifest(
                inputCsvPath,
                outputTomlPath,
                magnitudeScale,
                distanceIsParallax,
                starScale,
                magnitudeOffset,
                dimStart,
                dimEnd);

            int written = 0;

            using var fs = File.OpenRead(inputCsvPath);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            using var outFs = File.Create(outputDatPath);
            using var writer = new StreamWriter(outFs, new UTF8Encoding(false));

            var header = reader.ReadLine();
            if (header == null) return 0;

            // Same delimiter precedence as ResolveColumns.
            char delimiter = ',';
            if (header.Contains('|')) delimiter = '|';
            else if (header.Contains('\t')) delimiter = '\t';
            else if (header.Contains(';') && !header.Contains(',')) delimiter = ';';

            var headers = ParseCsvLine(header, delimiter);
            var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Length; i++)
            {
                string key = headers[i].Trim('"', ' ', '\'');
                if (!string.IsNullOrEmpty(key) && !colMap.ContainsKey(key))
                    colMap[key] = i;
            }

            // Columns here are looked up by exact name only, a much smaller alias set than
            // ResolveColumns uses.
            int raColumn = colMap.TryGetValue("ra", out var r0) ? r0 : -1;
            int decColumn = colMap.TryGetValue("dec", out var d0) ? d0 : -1;
            int magColumn = colMap.TryGetValue("mag", out var m0) ? m0 : -1;
            int bvColumn = colMap.TryGetValue("ci", out var ci0) ? ci0 : (colMap.TryGetValue("bv", out var bv0) ? bv0 : -1);
            int distColumn = colMap.TryGetValue("dist", out var dist0) ? dist0 : (colMap.TryGetValue("distance", out var dist1) ? dist1 : -1);
            int plxColumn = colMap.TryGetValue("parallax", out var plx0) ? plx0 : (colMap.TryGetValue("plx", out var plx1) ? plx1 : -1);
            // RA is read in degrees from a "deg_ra" or "radeg" column when one exists, else in
            // hours from the "ra" column. Hours are turned into degrees by ×15, e.g. 6 h → 90°.
            bool raIsHours = true;

            if (colMap.TryGetValue("deg_ra", out var raDegColumn) || colMap.TryGetValue("radeg", out raDegColumn))
            {
                raColumn = raDegColumn;
                raIsHours = false;
            }

            // One buffer is reused for every row and cleared at the start of each.
            var outCols = new string[41];

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var cols = ParseCsvLine(line, delimiter);
                if (cols.Length == 0) continue;

                // Rows need RA, Dec, magnitude and colour index all present, non-blank and
                // numeric; other rows are skipped silently.
                if (raColumn < 0 || cols.Length <= raColumn || decColumn < 0 || cols.Length <= decColumn || magColumn < 0 || cols.Length <= magColumn || bvColumn < 0 || cols.Length <= bvColumn)
                    continue;

                if (string.IsNullOrWhiteSpace(cols[raColumn]) || string.IsNullOrWhiteSpace(cols[decColumn]) || string.IsNullOrWhiteSpace(cols[magColumn]) || string.IsNullOrWhiteSpace(cols[bvColumn]))
                    continue;

                if (!(double.TryParse(cols[raColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out double raRaw)
                      && double.TryParse(cols[decColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out double decDeg)
                      && double.TryParse(cols[magColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out double vMag)
                      && double.TryParse(cols[bvColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out double bvColor)))
                {
                    continue;
                }

                // Stars fainter than the cutoff are dropped; a magnitude equal to the cutoff is
                // kept.
                if (vMag > magCutoff)
                    continue;

                double raDeg = raIsHours ? raRaw * 15.0 : raRaw;

                double distancePc = 0.0;
                // In parallax mode column 11 holds a parallax in milliarcseconds: a parallax field
                // is copied, or a dist value is inverted, e.g. 10 pc gives 1000 / 10 = 100.
                // Otherwise it holds parsecs, preferring dist and inverting parallax. When no
                // source parses the value stays 0.
                if (distanceIsParallax)
                {
                    if (plxColumn >= 0 && cols.Length > plxColumn && double.TryParse(cols[plxColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out double plxMas))
                    {
                        distancePc = plxMas;
                    }
                    else if (distColumn >= 0 && cols.Length > distColumn && double.TryParse(cols[distColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out double distPc) && distPc > 0.0)
                    {
                        distancePc = 1000.0 / distPc;
                    }
                }
                else
                {
                    if (distColumn >= 0 && cols.Length > distColumn && double.TryParse(cols[distColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out double distPc))
                    {
                        distancePc = distPc;
                    }
                    else if (plxColumn >= 0 && cols.Length > plxColumn && double.TryParse(cols[plxColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out double plxMas) && plxMas > 0.0)
                    {
                        distancePc = 1000.0 / plxMas;
                    }
                }

                for (int i = 0; i < 41; i++) outCols[i] = string.Empty;

                outCols[5] = vMag.ToString("F3", CultureInfo.InvariantCulture);
                outCols[8] = raDeg.ToString("F6", CultureInfo.InvariantCulture);
                outCols[9] = decDeg.ToString("F6", CultureInfo.InvariantCulture);
                outCols[11] = distancePc.ToString("F4", CultureInfo.InvariantCulture);
                outCols[40] = bvColor.ToString("F3", CultureInfo.InvariantCulture);

                // Fields are joined with pipes without quoting, matching the delimiter the
                // manifest declares.
                writer.WriteLine(string.Join('|', outCols));
                written++;
            }

            return written;
        }

        /// <summary>
        /// Non-native sizing. Maps magnitude to flux 10^(−0.4 × mag), scales it between fixed
        /// bounds, and applies a 0.45 power for a size of 10–255. Magnitude 0 gives flux 1,
        /// fraction ≈ 0.229 and size 136; magnitude 6 gives 18.
        /// </summary>
        private static byte CalculateSizeAndAdjustColors(double mag, ref byte r, ref byte g, ref byte b)
        {
            double scaleMax = Math.Pow(10.0, 0.64);
            double scaleMin = Math.Pow(10.0, -2.72);
            double linearScale = Math.Pow(10.0, -0.4 * mag);

            double linearFrac = (linearScale - scaleMin) / (scaleMax - scaleMin);
            linearFrac = Math.Clamp(linearFrac, 0.0, 1.0);

            int finalSize = (int)Math.Round(10.0 + 245.0 * Math.Pow(linearFrac, 0.45));

            // Faint stars, such as magnitude 7 whose flux falls below scaleMin and gives 10, are
            // lifted to size 17 while their colour drops to 20 %, so they shrink in brightness
            // rather than size.
            if (finalSize < 17)
            {
                finalSize = 17;
                r = (byte)Math.Clamp((int)Math.Round(r * 0.2), 0, 255);
                g = (byte)Math.Clamp((int)Math.Round(g * 0.2), 0, 255);
                b = (byte)Math.Clamp((int)Math.Round(b * 0.2), 0, 255);
            }

            return (byte)Math.Clamp(finalSize, 0, 255);
        }

        /// <summary>
        /// Converts a colour index to an effective temperature, then to RGB with piecewise curves,
        /// then to linear values. For 0.65 the temperature is about 5778, tempScaled ≈ 57.8, giving
        /// base RGB 255, 242, 231 before linearisation.
        /// </summary>
        private static (byte r, byte g, byte b) BvToLinearRgb(double bv)
        {
            double tEffective = 4600.0 * (1.0 / (0.92 * bv + 1.7) + 1.0 / (0.92 * bv + 0.62));
            double tempScaled = tEffective / 100.0;

            int rBase;
            if (tempScaled <= 66.0)
            {
                rBase = 255;
            }
            else
            {
                rBase = (int)Math.Clamp(Math.Round(329.698727446 * Math.Pow(tempScaled - 60.0, -0.1332047592)), 0, 255);
            }

            int gBase;
            if (tempScaled <= 66.0)
            {
                gBase = (int)Math.Clamp(Math.Round(99.4708025861 * Math.Log(tempScaled) - 161.1195681661), 0, 255);
            }
            else
            {
                gBase = (int)Math.Clamp(Math.Round(288.1221695283 * Math.Pow(tempScaled - 60.0, -0.0755148492)), 0, 255);
            }

            int bBase;
            // At or above 66 blue saturates; at or below 19 it is zero.
            if (tempScaled >= 66.0)
            {
                bBase = 255;
            }
            else if (tempScaled <= 19.0)
            {
                bBase = 0;
            }
            else
            {
                bBase = (int)Math.Clamp(Math.Round(138.5177312231 * Math.Log(tempScaled - 10.0) - 305.0447927307), 0, 255);
            }

            // The base values are sRGB-encoded; converting them lets the result be written in
            // linear form.
            byte rLinear = ConvertToLinear(rBase);
            byte gLinear = ConvertToLinear(gBase);
            byte bLinear = ConvertToLinear(bBase);

            return (rLinear, gLinear, bLinear);
        }

        /// <summary>
        /// Standard sRGB-to-linear transfer on a 0–255 value, rounded back to a byte. For example
        /// 128 becomes about 0.216 × 255 = 55, while 0 and 255 map to themselves.
        /// </summary>
        private static byte ConvertToLinear(double srgbByte)
        {
            double normalized = srgbByte / 255.0;
            double linearVal = (normalized <= 0.04045)
                ? (normalized / 12.92)
                : Math.Pow((normalized + 0.055) / 1.055, 2.4);

            return (byte)Math.Clamp(Math.Round(linearVal * 255.0), 0, 255);
        }

        /// <summary>
        /// Returns the index of the first listed name present in the header map, or -1 if none are;
        /// lookup ignores case because the map's comparer does.
        /// </summary>
        private static int FindColumn(Dictionary<string, int> colMap, params string[] names)
        {
            foreach (var name in names)
            {
                if (colMap.TryGetValue(name, out int idx))
                {
                    return idx;
                }
            }
            return -1;
        }

        /// <summary>
        /// Like FindColumn for a single name, but throws InvalidDataException naming the missing
        /// column.
        /// </summary>
        private static int GetRequiredColumn(Dictionary<string, int> colMap, string name)
        {
            if (colMap.TryGetValue(name, out int idx))
            {
                return idx;
            }
            throw new InvalidDataException("Required CSV column '" + name + "' was not found.");
        }

        /// <summary>
        /// Splits a line on the delimiter outside double quotes. Quote characters are removed and
        /// only toggle quoting, so "a|b" stays one field and a doubled quote adds nothing. There
        /// are no escape sequences.
        /// </summary>
        private static string[] ParseCsvLine(string line, char delimiter = ',')
        {
            var cols = new List<string>();
            bool inQuotes = false;
            var current = new StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == delimiter && !inQuotes)
                {
                    cols.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            // The final field is always added, so an empty line yields one empty field and a
            // trailing delimiter yields a trailing empty field.
            cols.Add(current.ToString());
            return cols.ToArray();
        }
        /// <summary>
        /// Always-include entries unmatched by the last write run of GenerateBinary;
        /// StartGeneration appends them to its status.
        /// </summary>
        private static List<string> LastAlwaysIncludeNotFound = new List<string>();
        /// <summary>
        /// Count of background write jobs that finished successfully; incremented with Interlocked
        /// and read through Volatile so other threads see the latest value.
        /// </summary>
        private static int _completedWriteJobs;
        public static int CompletedWriteJobs => Volatile.Read(ref _completedWriteJobs);
    }
}
