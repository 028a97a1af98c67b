using Brutal.Numerics;
using KSA;

namespace OhMyStars;

internal static class StarDirectionConverter
{
    /// <summary>
    /// Converts RA in hours and Dec in degrees to the game's unit direction: the equatorial unit
    /// vector is built as StarBinaryGenerator does, then turned into ecliptic axes.
    /// </summary>
    public static double3 RaDecToDirection(double raHours, double decDegrees)
    {
        double ra = raHours * Math.PI / 12.0;
        double dec = decDegrees * Math.PI / 180.0;
        double cosDec = Math.Cos(dec);
        var equatorial = new double3(cosDec * Math.Cos(ra), cosDec * Math.Sin(ra), Math.Sin(dec));
        return GalacticPlane.EquatorialToEcliptic(equatorial);
    }
}
