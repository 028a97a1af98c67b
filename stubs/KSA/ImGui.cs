// Stand-in for the engine's immediate-mode UI binding, written for this project from the mod's
// call sites. It is not the engine's code: it draws nothing and instead writes a transcript of each
// frame (one line per widget) and records draw-list primitives; ImGuiHost drives it.
using System.Globalization;
using System.Runtime.InteropServices;
using Brutal.Numerics;

namespace Brutal.ImGuiApi;

/// <summary>
/// Imitates the engine's immediate-mode UI binding for tests. Each widget call writes transcript
/// lines through UiState and advances a simple layout cursor. Instead of reading real input, a
/// widget consumes a queued scripted action, and draw-list calls append DrawCommand records.
/// Window, font, style-colour, combo, table and clip calls only track stack depth, so any imbalance
/// shows up in the host's problem list.
/// </summary>
public enum ImGuiCond { None = 0, Always = 1, Once = 2, FirstUseEver = 4, Appearing = 8 }
public enum ImGuiDir { None = -1, Left, Right, Up, Down }
public enum ImGuiMouseButton { Left, Right, Middle }
[Flags] public enum ImGuiHoveredFlags { None = 0 }
[Flags] public enum ImGuiTableFlags { None = 0, Borders = 1, RowBg = 2, SizingFixedFit = 4, SizingStretchProp = 8 }
[Flags] public enum ImGuiTableColumnFlags { None = 0, WidthStretch = 1, WidthFixed = 2 }
[Flags] public enum ImGuiColorEditFlags { None = 0, NoInputs = 1, NoLabel = 2 }
public enum ImGuiCol
{
    Text, TextDisabled, WindowBg, Border, FrameBg, FrameBgHovered, FrameBgActive, Button,
    ButtonHovered, ButtonActive, Header, HeaderHovered, HeaderActive, Separator, CheckMark, SliderGrab,
}

/// <summary>A UI string.</summary>
public readonly struct ImString(string value)
{
    public string Value { get; } = value ?? "";
    public static implicit operator ImString(string value) => new(value);
    public static explicit operator string(ImString value) => value.Value ?? "";
    public override string ToString() => Value ?? "";
}

/// <summary>A text buffer for InputText, holding at most Capacity - 1 characters.</summary>
public sealed class ImInputString(int capacity)
{
    private string _text = "";
    public int Capacity { get; } = capacity;
    public ImString Value
    {
        get => new(_text);
        set
        {
            var text = (string)value;
            _text = text.Length >= Capacity ? text[..Math.Max(0, Capacity - 1)] : text;
        }
    }
}

/// <summary>An 8-bit-per-channel RGBA colour.</summary>
public struct ImColor8(byte r, byte g, byte b, byte a) : IEquatable<ImColor8>
{
    public byte R = r, G = g, B = b, A = a;

    /// <summary>Packed as R in bits 0-7, G 8-15, B 16-23, A 24-31.</summary>
    public readonly uint Packed => (uint)(R | G << 8 | B << 16 | A << 24);
    public static ImColor8 FromPacked(uint c) => new((byte)c, (byte)(c >> 8), (byte)(c >> 16), (byte)(c >> 24));
    public bool Equals(ImColor8 other) => Packed == other.Packed;
    public override bool Equals(object? obj) => obj is ImColor8 other && Equals(other);
    public override int GetHashCode() => (int)Packed;
    public static bool operator ==(ImColor8 a, ImColor8 b) => a.Equals(b);
    public static bool operator !=(ImColor8 a, ImColor8 b) => !a.Equals(b);
    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";
}

