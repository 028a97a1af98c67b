// Stand-in for the game's star rendering data, written for this project from the mod's call sites.
// It is not the game's code: it keeps the loaded star instances in memory and draws nothing.
using Brutal.Numerics;

namespace KSA;

/// <summary>One star sprite: unit direction, inverse distance and packed size/colour
/// (size in bits 0-7, B 8-15, G 16-23, R 24-31).</summary>
public struct SpriteInstance
{
    public float3 Direction;
    public float InverseParsecs;
    public uint PackedData;

    public static uint Pack(byte size, byte r, byte g, byte b) => (uint)(size | b << 8 | g << 16 | r << 24);
}

public abstract class InstancedRenderTechnique<T> where T : unmanaged
{
    private int _maxInstances;
    protected InstancedRenderTechnique(int maxInstances) => _maxInstances = maxInstances;
    protected int MaxInstances => _maxInstances;
}

public sealed class InstancedStarTechnique : InstancedRenderTechnique<SpriteInstance>
{
    /// <summary>When set, the observer position (parsecs) used instead of the camera's.</summary>
    public static double3? ObserverOverrideParsecs;

    public float MagnitudeScale;
    private SpriteInstance[] _loaded;
    private int _loadedCount;

    public InstancedStarTechnique(int maxInstances = 200_000, int initialCapacity = 1024) : base(maxInstances) =>
        _loaded = new SpriteInstance[Math.Min(initialCapacity, maxInstances)];

    /// <summary>Reads a star binary (int32 count, float32 magnitude scale, then per star 3 x float32
    /// direction, size, R, G, B bytes and float32 inverse parsecs) and replaces the loaded stars;
    /// stars past the instance limit are dropped. Returns the number loaded.</summary>
    public int LoadBinary(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        int count = reader.ReadInt32();
        if (count < 0) throw new InvalidDataException($"{path}: negative star count {count}.");
        MagnitudeScale = reader.ReadSingle();
        int kept = Math.Min(count, MaxInstances);
        if (_loaded.Length < kept)
        {
            int capacity = Math.Max(_loaded.Length, 16);
            while (capacity < kept) capacity = (int)Math.Min((long)capacity * 2, MaxInstances);
            _loaded = new SpriteInstance[capacity];
        }
        for (int i = 0; i < kept; i++)
        {
            var direction = new float3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            byte size = reader.ReadByte(), r = reader.ReadByte(), g = reader.ReadByte(), b = reader.ReadByte();
            _loaded[i] = new SpriteInstance
            {
                Direction = direction, PackedData = SpriteInstance.Pack(size, r, g, b), InverseParsecs = reader.ReadSingle(),
            };
        }
        _loadedCount = kept;
        return kept;
    }
}
