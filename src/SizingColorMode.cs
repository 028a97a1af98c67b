namespace OhMyStars;

// How the orbit-size sizing window tints the ringed primary's own sphere. Each option
// controls its (size attribute, luminance attribute) pair.
public enum SizingColorMode
{
    /// <summary>
    /// Member order fixes the values: PowerShellFlux is 0, KsaNative is 1.
    /// </summary>
    PowerShellFlux, // Flux / luminosity (relative to the Sun)
    KsaNative,      // Measured radius / KSA luminosity
}
