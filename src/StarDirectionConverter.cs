using Brutal.Numerics;

namespace OhMyStars;

internal static class StarDirectionConverter
{
    /// <summary>
    /// Converts RA in hours and Dec in degrees to the game's unit direction in ecliptic axes, as
    /// StarBinaryGenerator does for a catalogue row.
    /// </summary>
    public static double3 RaDecToDirection(double raHours, double decDegrees) =>
        StarBinaryGenerator.DirectionFromRaDec(raHours * Math.PI / 12.0, decDegrees * Math.PI / 180.0);
}