/// <summary>The UI font: fixed-size glyphs for ASCII and Greek.</summary>
public readonly struct ImFontPtr : IEquatable<ImFontPtr>
{
    internal ImFontPtr(int id) => Id = id;
    internal int Id { get; }
    public bool IsGlyphInFont(char c) => (c >= 0x20 && c < 0x7F) || (c >= 0x0370 && c <= 0x03FF);
    public bool Equals(ImFontPtr other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is ImFontPtr other && Equals(other);
    public override int GetHashCode() => Id;
}

/// <summary>A platform viewport; the main one lives at a fixed native address.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct ImGuiViewport
{
    public float2 Pos;
    public float2 Size;
    public static ImGuiViewport* NullPtr => null;
}

public sealed class ImGuiIO
{
    public float2 DisplaySize = new(1920, 1080);
    public float2 MousePos;
    public bool WantCaptureMouse;
}

public sealed class ImGuiStyle
{
    public float2 WindowPadding = new(8, 8);
    public float2 FramePadding = new(4, 3);
    public float2 ItemSpacing = new(8, 4);
    public float2 ItemInnerSpacing = new(4, 4);
}

/// <summary>Hands out rows to submit; the stand-in submits every row in one step.</summary>
public struct ImGuiListClipper
{
    public int DisplayStart, DisplayEnd, ItemsCount;
    private int _step;
    public void Begin(int itemsCount, float itemsHeight = -1f) { ItemsCount = itemsCount; _step = 0; DisplayStart = DisplayEnd = 0; }
    public bool Step()
    {
        if (_step++ > 0) { DisplayStart = DisplayEnd = ItemsCount; return false; }
        DisplayStart = 0;
        DisplayEnd = ItemsCount;
        return ItemsCount > 0;
    }
    public void End() => _step = 1;
}

/// <summary>One recorded draw-list primitive.</summary>
public sealed record DrawCommand(string List, string Kind, float2[] Points, float Radius, ImColor8 Color,
    float Thickness, string? Text)
{
    public override string ToString()
    {
        var c = CultureInfo.InvariantCulture;
        var parts = new List<string> { $"[{List}]", Kind };
        parts.AddRange(Points.Select(p => string.Create(c, $"({p.X:0.##},{p.Y:0.##})")));
        if (Kind is "circle" or "circle-filled") parts.Add(string.Create(c, $"r={Radius:0.##}"));
        if (Kind is not ("clip-push" or "clip-pop")) parts.Add(Color.ToString());
        if (Kind is "line" or "circle" or "rect") parts.Add(string.Create(c, $"w={Thickness:0.##}"));
        if (Text is not null) parts.Add("\"" + Text.Replace("\n", "\\n") + "\"");
        return string.Join(" ", parts);
    }
}

/// <summary>A draw list: records primitives into the frame's command list.</summary>
public readonly struct ImDrawListPtr
{
    private readonly DrawListRecorder? _list;
    internal ImDrawListPtr(DrawListRecorder list) => _list = list;
    private DrawListRecorder List => _list ?? throw new NullReferenceException("Null draw list.");
    public string Name => List.Name;

    public void AddLine(ref float2 p1, ref float2 p2, uint col, float thickness = 1f) =>
        List.Add("line", [p1, p2], 0, ImColor8.FromPacked(col), thickness, null);
    public void AddLine(float2 p1, float2 p2, ImColor8 col, float thickness = 1f) =>
        List.Add("line", [p1, p2], 0, col, thickness, null);
    /// <summary>
    /// The segment count is ignored here, as are rounding in AddRectFilled and intersectWithCurrent
    /// in PushClipRect; Dear ImGui uses each of them when drawing.
    /// </summary>
    public void AddCircle(float2 center, float radius, ImColor8 col, int segments = 0, float thickness = 1f) =>
        List.Add("circle", [center], radius, col, thickness, null);
    public void AddCircleFilled(ref float2 center, float radius, ImColor8 col, int segments) =>
        List.Add("circle-filled", [center], radius, col, 0, null);
    public void AddCircleFilled(float2 center, float radius, ImColor8 col, int segments = 0) =>
        List.Add("circle-filled", [center], radius, col, 0, null);
    public void AddRectFilled(float2 min, float2 max, ImColor8 col, float rounding = 0f) =>
        List.Add("rect-filled", [min, max], 0, col, 0, null);
    public void AddText(float2 pos, ImColor8 col, string text) =>
        List.Add("text", [pos], 0, col, 0, text);
    public void PushClipRect(ref float2 min, ref float2 max, bool intersectWithCurrent) => PushClipRect(min, max, intersectWithCurrent);
    public void PushClipRect(float2 min, float2 max, bool intersectWithCurrent = false)
    {
        List.ClipDepth++;
        List.Add("clip-push", [min, max], 0, default, 0, null);
    }
    public void PopClipRect()
    {
        if (--List.ClipDepth < 0) UiState.Problem($"PopClipRect without PushClipRect on {List.Name}");
        List.Add("clip-pop", [], 0, default, 0, null);
    }
}

internal sealed class DrawListRecorder(string name)
{
    public string Name { get; } = name;
    public int ClipDepth;
    public void Add(string kind, float2[] points, float radius, ImColor8 color, float thickness, string? text) =>
        UiState.Commands.Add(new DrawCommand(Name, kind, points, radius, color, thickness, text));
}

/// <summary>The widget calls. Each widget writes one transcript line and consumes a matching
/// scripted action queued through <see cref="ImGuiHost"/>.</summary>
public static unsafe class ImGui
{
    // ---- windows ----
    public static bool Begin(string name) { UiState.BeginWindow(name); return true; }
    public static void End() => UiState.EndWindow();
    /// <summary>
    /// The condition is ignored and the position is always applied, unlike Dear ImGui, where Once
    /// or FirstUseEver set it only the first time.
    /// </summary>
    public static void SetNextWindowPos(float2 pos, ImGuiCond cond = ImGuiCond.None) => UiState.NextWindowPos = pos;
    public static void SetWindowSize(string name, ref float2 size, ImGuiCond cond = ImGuiCond.None) => UiState.Window(name).Size = size;
    public static ImDrawListPtr GetWindowDrawList() => new(UiState.Current.DrawList);
    public static ImDrawListPtr GetForegroundDrawList() => new(UiState.Foreground);
    public static ImDrawListPtr GetBackgroundDrawList() => new(UiState.Background);
    public static ImGuiViewport* GetMainViewport() => UiState.MainViewport;
    public static ImGuiIO GetIO() => UiState.IO;
    public static ImGuiStyle GetStyle() => UiState.Style;

    // ---- layout ----
    public static void SameLine(float offsetFromStartX = 0f, float spacing = -1f) => UiState.SameLine(offsetFromStartX, spacing);
    public static void NewLine() { UiState.Emit(""); UiState.ItemAdd(0, GetFontSize()); }
    public static void Separator() { UiState.Emit("---"); UiState.ItemAdd(GetContentRegionAvail().X, 1); }
    public static void Spacing() => UiState.ItemAdd(0, 0);
    public static void Dummy(float2 size) => UiState.ItemAdd(size.X, size.Y);
    /// <summary>
    /// Does nothing here; Dear ImGui moves the cursor down so the following text lines up with
    /// framed widgets.
    /// </summary>
    public static void AlignTextToFramePadding() { }
    public static void SetNextItemWidth(float width) => UiState.NextItemWidth = width;
    public static float GetCursorPosX() => UiState.Current.CursorX;
    public static void SetCursorPosX(float x) => UiState.Current.CursorX = x;
    public static float2 GetCursorScreenPos() => UiState.Current.Pos + new float2(UiState.Current.CursorX, UiState.Current.CursorY);
    public static float2 GetContentRegionAvail()
    {
        var w = UiState.Current;
        return new(MathF.Max(0, w.Size.X - w.Padding - w.CursorX), MathF.Max(0, w.Size.Y - w.Padding - w.CursorY));
    }
    public static float GetFrameHeight() => GetFontSize() + UiState.Style.FramePadding.Y * 2;
    public static float GetFontSize() => UiState.FontSize;
    public static ImFontPtr GetFont() => new(1);
    public static void PushFont(ImFontPtr font, float size) => UiState.FontSizes.Push(size);
    public static void PushFont(ImFontPtr font) => UiState.FontSizes.Push(UiState.FontSize);
    public static void PopFont() { if (UiState.FontSizes.Count == 0) UiState.Problem("PopFont without PushFont"); else UiState.FontSizes.Pop(); }
    /// <summary>
    /// Only the push depth is counted; the colour is never applied, unlike Dear ImGui.
    /// </summary>
    public static void PushStyleColor(ImGuiCol idx, float4 color) => UiState.StyleColorDepth++;
    public static void PopStyleColor(int count = 1)
    {
        UiState.StyleColorDepth -= count;
        if (UiState.StyleColorDepth < 0) UiState.Problem("PopStyleColor popped more than was pushed");
    }

    /// <summary>Fixed glyphs: 7 x 13 px at the default 13 px font size; text after '\n' starts a new line.</summary>
    public static float2 CalcTextSize(string text)
    {
        // Every character has the same width here, unlike Dear ImGui, which sums each glyph's
        // advance from the font.
        var lines = text.Split('\n');
        float scale = GetFontSize() / UiState.DefaultFontSize;
        return new(lines.Max(l => l.Length) * UiState.GlyphWidth * scale, lines.Length * UiState.DefaultFontSize * scale);
    }

    // ---- text ----
    public static void Text(string text) => UiState.TextItem(text);
    public static void TextWrapped(string text) => UiState.TextItem(text);
    /// <summary>
    /// The colour is ignored; Dear ImGui draws the text in it.
    /// </summary>
    public static void TextColored(float4 color, string text) => UiState.TextItem(text);
    public static void SetTooltip(string text) => UiState.Emit("[Tooltip] " + text);

    // ---- widgets ----
    public static bool Button(string label, float2 size = default)
    {
        UiState.Emit("[Button] " + UiState.Display(label));
        var text = CalcTextSize(UiState.Split(label).Visible);
        UiState.ItemAdd(size.X > 0 ? size.X : text.X + UiState.Style.FramePadding.X * 2, size.Y > 0 ? size.Y : GetFrameHeight());
        return UiState.Take(label, null, UiActionKind.Click, UiActionKind.Toggle) is not null;
    }
    public static bool SmallButton(string label)
    {
        UiState.Emit("[Button] " + UiState.Display(label));
        UiState.ItemAdd(CalcTextSize(UiState.Split(label).Visible).X + UiState.Style.FramePadding.X * 2, GetFontSize());
        return UiState.Take(label, null, UiActionKind.Click, UiActionKind.Toggle) is not null;
    }
    public static bool ArrowButton(string id, ImGuiDir dir)
    {
        var arrow = dir switch { ImGuiDir.Left => "<", ImGuiDir.Up => "^", ImGuiDir.Down => "v", _ => ">" };
        UiState.Emit($"[{arrow}] {UiState.Display(id)}");
        UiState.ItemAdd(GetFrameHeight(), GetFrameHeight());
        return UiState.Take(id, null, UiActionKind.Click, UiActionKind.Toggle) is not null;
    }
    public static bool InvisibleButton(string label, float2 size)
    {
        UiState.Emit(string.Create(CultureInfo.InvariantCulture, $"[Invisible] {UiState.Display(label)} {size.X:0.##}x{size.Y:0.##}"));
        UiState.ItemAdd(size.X, size.Y);
        return UiState.Take(label, null, UiActionKind.Click) is not null;
    }
    public static bool Checkbox(string label, ref bool value)
    {
        bool changed = false;
        if (UiState.Take(label, null, UiActionKind.Toggle, UiActionKind.Click, UiActionKind.Set) is { } action)
        {
            bool next = action.Kind == UiActionKind.Set ? UiState.ParseBool(action.Value) : !value;
            changed = next != value || action.Kind != UiActionKind.Set;
            value = next;
        }
        UiState.Emit((value ? "[x] " : "[ ] ") + UiState.Display(label));
        UiState.ItemAdd(GetFrameHeight() + UiState.Style.ItemInnerSpacing.X + CalcTextSize(UiState.Split(label).Visible).X, GetFrameHeight());
        return changed;
    }
    public static bool BeginCombo(string label, string preview)
    {
        UiState.Emit($"[Combo] {UiState.Display(label)}: {preview}");
        UiState.ItemAdd(UiState.TakeItemWidth(), GetFrameHeight());
        if (UiState.Take(label, null, UiActionKind.Click, UiActionKind.Toggle) is not null)
        {
            if (!UiState.OpenCombos.Remove(label)) UiState.OpenCombos.Add(label);
        }
        var choose = UiState.FindChoose(label);
        if (choose is null && !UiState.OpenCombos.Contains(label)) return false;
        UiState.Combos.Push((label, choose));
        UiState.Indent++;
        return true;
    }
    public static void EndCombo()
    {
        if (UiState.Combos.Count == 0) { UiState.Problem("EndCombo without BeginCombo"); return; }
        UiState.Combos.Pop();
        UiState.Indent--;
    }
    public static bool Selectable(string label, bool selected = false)
    {
        UiState.Emit((selected ? "[Item*] " : "[Item] ") + UiState.Display(label));
        UiState.ItemAdd(GetContentRegionAvail().X, GetFontSize());
        bool chosen = false;
        if (UiState.Combos.Count > 0 && UiState.Combos.Peek() is { Choose: { } choose } combo && UiState.Matches(choose.Value!, label, null))
        {
            UiState.Consume(choose);
            UiState.Combos.Pop();
            UiState.Combos.Push((combo.Label, null));
            chosen = true;
        }
        else
        {
            chosen = UiState.Take(label, null, UiActionKind.Click, UiActionKind.Choose) is not null;
        }
        if (chosen && UiState.Combos.Count > 0) UiState.OpenCombos.Remove(UiState.Combos.Peek().Label);
        return chosen;
    }
    public static bool InputText(string label, ImInputString buffer)
    {
        bool changed = false;
        if (UiState.Take(label, null, UiActionKind.Type, UiActionKind.Set) is { } action)
        {
            buffer.Value = action.Value ?? "";
            changed = true;
        }
        UiState.Emit($"[Input] {UiState.Display(label)}: {(string)buffer.Value}");
        UiState.ItemAdd(UiState.TakeItemWidth(), GetFrameHeight());
        return changed;
    }
    public static bool SliderFloat(string label, ref float value, float min, float max, string format = "%.3f")
    {
        bool changed = UiState.ApplySlider(label, null, ref value, min, max, true);
        UiState.Emit($"[Slider] {UiState.Display(label)}: {UiState.FormatPrintf(format, value)}");
        UiState.ItemAdd(UiState.TakeItemWidth(), GetFrameHeight());
        return changed;
    }
    public static bool ColorEdit3(string label, ref float3 color, ImGuiColorEditFlags flags = ImGuiColorEditFlags.None)
    {
        bool changed = false;
        if (UiState.Take(label, null, UiActionKind.Set) is { Value: { } text })
        {
            color = UiState.ParseColor(text);
            changed = true;
        }
        UiState.Emit(string.Create(CultureInfo.InvariantCulture, $"[Color] {UiState.Display(label)}: {color.X:0.00},{color.Y:0.00},{color.Z:0.00}"));
        UiState.ItemAdd(GetFrameHeight(), GetFrameHeight());
        return changed;
    }

    // ---- tables ----
    public static bool BeginTable(string id, int columns, ImGuiTableFlags flags = ImGuiTableFlags.None)
    {
        UiState.TableColumns.Clear();
        UiState.TableDepth++;
        return true;
    }
    public static void TableSetupColumn(string label, ImGuiTableColumnFlags flags = ImGuiTableColumnFlags.None, float width = 0f) =>
        UiState.TableColumns.Add(UiState.Display(label));
    public static void TableHeadersRow() { UiState.Emit("[Headers] " + string.Join(" | ", UiState.TableColumns)); UiState.ItemAdd(0, GetFontSize()); }
    public static void TableNextRow() { }
    /// <summary>
    /// Always true and never moves to a new row, unlike Dear ImGui, which returns whether the
    /// column is visible.
    /// </summary>
    public static bool TableNextColumn() => true;
    public static void EndTable() { if (--UiState.TableDepth < 0) UiState.Problem("EndTable without BeginTable"); }

    // ---- mouse ----
    public static bool IsItemHovered(ImGuiHoveredFlags flags = ImGuiHoveredFlags.None) => UiState.MouseInLastItem();
    public static bool IsMouseClicked(ImGuiMouseButton button, bool repeat = false) => button == ImGuiMouseButton.Left && UiState.MouseClicked;
    /// <summary>
    /// True only on a frame that has a queued click, unlike Dear ImGui, where it stays true for as
    /// long as the button is held.
    /// </summary>
    public static bool IsMouseDown(ImGuiMouseButton button) => button == ImGuiMouseButton.Left && UiState.MouseClicked;
    public static float2 GetMousePos() => UiState.IO.MousePos;
}
