// Stand-in for the engine's UI backend, written for this project: the frame state behind the ImGui
// calls (transcript, draw commands, layout cursor, mouse) and the host's scripted-input API.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Brutal.Numerics;

namespace Brutal.ImGuiApi;

public enum UiActionKind { Click, Toggle, Type, Set, Choose }

/// <summary>A scripted user action, waiting for its widget (matched by full label, visible label
/// or the id after "##"/"###"). For Choose, Target is the combo and Value the item.</summary>
public sealed class UiAction(UiActionKind kind, string target, string? value)
{
    public UiActionKind Kind { get; } = kind;
    public string Target { get; } = target;
    public string? Value { get; } = value;
    public bool Done { get; internal set; }
    public override string ToString() => Value is null ? $"{Kind} '{Target}'" : $"{Kind} '{Target}' = '{Value}'";
}

/// <summary>The host side of the UI: runs frames, queues user actions, moves the mouse and reads
/// back what each frame showed.</summary>
public static class ImGuiHost
{
    /// <summary>This frame's lines: one per widget, indented two spaces per window/combo level.</summary>
    public static IReadOnlyList<string> Transcript => UiState.Transcript;
    public static string TranscriptText => string.Join("\n", UiState.Transcript);
    /// <summary>This frame's primitives of every draw list ("foreground", "background", "window:NAME").</summary>
    public static IReadOnlyList<DrawCommand> DrawCommands => UiState.Commands;
    public static IEnumerable<DrawCommand> DrawCommandsOf(string list) => UiState.Commands.Where(c => c.List == list);
    /// <summary>Unbalanced push/pop or begin/end calls seen this frame.</summary>
    public static IReadOnlyList<string> Problems => UiState.Problems;

    public static UiAction Click(string target) => Queue(new(UiActionKind.Click, target, null));
    public static UiAction Toggle(string target) => Queue(new(UiActionKind.Toggle, target, null));
    public static UiAction Type(string target, string text) => Queue(new(UiActionKind.Type, target, text));
    public static UiAction Set(string target, string value) => Queue(new(UiActionKind.Set, target, value));
    public static UiAction Set(string target, float value) => Set(target, value.ToString(CultureInfo.InvariantCulture));
    public static UiAction Choose(string combo, string item) => Queue(new(UiActionKind.Choose, combo, item));
    public static void ClearActions() => UiState.Actions.Clear();

    /// <summary>Moves the mouse and presses the left button for the next frame only.</summary>
    public static void ClickMouse(float2 position) { UiState.IO.MousePos = position; UiState.ClickQueued = true; }

    /// <summary>Sets the main viewport (origin and size) and the display size.</summary>
    public static unsafe void SetDisplay(float2 origin, float2 size)
    {
        UiState.MainViewport->Pos = origin;
        UiState.MainViewport->Size = size;
        UiState.IO.DisplaySize = size;
    }

    /// <summary>Starts a frame: clears transcript and draw commands, and advances the mouse (a
    /// queued click becomes this frame's click).</summary>
    public static void NewFrame()
    {
        UiState.Transcript.Clear();
        UiState.Commands.Clear();
        UiState.Problems.Clear();
        UiState.WindowStack.Clear();
        UiState.Combos.Clear();
        UiState.FontSizes.Clear();
        UiState.StyleColorDepth = UiState.TableDepth = UiState.Indent = 0;
        UiState.Foreground.ClipDepth = UiState.Background.ClipDepth = 0;
        foreach (var window in UiState.Windows.Values) window.DrawList.ClipDepth = 0;
        UiState.Default.ResetCursor();
        UiState.NextItemWidth = null;
        UiState.NextWindowPos = null;
        UiState.MouseClicked = UiState.ClickQueued;
        UiState.ClickQueued = false;
    }

    /// <summary>Ends a frame: records every stack left unbalanced in <see cref="Problems"/>.</summary>
    public static void EndFrame()
    {
        if (UiState.WindowStack.Count != 0) UiState.Problem($"{UiState.WindowStack.Count} window(s) not ended");
        if (UiState.Combos.Count != 0) UiState.Problem($"{UiState.Combos.Count} combo(s) not ended");
        if (UiState.FontSizes.Count != 0) UiState.Problem($"{UiState.FontSizes.Count} font(s) not popped");
        if (UiState.StyleColorDepth != 0) UiState.Problem($"{UiState.StyleColorDepth} style colour(s) not popped");
        if (UiState.TableDepth != 0) UiState.Problem($"{UiState.TableDepth} table(s) not ended");
        foreach (var list in UiState.Windows.Values.Select(w => w.DrawList).Append(UiState.Foreground).Append(UiState.Background))
            if (list.ClipDepth != 0) UiState.Problem($"{list.ClipDepth} clip rect(s) not popped on {list.Name}");
    }

