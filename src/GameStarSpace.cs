/*
 * Converts meters to parsecs, shifts star directions for an observer away from the origin, and
 * uses reflection to read, clear and resize the game's buffer of loaded star sprite instances.
 * FieldInfo lookups are cached in static fields, and each reflection accessor falls back to null,
 * 0, int.MaxValue, an empty list or no action when a field is not found.
 */
using System.Reflection;
using Brutal.Numerics;
using KSA;

namespace OhMyStars;

internal static class GameStarSpace
{
    internal const double MetersPerParsec = 3.085677581491367e16;
    internal const double ParsecsPerMeter = 3.2407792887121616e-17;
    internal const double LightYearsPerParsec = 3.26156377695;
    /// <summary>
    /// Minimum length of the shifted vector; below it the star sits on the observer, and Shift
    /// hides it rather than normalizing a near-zero vector.
    /// </summary>
    private const double CollapseLength = 1.0e-3;
    internal const double OutsideSolarSystemPc = 0.02;
    private static FieldInfo? _techniqueField;
    private static FieldInfo? _loadedField;
    private static FieldInfo? _loadedCountField;
    private static FieldInfo? _maxInstancesField;

    internal static InstancedStarTechnique? GetTechnique()
    {
        _techniqueField ??= typeof(Program).GetField("_starStarTechnique",
            BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
        return _techniqueField?.GetValue(null) as InstancedStarTechnique;
    }

    internal static double3 GetObserverPc(Camera camera)
    {
        // An override position, when set, takes precedence over the camera's ecliptic position
        // converted from meters.
        return InstancedStarTechnique.ObserverOverrideParsecs ??
               camera.PositionEcl * ParsecsPerMeter;
    }

    internal static bool IsObserverOutsideSolarSystem(Camera camera)
    {
        var position = GetObserverPc(camera);
        return position.X * position.X + position.Y * position.Y + position.Z * position.Z >
               OutsideSolarSystemPc * OutsideSolarSystemPc;
    }

    /// <summary>
    /// The star lies at direction / inverseParsecs, so direction − observer·inverseParsecs is
    /// parallel to its offset from the observer. For direction (1,0,0) at 0.1 (10 pc) and observer
    /// (5,0,0), the result is (0.5,0,0), normalized to (1,0,0); an observer at (10,0,0) gives
    /// length 0, and the star is hidden.
    /// </summary>
    internal static double3 Shift(double3 direction, float inverseParsecs,
        double3 observerPc, out bool hidden)
    {
        hidden = false;
        // A non-positive inverse distance carries no parallax, so the direction is returned
        // unchanged.
        if (inverseParsecs <= 0f)
            return direction;

        var shifted = direction - observerPc * inverseParsecs;
        var length = shifted.Length();
        if (length < CollapseLength)
        {
            hidden = true;
            return direction;
        }

        return shifted / length;
    }

    private static void EnsureFields()
    {
        _loadedField ??= typeof(InstancedStarTechnique).GetField("_loaded",
            BindingFlags.NonPublic | BindingFlags.Instance);
        _loadedCountField ??= typeof(InstancedStarTechnique).GetField("_loadedCount",
            BindingFlags.NonPublic | BindingFlags.Instance);
        _maxInstancesField ??= typeof(InstancedRenderTechnique<SpriteInstance>).GetField("_maxInstances",
            BindingFlags.NonPublic | BindingFlags.Instance);
    }

    internal static int GetLoadedCount(InstancedStarTechnique technique)
    {
        EnsureFields();
        return _loadedCountField?.GetValue(technique) is int count ? count : 0;
    }

    internal static int GetMaxInstances(InstancedStarTechnique technique)
    {
        EnsureFields();
        // A missing field yields int.MaxValue, so this limit never reports the buffer full.
        return _maxInstancesField?.GetValue(technique) is int count ? count : int.MaxValue;
    }

    internal static bool IsLoadedBufferFull(InstancedStarTechnique technique)
    {
        EnsureFields();
        var count = GetLoadedCount(technique);
        // The buffer counts as full when the count reaches either the array length or the instance
        // limit.
        if (_loadedField?.GetValue(technique) is SpriteInstance[] loaded && count >= loaded.Length)
            return true;
        return count >= GetMaxInstances(technique);
    }

    internal static void ResetLoaded(InstancedStarTechnique technique)
    {
        EnsureFields();
        // Only the count is zeroed; the array and its old contents are left in place.
        _loadedCountField?.SetValue(technique, 0);
    }

    internal static void ResizeLoaded(InstancedStarTechnique technique, int capacity)
    {
        EnsureFields();
        if (_loadedField is null ||
            _loadedField.GetValue(technique) is not SpriteInstance[] current ||
            current.Length == capacity)
            return;

        var replacement = new SpriteInstance[capacity];
        // Keeps as many loaded instances as fit: with 500 loaded and capacity 300, 300 are copied
        // and the count becomes 300.
        var count = Math.Min(GetLoadedCount(technique), capacity);
        Array.Copy(current, replacement, Math.Min(count, current.Length));
        _loadedField.SetValue(technique, replacement);
        _loadedCountField?.SetValue(technique, count);
    }

    internal static void RefreshMasks()
    {
        try { Program.MaskStars(Universe.Stars); }
        catch (Exception ex) { Console.WriteLine($"OhMyStars: could not refresh star masks: {ex.Message}"); }
    }

    internal static List<LoadedStar> GetLoadedStars(InstancedStarTechnique technique)
    {
        EnsureFields();
        var result = new List<LoadedStar>();
        if (_loadedField?.GetValue(technique) is not SpriteInstance[] loaded) return result;
        // The count is clamped to the array length so that a stale count cannot index past the
        // buffer.
        var count = Math.Min(GetLoadedCount(technique), loaded.Length);
        result.Capacity = count;
        for (var index = 0; index < count; index++)
        {
            var instance = loaded[index];
            var packed = instance.PackedData;
            result.Add(new LoadedStar(
                instance.Direction, instance.InverseParsecs,
                (byte)(packed & 0xff), (byte)((packed >> 24) & 0xff), (byte)((packed >> 16) & 0xff),
                (byte)((packed >> 8) & 0xff)));
        }
        return result;
    }

    internal readonly struct LoadedStar(
        float3 direction, float inverseParsecs, byte scale, byte r, byte g, byte b)
    {
        public readonly float3 Direction = direction;
        public readonly float InverseParsecs = inverseParsecs;
        public readonly byte Scale = scale;
        public readonly byte R = r;
        public readonly byte G = g;
        public readonly byte B = b;
    }
}
