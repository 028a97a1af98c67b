namespace OhMyStars;

internal static class CatalogIdentifiers
{
    /// <summary>
    /// The curated catalog's identifier columns with readable labels, in display order.
    /// </summary>
    public static readonly (string Label, string Attribute)[] Catalogs =
    [
        ("Hipparcos", "hip"),
        ("Henry Draper", "hd"),
        ("Yale Bright Star", "hr"),
        ("Gliese", "gl"),
        ("Tycho-2", "tyc"),
        ("Gaia DR3", "gaia"),
        ("HYG", "hyg"),
        ("WDS", "wds_id"),
        ("F. Struve", "stf"),
        ("O. Struve", "stt"),
        ("Burnham", "bu"),
        ("BDS", "bds"),
        ("J. Herschel", "h"),
        ("Flamsteed", "flam"),
    ];
}

internal static class StarDesignations
{
    /// <summary>
    /// Discoverer columns in heading order, each with its symbol and its plain prefix.
    /// </summary>
    private static readonly (string Attribute, string Symbol, string Prefix)[] Discoverers =
    [
        ("stf", "\u03A3", "STF"),
        ("stt", "\u039F\u03A3", "STT"),
        ("bu", "\u03B2", "BU"),
    ];

    private static readonly Dictionary<string, string> GreekLetters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Alp"] = "α", ["Bet"] = "β", ["Gam"] = "γ", ["Del"] = "δ", ["Eps"] = "ε", ["Zet"] = "ζ",
        ["Eta"] = "η", ["The"] = "θ", ["Iot"] = "ι", ["Kap"] = "κ", ["Lam"] = "λ", ["Mu"] = "μ",
        ["Nu"] = "ν", ["Xi"] = "ξ", ["Omi"] = "ο", ["Pi"] = "π", ["Rho"] = "ρ", ["Sig"] = "σ",
        ["Tau"] = "τ", ["Ups"] = "υ", ["Phi"] = "φ", ["Chi"] = "χ", ["Psi"] = "ψ", ["Ome"] = "ω",
    };

    private const string Superscripts = "⁰¹²³⁴⁵⁶⁷⁸⁹";

    /// <summary>
    /// Heading parts, most familiar first: the proper name, the first discoverer designation
    /// (Struve, Otto Struve, Burnham), and the WDS id. A star with none of these falls back to
    /// HIP, then HD, then its OMS id, so the heading is never empty.
    /// </summary>
    public static string[] PrimaryHeading(MultipleStarCatalog.Star star, bool struveSymbols)
    {
        var parts = new List<string>();
        if (Present(star["proper"]) is { Length: > 0 } proper)
            parts.Add(proper);
        foreach (var (attribute, _, _) in Discoverers)
        {
            if (Present(star[attribute]) is { Length: > 0 } value)
            {
                parts.Add(CatalogIdentifier(attribute, "", value, struveSymbols));
                break;
            }
        }
        if (Present(star["wds_id"]) is { Length: > 0 } wds)
            parts.Add(CatalogIdentifier("wds_id", "WDS", wds, struveSymbols));
        if (parts.Count > 0)
            return parts.ToArray();

        if (Present(star["hip"]) is { Length: > 0 } hip)
            return [CatalogIdentifier("hip", "HIP", hip, struveSymbols)];
        if (Present(star["hd"]) is { Length: > 0 } hd)
            return [CatalogIdentifier("hd", "HD", hd, struveSymbols)];
        return ["OMS " + star["oms_id"].Trim()];
    }

    /// <summary>
    /// Turns an HYG Bayer abbreviation into its Greek letter followed by the constellation, e.g.
    /// ("Gam-1", "Leo") gives "γ¹ Leo". An unknown abbreviation is kept as written; an empty one
    /// gives "".
    /// </summary>
    public static string Bayer(string bayer, string con)
    {
        if (string.IsNullOrWhiteSpace(bayer))
            return "";
        var text = bayer.Trim();
        var dash = text.IndexOf('-');
        var letter = dash >= 0 ? text[..dash] : text;
        var index = dash >= 0 ? text[(dash + 1)..] : "";
        var greek = GreekLetters.TryGetValue(letter, out var symbol) ? symbol : letter;
        // Only an all-digit index becomes superscript; anything else stays after the dash.
        if (index.Length > 0)
            greek += index.All(char.IsAsciiDigit)
                ? string.Concat(index.Select(digit => Superscripts[digit - '0']))
                : "-" + index;
        return $"{greek} {con.Trim()}".Trim();
    }

    /// <summary>
    /// Formats one identifier value. Struve, Otto Struve and Burnham numbers get their symbol
    /// ("Σ 1110") or, without symbols, their plain prefix ("STF 1110"); other values are kept as
    /// they are. A non-empty label goes in front with a space, e.g. "HD 60178".
    /// </summary>
    public static string CatalogIdentifier(string attribute, string label, string value, bool struveSymbols)
    {
        var text = value.Trim();
        foreach (var (discoverer, symbol, prefix) in Discoverers)
        {
            if (discoverer != attribute)
                continue;
            // A value that already carries the plain prefix ("STF1110") is not prefixed twice.
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                text.Length > prefix.Length && !char.IsLetter(text[prefix.Length]))
                text = text[prefix.Length..].TrimStart();
            text = (struveSymbols ? symbol : prefix) + " " + text;
            break;
        }
        return label.Length > 0 ? label + " " + text : text;
    }

    /// <summary>
    /// The Multi view's field rule on the trimmed value: blank, "unknown" and "U" count as absent
    /// and give "".
    /// </summary>
    private static string Present(string? value) => MultipleStarView.Field("", value?.Trim());
}