    /// <summary>Forgets everything: actions, windows, open combos, mouse, display.</summary>
    public static void Reset()
    {
        UiState.Actions.Clear();
        UiState.Windows.Clear();
        UiState.OpenCombos.Clear();
        UiState.ClickQueued = UiState.MouseClicked = false;
        UiState.IO.MousePos = default;
        SetDisplay(new(0, 0), new(1920, 1080));
        NewFrame();
    }

    private static UiAction Queue(UiAction action) { UiState.Actions.Add(action); return action; }
}

internal sealed class WindowState(string name, float2 pos)
{
    public readonly string Name = name;
    public float2 Pos = pos;
    /// <summary>
    /// Every window starts at 560 x 800 and never sizes itself to its content, unlike Dear ImGui's
    /// auto-fit.
    /// </summary>
    public float2 Size = new(560, 800);
    public readonly float Padding = 8;
    public float CursorX, CursorY, PrevEndX, PrevY, PrevH, SameLineH;
    public float2 LastMin, LastMax;
    public readonly DrawListRecorder DrawList = new("window:" + UiState.Display(name));
    public void ResetCursor() { CursorX = Padding; CursorY = Padding; SameLineH = 0; }
}

internal static unsafe class UiState
{
    public const float DefaultFontSize = 13f, GlyphWidth = 7f;
    public static readonly ImGuiIO IO = new();
    public static readonly ImGuiStyle Style = new();
    public static readonly ImGuiViewport* MainViewport = CreateViewport();
    public static readonly List<string> Transcript = [];
    public static readonly List<DrawCommand> Commands = [];
    public static readonly List<string> Problems = [];
    public static readonly List<UiAction> Actions = [];
    public static readonly DrawListRecorder Foreground = new("foreground"), Background = new("background");
    public static readonly Dictionary<string, WindowState> Windows = [];
    public static readonly Stack<WindowState> WindowStack = new();
    public static readonly WindowState Default = new("Debug##Default", new(60, 60));
    public static readonly Stack<float> FontSizes = new();
    public static readonly Stack<(string Label, UiAction? Choose)> Combos = new();
    public static readonly HashSet<string> OpenCombos = [];
    public static readonly List<string> TableColumns = [];
    public static int Indent, StyleColorDepth, TableDepth;
    public static float? NextItemWidth;
    public static float2? NextWindowPos;
    public static bool ClickQueued, MouseClicked;

    public static WindowState Current => WindowStack.Count > 0 ? WindowStack.Peek() : Default;
    public static float FontSize => FontSizes.Count > 0 ? FontSizes.Peek() : DefaultFontSize;

    private static ImGuiViewport* CreateViewport()
    {
        var viewport = (ImGuiViewport*)NativeMemory.AllocZeroed((nuint)sizeof(ImGuiViewport));
        viewport->Size = new float2(1920, 1080);
        return viewport;
    }

    public static void Problem(string text) => Problems.Add(text);

    public static WindowState Window(string name)
    {
        if (!Windows.TryGetValue(name, out var window))
            Windows[name] = window = new WindowState(name, new float2(40 + 600 * (Windows.Count % 3), 40));
        return window;
    }

    public static void BeginWindow(string name)
    {
        var window = Window(name);
        if (NextWindowPos is { } pos) window.Pos = pos;
        NextWindowPos = null;
        window.ResetCursor();
        window.CursorY += ImGui.GetFrameHeight();
        Emit("[Window] " + Display(name));
        WindowStack.Push(window);
        Indent++;
    }

    public static void EndWindow()
    {
        // End without Begin is only recorded as a problem here, whereas Dear ImGui asserts on it.
        if (WindowStack.Count == 0) { Problem("End without Begin"); return; }
        WindowStack.Pop();
        Indent--;
    }

    /// <summary>
    /// For "##", Dear ImGui hashes the whole label as the id, but here the id is only the text
    /// after it; Matches still accepts the full label as well.
    /// </summary>
    public static (string Visible, string Id) Split(string label)
    {
        int i = label.IndexOf("###", StringComparison.Ordinal);
        if (i >= 0) return (label[..i], label[(i + 3)..]);
        i = label.IndexOf("##", StringComparison.Ordinal);
        return i >= 0 ? (label[..i], label[(i + 2)..]) : (label, label);
    }

    /// <summary>The visible part of a label, or its id when nothing is visible.</summary>
    public static string Display(string label)
    {
        var (visible, id) = Split(label);
        return visible.Length > 0 ? visible : id;
    }

