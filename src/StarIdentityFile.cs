using System.Globalization;
using System.Text;

namespace OhMyStars;

/// <summary>
/// The sister file written beside a star binary: one identity record per star of the binary, in
/// the binary's order. It is plain text, a header line and then one tab-separated line per record.
/// </summary>
public static class StarIdentityFile
{
    private const string Header =
        "hip\tcatalog_id\tdir_x\tdir_y\tdir_z\tinverse_parsecs\tmagnitude\tabsolute_magnitude\tcolor_index\tname";
    private const int FieldCount = 10;

    public struct Record
    {
        public int Hip;
        public int CatalogId;
        public float DirX, DirY, DirZ;
        public float InverseParsecs;
        public float Magnitude;
        public float AbsoluteMagnitude;
        public float ColorIndex;
        public string Name;
    }

    // The sister of "stars.bin" is "stars.ids.tsv" in the same folder.
    public static string GetSisterPath(string binaryPath) => Path.ChangeExtension(binaryPath, ".ids.tsv");

    /// <summary>
    /// Floats use the invariant round-trip format, so exact values and NaN (unknown) read back
    /// unchanged. Tabs and line breaks in names become spaces.
    /// </summary>
    public static void Write(string path, IReadOnlyList<Record> records)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(false)) { NewLine = "\n" };
        writer.WriteLine(Header);
        foreach (var record in records)
        {
            var name = (record.Name ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            writer.WriteLine(string.Join('\t',
                record.Hip.ToString(CultureInfo.InvariantCulture),
                record.CatalogId.ToString(CultureInfo.InvariantCulture),
                Float(record.DirX), Float(record.DirY), Float(record.DirZ),
                Float(record.InverseParsecs),
                Float(record.Magnitude),
                Float(record.AbsoluteMagnitude),
                Float(record.ColorIndex),
                name));
        }

        static string Float(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null when the file does not exist. A wrong header, field count or number throws
    /// InvalidDataException naming the line. Empty lines are skipped.
    /// </summary>
    public static List<Record>? TryRead(string path)
    {
        if (!File.Exists(path))
            return null;

        var records = new List<Record>();
        var lineNumber = 0;
        foreach (var line in File.ReadLines(path))
        {
            lineNumber++;
            if (lineNumber == 1)
            {
                if (line != Header)
                    throw new InvalidDataException($"Invalid star identity header in '{path}' at line 1.");
                continue;
            }
            if (line.Length == 0)
                continue;

            var fields = line.Split('\t');
            if (fields.Length != FieldCount)
                throw new InvalidDataException($"Expected {FieldCount} fields in '{path}' at line {lineNumber}, found {fields.Length}.");
            records.Add(new Record
            {
                Hip = Int(fields[0]),
                CatalogId = Int(fields[1]),
                DirX = Float(fields[2]),
                DirY = Float(fields[3]),
                DirZ = Float(fields[4]),
                InverseParsecs = Float(fields[5]),
                Magnitude = Float(fields[6]),
                AbsoluteMagnitude = Float(fields[7]),
                ColorIndex = Float(fields[8]),
                Name = fields[9]
            });
        }
        if (lineNumber == 0)
            throw new InvalidDataException($"Invalid star identity header in '{path}' at line 1.");
        return records;

        int Int(string text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new InvalidDataException($"Invalid integer '{text}' in '{path}' at line {lineNumber}.");
        float Float(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new InvalidDataException($"Invalid number '{text}' in '{path}' at line {lineNumber}.");
    }
}
