namespace OhMyStars;

internal sealed class ScreenLabelLayout
{
    internal readonly record struct Box(float X, float Y, float Width, float Height)
    {
        // Boxes that only touch along an edge do not overlap.
        public bool Overlaps(Box other) =>
            X < other.X + other.Width && other.X < X + Width &&
            Y < other.Y + other.Height && other.Y < Y + Height;
    }

    /// <summary>
    /// Candidate shifts in units of the label's own size, tried in order: in place, then below,
    /// above, right, left, and two heights below and above.
    /// </summary>
    private static readonly (float Dx, float Dy)[] Offsets =
        [(0, 0), (0, 1), (0, -1), (1, 0), (-1, 0), (0, 2), (0, -2)];

    private readonly List<Box> _taken = new();
    private float _width;
    private float _height;

    /// <summary>
    /// Forgets every reserved and placed box and sets the area to (0, 0)-(width, height).
    /// </summary>
    public void Begin(float width, float height)
    {
        _width = width;
        _height = height;
        _taken.Clear();
    }

    public void Reserve(Box box) => _taken.Add(box);

    /// <summary>
    /// Places the box at the first candidate position that lies inside the area and overlaps no
    /// taken box, and records it as taken. Returns false, recording nothing, when none fits.
    /// </summary>
    public bool TryPlace(Box box, out Box placed)
    {
        foreach (var (dx, dy) in Offsets)
        {
            var candidate = box with { X = box.X + dx * box.Width, Y = box.Y + dy * box.Height };
            if (!IsInside(candidate) || _taken.Any(candidate.Overlaps))
                continue;
            _taken.Add(candidate);
            placed = candidate;
            return true;
        }

        placed = default;
        return false;
    }

    private bool IsInside(Box box) =>
        box.X >= 0 && box.Y >= 0 && box.X + box.Width <= _width && box.Y + box.Height <= _height;
}