    public static bool Matches(string target, string label, string? alias)
    {
        var (visible, id) = Split(label);
        return target == label || (visible.Length > 0 && target == visible) || (id.Length > 0 && target == id) ||
               (alias is { Length: > 0 } && target == alias);
    }

    public static UiAction? Take(string label, string? alias, params UiActionKind[] kinds)
    {
        foreach (var action in Actions)
            if (Array.IndexOf(kinds, action.Kind) >= 0 && Matches(action.Target, label, alias))
            {
                Consume(action);
                return action;
            }
        return null;
    }

    public static UiAction? FindChoose(string label) =>
        Actions.FirstOrDefault(a => a.Kind == UiActionKind.Choose && Matches(a.Target, label, null));

    public static void Consume(UiAction action)
    {
        Actions.Remove(action);
        action.Done = true;
    }

    public static void Emit(string text)
    {
        var pad = new string(' ', Math.Max(0, Indent) * 2);
        foreach (var line in text.Split('\n')) Transcript.Add(pad + line);
    }

    public static void TextItem(string text)
    {
        Emit(text);
        var size = ImGui.CalcTextSize(text);
        ItemAdd(size.X, size.Y);
    }

    public static void ItemAdd(float width, float height)
    {
        var w = Current;
        float x = w.CursorX, y = w.CursorY;
        w.LastMin = w.Pos + new float2(x, y);
        w.LastMax = w.LastMin + new float2(width, height);
        w.PrevEndX = x + width;
        w.PrevY = y;
        w.PrevH = MathF.Max(height, w.SameLineH);
        w.SameLineH = 0;
        w.CursorX = w.Padding;
        w.CursorY = y + w.PrevH + Style.ItemSpacing.Y;
    }

    public static void SameLine(float offset, float spacing)
    {
        var w = Current;
        w.CursorX = offset > 0 ? offset : w.PrevEndX + (spacing >= 0 ? spacing : Style.ItemSpacing.X);
        w.CursorY = w.PrevY;
        w.SameLineH = w.PrevH;
    }

    public static float TakeItemWidth()
    {
        float width = NextItemWidth ?? Current.Size.X * 0.65f;
        NextItemWidth = null;
        return width < 0 ? MathF.Max(1, ImGui.GetContentRegionAvail().X + width + 1) : width;
    }

    public static bool MouseInLastItem()
    {
        var w = Current;
        var m = IO.MousePos;
        return m.X >= w.LastMin.X && m.Y >= w.LastMin.Y && m.X < w.LastMax.X && m.Y < w.LastMax.Y;
    }

    public static bool ApplySlider(string label, string? alias, ref float value, float min, float max, bool clamp)
    {
        if (Take(label, alias, UiActionKind.Set, UiActionKind.Type) is not { Value: { } text }) return false;
        float next = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        value = clamp ? Math.Clamp(next, MathF.Min(min, max), MathF.Max(min, max)) : next;
        return true;
    }

    public static bool ParseBool(string? text) => text?.Trim().ToLowerInvariant() is "true" or "1" or "on" or "yes" or "x";

    /// <summary>"#RRGGBB", or "r,g,b" as 0..1 fractions (0..255 when any part is above 1).</summary>
    public static float3 ParseColor(string text)
    {
        text = text.Trim();
        if (text.StartsWith('#') && text.Length >= 7)
        {
            var rgb = Convert.FromHexString(text[1..7]);
            return new float3(rgb[0] / 255f, rgb[1] / 255f, rgb[2] / 255f);
        }
        var parts = text.Split(',', ';', ' ').Where(p => p.Length > 0)
            .Select(p => float.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        if (parts.Length != 3) throw new FormatException($"Colour '{text}' is not '#RRGGBB' or 'r,g,b'.");
        float scale = parts.Any(p => p > 1f) ? 1f / 255f : 1f;
        return new float3(parts[0] * scale, parts[1] * scale, parts[2] * scale);
    }

    private static readonly Regex PrintfSpec = new(@"%%|%[-+ 0#]*\d*(?:\.(\d+))?([dfgi])", RegexOptions.Compiled);

    /// <summary>Formats a value with a printf-style format ("%.2f", "%d", "%%"); other text is kept.</summary>
    public static string FormatPrintf(string format, float value) => PrintfSpec.Replace(format, m =>
    {
        if (m.Value == "%%") return "%";
        int? precision = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        return m.Groups[2].Value switch
        {
            "d" or "i" => ((int)MathF.Round(value)).ToString(CultureInfo.InvariantCulture),
            "g" => value.ToString("G", CultureInfo.InvariantCulture),
            _ => value.ToString("F" + (precision ?? 6), CultureInfo.InvariantCulture),
        };
    });
}
