/*
 * Holds the settings for star generation: distance and magnitude limits, each paired with a flag
 * that turns it on, the sizing and colour tuning values, and an optional list of names to always
 * include. ParseAlwaysInclude turns the comma-separated list into a set, and ToParsecs converts
 * entered distances when they are given in light years.
 */
namespace OhMyStars;

using System;
using System.Collections.Generic;

public sealed class GeneratorOptions
{
    public const float DefaultMagnitudeScale = 0.15f;

    public bool UseMaxDistance = false;
    public float MaxDistance = 100.0f;

    public bool UseMinDistance = false;
    public float MinDistance = 1000.0f;

    public bool UseMaxAbsoluteMagnitude = false;
    public float MaxAbsoluteMagnitude = 5.0f;

    public bool UseMaxApparentMagnitude = true;
    public float MaxApparentMagnitude = 8.795f;

    public bool DistanceInLightYears = false;
    public bool UseAbsoluteMagnitudeForSizing = false;

    public bool AddSol = true;
    public bool WriteSisterFile = true;

    public SizingColorMode SizingColorMode = SizingColorMode.PowerShellFlux;
    public float MagnitudeScale = DefaultMagnitudeScale;
    public float StarScale = 5.0f;
    public float MagnitudeOffset = -1.5f;
    public float DimStart = 2.0f;
    public float DimEnd = 0.0f;
    public float MinBrightness = 0.1f;

    public bool UseAlwaysInclude = false;
    public bool AlwaysIncludeByProperName = false;
    public string AlwaysIncludeList = string.Empty;

    public HashSet<string> ParseAlwaysInclude()
    {
        // Matching ignores case, so "vega" and "Vega" count as one entry. The set comes back empty
        // when the feature is off or the list is blank.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!UseAlwaysInclude || string.IsNullOrWhiteSpace(AlwaysIncludeList))
            return set;

        foreach (var raw in AlwaysIncludeList.Split(','))
        {
            // Trimming runs as whitespace, then quotes, then whitespace again, so ` "Vega" `
            // becomes Vega. Entries that end up empty are dropped.
            var trimmed = raw.Trim().Trim('"', '\'').Trim();
            if (trimmed.Length > 0)
                set.Add(trimmed);
        }
        return set;
    }

    /// <summary>
    /// Only the four range filters count here; the always-include list does not.
    /// </summary>
    public bool AnyFilterEnabled =>
        UseMaxDistance || UseMinDistance || UseMaxAbsoluteMagnitude || UseMaxApparentMagnitude;

    /// <summary>
    /// Divides by GameStarSpace.LightYearsPerParsec only when distances are in light years;
    /// otherwise the value is already in parsecs.
    /// </summary>
    public double ToParsecs(float value) =>
        DistanceInLightYears ? value / GameStarSpace.LightYearsPerParsec : value;
}
