/*
 * Queues text labels during a frame and draws them without overlap. Begin clears the queue and
 * sizes the layout, Reserve blocks areas, and Add measures and queues each label. Draw then places
 * the labels through ScreenLabelLayout, working from priority 3 down to 0.
 */
using System.Collections.Generic;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace OhMyStars;

internal static class SkyLabelRenderer
{
    /// <summary>
    /// Size is measured with ImGui.CalcTextSize when the label is added, not when it is drawn.
    /// </summary>
    private readonly record struct Label(float2 Position, float2 Size, ImColor8 Color, string Text, int Priority);

    private static readonly List<Label> Labels = new();
    private static readonly ScreenLabelLayout Layout = new();
    private static float2 _origin;

    internal static void Begin(float2 origin, float2 size)
    {
        // Kept so that Reserve and Draw can turn screen positions into coordinates relative to the
        // layout region.
        _origin = origin;
        Labels.Clear();
        Layout.Begin(size.X, size.Y);
    }

    internal static void Reserve(float2 position, float2 size) =>
        Layout.Reserve(new ScreenLabelLayout.Box(position.X - _origin.X, position.Y - _origin.Y, size.X, size.Y));

    internal static void Add(float2 position, ImColor8 color, string text, int priority = 0)
    {
        Labels.Add(new Label(position, ImGui.CalcTextSize(text), color, text, priority));
    }

    internal static void Draw(ImDrawListPtr drawList)
    {
        // Higher priorities are placed first, so they claim space before lower ones. A label with
        // a priority outside 0 to 3 is never drawn.
        for (var priority = 3; priority >= 0; priority--)
        {
            foreach (var label in Labels)
            {
                var box = new ScreenLabelLayout.Box(
                    label.Position.X - _origin.X,
                    label.Position.Y - _origin.Y,
                    label.Size.X,
                    label.Size.Y);
                // A label is skipped until its own priority pass comes round, or when TryPlace
                // finds no room for it. Text is drawn at the returned box, shifted back by the
                // origin.
                if (label.Priority != priority || !Layout.TryPlace(box, out var placed))
                    continue;

                drawList.AddText(_origin + new float2(placed.X, placed.Y), label.Color, label.Text);
            }
        }
    }
}
