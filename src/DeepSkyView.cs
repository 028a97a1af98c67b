/*
 * Provides the deep-sky tab and its sky overlay. Draw polls a background load of the OpenNGC CSV
 * files, then shows the type and catalog filter combos, a name search, the overlay settings and
 * the selected entry's details. DrawOverlay runs separately each frame: it draws a ring for every
 * entry the visibility cache lets through and, while picking is active, records each ring's screen
 * position in Targets for PickObject. Both paths share _selected and Settings. Settings edits set
 * a pending save that FlushPendingSettings writes later.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace OhMyStars;

internal static class DeepSkyView {
	/// <summary>
	/// Screen radius in pixels of each object ring; also the distance PickObject passes to
	/// PickNearest, so a click must land roughly on a ring.
	/// </summary>
	private const float RingRadius = 8f;
	/// <summary>
	/// Per-type state built once, so labels, ImGui ids and the formatted slider text are not
	/// rebuilt every frame; the "##" suffixes keep widgets with equal visible text distinct.
	/// </summary>
	private sealed class TypeControl {
		public readonly string Code;
		public readonly string Name;
		public readonly string SearchLabel;
		public readonly string ToggleLabel;
		public readonly string SliderId;
		public readonly string ColorId;
		public readonly bool SearchOnly;
		private double _displayedCutoff;
		private float3 _color;

		public TypeControl(string code, string name) {
			Code = code;
			Name = name;
			SearchLabel = name + " (" + code + ")";
			ToggleLabel = name + "##DeepSkyType" + code;
			SliderId = "DeepSkyMagnitude" + code;
			ColorId = "##DeepSkyColor" + code;
			// These two codes appear only in the search combo: they are left out of RingControls
			// and never count as enabled in DrawOverlay.
			SearchOnly = code is "Dup" or "NonEx";
			// NaN never equals anything, so the first UpdateMagnitude and UpdateColor calls always
			// fill MagnitudeText and RingColor.
			_displayedCutoff = double.NaN;
			_color = new float3(float.NaN);
			MagnitudeText = "";
		}

		public string MagnitudeText { get; private set; }
		public ImColor8 RingColor { get; private set; }

		/// <summary>
		/// Rounds to two decimals and reformats only when the rounded value changes; for example
		/// 9.996 and 10.004 both round to 10.00, so "10.00" is kept.
		/// </summary>
		public void UpdateMagnitude(float cutoff) {
			double value = double.Round(cutoff, 2);
			if (_displayedCutoff == value) return;
			_displayedCutoff = value;
			MagnitudeText = value.ToString("F2", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Rebuilds RingColor only when a component differs from the cached one, passing 0.85 to
		/// ToLineColor together with the colour.
		/// </summary>
		public void UpdateColor(DeepSkySettings.TypeStyle style) {
			if (_color.X == style.Red && _color.Y == style.Green && _color.Z == style.Blue) return;
			_color = new float3(style.Red, style.Green, style.Blue);
			RingColor = StellariumRenderer.ToLineColor(_color, 0.85f);
		}
	}
	private static readonly ImInputString SearchBuffer = new(256);
	/// <summary>
	/// Screen-space pick targets filled by DrawOverlay; cleared at the start of every overlay pass
	/// and whenever a setting changes.
	/// </summary>
	private static readonly List<MultipleStarCatalog.Target> Targets = [];
	private static readonly TypeControl[] TypeControls = DeepSkyCatalog.Types
		.Select(type => new TypeControl(type.Abbreviation, type.Label))
		.ToArray();
	private static readonly TypeControl[] RingControls = TypeControls
		.Where(control => !control.SearchOnly)
		.ToArray();
	/// <summary>
	/// ToDictionary throws on two types with the same abbreviation, and DrawOverlay's lookup throws
	/// for an entry type with no control.
	/// </summary>
	private static readonly Dictionary<string, TypeControl> TypeControlsByCode = TypeControls.ToDictionary(type => type.Code);
	/// <summary>
	/// Each kind pairs a combo label with a checkbox label carrying a "##" id; Draw uses the first
	/// and DrawOverlayControls the second.
	/// </summary>
	private static readonly (DeepSkyCatalog.CatalogKind Kind, string Label, string Id)[] CatalogControls = Enum
		.GetValues<DeepSkyCatalog.CatalogKind>()
		.Select(kind => (kind, kind == DeepSkyCatalog.CatalogKind.All ? "All catalogs" : kind.ToString(), $"{kind}##DeepSkyShowCatalog{kind}"))
		.ToArray();
	private static Dictionary<long, DeepSkyCatalog.Entry> _entries = [];
	/// <summary>
	/// Started once by Load and set back to null by the Retry button.
	/// </summary>
	private static Task<DeepSkyCatalog>? _loading;
	private static DeepSkyCatalog? _catalog;
	private static string? _error;
	private static DeepSkyCatalog.Entry? _selected;
	private static string _typePreview = "All object types";
	private static string? _type;
	private static string _catalogPreview = "All catalogs";
	private static DeepSkyCatalog.CatalogKind _searchCatalog;
	private static string _query = "";
	/// <summary>
	/// Starts true, so the first Draw after loading runs a search with empty filters.
	/// </summary>
	private static bool _searchDirty = true;
	private static string _resultPreview = "Select an object";
	private static string _resultCount = "";
	private static DeepSkyCatalog.Entry[] _results = [];
	private static Dictionary<long, double3> _directions = [];
	public static DeepSkySettings Settings = new();
	public static bool TabVisible;
	private static DeepSkyVisibilityCache? _visibility;
	/// <summary>
	/// Compared by reference in DrawOverlay to detect a new visible set.
	/// </summary>
	private static DeepSkyCatalog.Entry[]? _visibleEntries;
	private static (float X, float Y, float Z)? _alignment;
	/// <summary>
	/// Cached aligned direction and type control per visible entry, so directions are not
	/// recomputed every frame.
	/// </summary>
	private static (DeepSkyCatalog.Entry Entry, double3 Direction, TypeControl Control)[] _markers = [];
	/// <summary>
	/// PickNearest picks the closest ring target within RingRadius; the outline renderer then takes
	/// that candidate and the mouse position and returns the final id.
	/// </summary>
	internal static long? PickObject(float2 mouse) => DeepSkyOutlineRenderer.Pick(MultipleStarCatalog.PickNearest(Targets, mouse.X, mouse.Y, RingRadius), mouse);
	/// <summary>
	/// Ids missing from _entries are ignored and the previous selection stays.
	/// </summary>
	internal static void SetSelectedFromPick(long id) { if (_entries.TryGetValue(id, out var entry)) _selected = entry; }
	internal static void DrawTelescopeReadout() {
		if (_selected is not { } entry) return;
		OhMyStarsWindow.DrawTelescopeHeader(entry.Label);
		OhMyStarsWindow.DrawConstellationHeader(entry["Const"]);
		var details = entry.DisplayDetails;
		ImGui.Text(details.Type);
		ImGui.TextWrapped(details.Identifiers);
		ImGui.TextWrapped(details.ApparentMagnitude);
	}
	/// <summary>
	/// Returns false with no selection or when the entry lacked RA or Dec. The direction is the
	/// unaligned one from RaDecToDirection.
	/// </summary>
	public static bool TryGetSelectedDirection(out double3 direction) {
		direction = default;
		return _selected is not null && _directions.TryGetValue(_selected.Id, out direction);
	}

	/// <summary>
	/// Called every frame and never blocks: it starts the task once, then consumes the result
	/// exactly once after completion.
	/// </summary>
	private static void Load() {
		_loading ??= Task.Run(() => DeepSkyCatalog.Load(ModPaths.Combine("catalogs", "OpenNGC", "database_files", "NGC.csv"),
			ModPaths.Combine("catalogs", "OpenNGC", "database_files", "addendum.csv")));
		// Returns while the task runs, or once a catalog or error has already been stored.
		if (!_loading.IsCompleted || _catalog is not null || _error is not null) return;
		if (_loading.IsFaulted) {
			_error = _loading.Exception?.GetBaseException().Message ?? "unknown error";
			System.Console.WriteLine($"OhMyStars: could not load OpenNGC: {_loading.Exception}");
		} else {
			// The task is already complete here, so GetResult returns at once.
			_catalog = _loading.GetAwaiter().GetResult();
			_entries = _catalog.Entries.ToDictionary(entry => entry.Id);
			// Only entries with both RA and Dec get a direction.
			_directions = _catalog.Entries
				.Where(entry => entry.RaHours.HasValue && entry.DecDegrees.HasValue)
				.ToDictionary(entry => entry.Id, entry => StarDirectionConverter.RaDecToDirection(entry.RaHours!.Value, entry.DecDegrees!.Value));
			_visibility = new(_catalog);
		}
	}

	public static void Draw() {
		Load();
        if (_error is not null) {
			ImGui.TextWrapped($"OpenNGC load failed: {_error}");
			// Clearing both lets the next Load start a fresh task.
			if (ImGui.Button("Retry OpenNGC load")) { _loading = null; _error = null; }
			return;
		}
		if (_catalog is null) {
			ImGui.Text("Loading OpenNGC deep sky catalog...");
			return;
        }

        ImGui.Text("* Besides searching here you can mouse click on objects visible in the sky view!");

		ImGui.SetNextItemWidth(-1);
		if (ImGui.BeginCombo("##DeepSkyObjectType", _typePreview)) {
			if (ImGui.Selectable("Show all object types", _type is null)) {
				_type = null;
				_typePreview = "All object types";
				// Marks the search stale so it reruns once below rather than every frame.
				_searchDirty = true;
			}
			foreach (var type in TypeControls)
				if (ImGui.Selectable(type.SearchLabel, _type == type.Code)) {
					_type = type.Code;
					_typePreview = type.Name;
					_searchDirty = true;
				}
			ImGui.EndCombo();
		}
		ImGui.SetNextItemWidth(-1);
		if (ImGui.BeginCombo("##DeepSkyCatalog", _catalogPreview)) {
			foreach (var (kind, label, _) in CatalogControls)
				if (ImGui.Selectable(label, _searchCatalog == kind)) {
					_searchCatalog = kind;
					_catalogPreview = label;
					_searchDirty = true;
				}
			ImGui.EndCombo();
		}
		ImGui.Text("Search names / identifiers");
		ImGui.SetNextItemWidth(-1);
		if (ImGui.InputText("##DeepSkySearch", SearchBuffer)) {
			// InputText reports true only on edits; the query is trimmed before searching.
			_query = ((string)SearchBuffer.Value).Trim();
			_searchDirty = true;
		}
		// Searches only when type, catalog or query changed.
		if (_searchDirty) {
			_results = _catalog.Search(_query, _type, _searchCatalog);
			_resultPreview = $"Select an object ({_results.Length} matches)";
			_resultCount = $"{_results.Length} matching catalog entries";
			_searchDirty = false;
		}
		ImGui.SetNextItemWidth(-1);
			// With the Messier catalog chosen, Messier names are shown.
			bool messierLabels = _searchCatalog == DeepSkyCatalog.CatalogKind.Messier;
			string preview = _selected is null ? _resultPreview : (messierLabels ? _selected.MessierLabel : _selected.Label);
		if (ImGui.BeginCombo("##DeepSkyObjects", preview)) {
			// The clipper submits only the visible rows of a possibly long result list; -1 lets it
			// measure row height from the first item.
			var clipper = default(ImGuiListClipper);
			clipper.Begin(_results.Length, -1f);
			while (clipper.Step())
				for (int i = clipper.DisplayStart; i < clipper.DisplayEnd; i++) {
					var entry = _results[i];
					if (ImGui.Selectable(messierLabels ? entry.MessierSelectableLabel : entry.SelectableLabel, _selected?.Id == entry.Id)) _selected = entry;
				}
			clipper.End();
			if (_results.Length == 0) ImGui.Text("No matching objects.");
			ImGui.EndCombo();
		}
		ImGui.Text(_resultCount);

		ImGui.Separator();
		DrawOverlayControls();
		ImGui.Separator();
		DrawDetails();
	}

	private static void DrawOverlayControls() {
		// The custom button returns true when clicked, which toggles the flag.
		bool changed = OhMyStarsWindow.DrawCustomButton("Show deep sky objects", Settings.ShowHighlightCircles);
		if (changed) Settings.ShowHighlightCircles = !Settings.ShowHighlightCircles;
		changed |= ImGui.Checkbox("Show enabled rings / outlines even when this tab / window is closed", ref Settings.AlwaysShow);
		changed |= ImGui.Checkbox("Show nebula outlines", ref Settings.ShowNebulaOutlines);
		if (Settings.ShowNebulaOutlines) DeepSkyOutlineRenderer.DrawStatus(_catalog);
		changed |= ImGui.Checkbox("Include unknown magnitude (no V or B)", ref Settings.IncludeUnknownMagnitude);
		ImGui.Text("Show catalogs:");
		foreach (var (kind, _, label) in CatalogControls) {
			// "All" is a search choice only, not a display toggle.
			if (kind == DeepSkyCatalog.CatalogKind.All) continue;
			ImGui.SameLine();
			bool enabled = Settings.Catalogs[kind];
			if (ImGui.Checkbox(label, ref enabled)) {
				Settings.Catalogs[kind] = enabled;
				changed = true;
			}
		}
		if (ImGui.ArrowButton("##DeepSkyVisibilityOptions", _showVisibilityOptions ? ImGuiDir.Down : ImGuiDir.Right)) _showVisibilityOptions = !_showVisibilityOptions;
		ImGui.SameLine();
		ImGui.AlignTextToFramePadding();
		ImGui.Text("Visibility Filter Options");
		if (_showVisibilityOptions && ImGui.BeginTable("##DeepSkyStyles", 3, ImGuiTableFlags.SizingStretchProp)) {
			// The type column width is cached and recomputed on first use (width 0) or when font
			// or font size changes.
			if (_typeLabelWidth == 0 || !_labelFont.Equals(ImGui.GetFont()) || _labelFontSize != ImGui.GetFontSize()) {
				_labelFont = ImGui.GetFont();
				_labelFontSize = ImGui.GetFontSize();
				_typeLabelWidth = 0;
				foreach (var control in RingControls) _typeLabelWidth = float.Max(_typeLabelWidth, ImGui.CalcTextSize(control.Name).X);
			}
			// Longest type label plus the checkbox square (frame height) plus item spacing.
			ImGui.TableSetupColumn("Show object type", ImGuiTableColumnFlags.WidthFixed, _typeLabelWidth + ImGui.GetFrameHeight() + ImGui.GetStyle().ItemSpacing.X);
			ImGui.TableSetupColumn("Magnitude cutoff", ImGuiTableColumnFlags.WidthStretch);
			ImGui.TableSetupColumn("Color", ImGuiTableColumnFlags.WidthFixed, ImGui.GetFrameHeight());
			ImGui.TableHeadersRow();
			ImGui.TableNextRow();
			ImGui.TableNextColumn();
			var allTypes = Settings.AllTypesEnabled;
			if (ImGui.Checkbox("All object types##DeepSkyAllTypes", ref allTypes)) {
				Settings.AllTypesEnabled = allTypes;
				changed = true;
			}
			foreach (var control in RingControls) {
				var style = Settings.Styles[control.Code];
				ImGui.TableNextRow(); ImGui.TableNextColumn();
				changed |= ImGui.Checkbox(control.ToggleLabel, ref style.Enabled);
				ImGui.TableNextColumn(); ImGui.SetNextItemWidth(-1);
				// Updated before the slider so its format text shows the current cutoff.
				control.UpdateMagnitude(style.MagnitudeCutoff);
				changed |= KSA.ConsoleWidgets.SliderFloat(control.SliderId, ref style.MagnitudeCutoff, DeepSkySettings.MinMagnitudeCutoff, DeepSkySettings.MaxMagnitudeCutoff, control.MagnitudeText, false);
				ImGui.TableNextColumn();
				var rgb = new float3(style.Red, style.Green, style.Blue);
				if (ImGui.ColorEdit3(control.ColorId, ref rgb, ImGuiColorEditFlags.NoInputs)) { style.Red = rgb.X; style.Green = rgb.Y; style.Blue = rgb.Z; changed = true; }
			}
			ImGui.EndTable();
			}
		// Any change drops stale pick targets and restamps the change time, so a run of edits is
		// saved once after it settles.
		if (changed) {
			Targets.Clear();
			DeepSkyOutlineRenderer.ClearTargets();
			_pendingSettingsSave = true;
			_settingsChangedAt = System.Environment.TickCount64;
		}
	}
	private const long SliderSaveDelayMilliseconds = 250;
	private static bool _pendingSettingsSave;
	private static long _settingsChangedAt;
	/// <summary>
	/// Returns unless a save is pending. Without force it waits 250 ms after the last change and
	/// until the left mouse button is up, so dragging a slider does not save every frame; force
	/// saves at once.
	/// </summary>
	public static void FlushPendingSettings(bool force = false) {
		if (!_pendingSettingsSave || (!force && (System.Environment.TickCount64 - _settingsChangedAt < SliderSaveDelayMilliseconds || ImGui.IsMouseDown(ImGuiMouseButton.Left)))) return;
		OhMyStarsWindow.SaveSettings();
		_pendingSettingsSave = false;
	}
	private static bool _showVisibilityOptions;
	private static ImFontPtr _labelFont;
	private static float _labelFontSize;
	private static float _typeLabelWidth;

	private static void DrawDetails() {
		if (_selected is not { } entry) { ImGui.TextWrapped("Select a catalog entry above, or enable an object type and click one of its rings in the sky."); return; }
		var details = entry.DisplayDetails;
		ImGui.TextWrapped(entry.Label);
		ImGui.Text(details.Type);
		ImGui.TextWrapped(details.Identifiers);
		ImGui.TextWrapped(details.ApparentMagnitude);
		if (details.Distance is { } distance) ImGui.TextWrapped(distance);
		// CanDraw false: duplicates get a cross-reference hint, other entries a missing-position
		// note.
		if (!entry.CanDraw) ImGui.TextWrapped(entry.Type == "Dup" ? "Duplicate catalog entry: use the NGC / IC cross-reference above for the master object. No separate ring is drawn." : "This entry has no drawable sky position.");
		else if (!Settings.IsVisible(entry)) ImGui.TextWrapped("This object's ring is hidden by the current type, catalog or magnitude controls.");
		foreach (var line in details.FieldLines) ImGui.TextWrapped(line);
		ImGui.Separator();
		foreach (var line in details.NoteLines) ImGui.TextWrapped(line);
		if (details.NoteLines.Length == 0) ImGui.Text("No catalog notes recorded.");
	}

	/// <summary>
	/// Targets are cleared before every visibility check, so when the overlay is hidden nothing
	/// stays pickable. Colours are refreshed for every type before deciding whether anything is
	/// enabled. If no ring type and no outlines are enabled it returns before Load, so the catalog
	/// is not loaded for an unused overlay.
	/// </summary>
	public static void DrawOverlay(ImDrawListPtr draw, Camera camera, double3 center, double radius) {
		if (!Settings.ShowHighlightCircles) return;
		Targets.Clear();
		DeepSkyOutlineRenderer.ClearTargets();
		if (!TabVisible && !Settings.AlwaysShow) return;
		bool enabled = false;
		foreach (var type in TypeControls) {
			var style = Settings.Styles[type.Code];
			enabled |= style.Enabled && !type.SearchOnly;
			type.UpdateColor(style);
		}
		if (!enabled && !Settings.ShowNebulaOutlines) return;
		Load();
		if (_visibility is null) return;
		var entries = _visibility.GetEntries(Settings);
		var alignment = (StellariumRenderer.alignmentRotationXDegrees, StellariumRenderer.alignmentRotationYDegrees, StellariumRenderer.alignmentRotationZDegrees);
		bool entriesChanged = _visibleEntries != entries;
		if (entriesChanged) { _markers = new (DeepSkyCatalog.Entry, double3, TypeControl)[entries.Length]; _visibleEntries = entries; Targets.EnsureCapacity(entries.Length); }
		// Markers are rebuilt only when GetEntries returns a different array or the alignment
		// rotations change.
		if (entriesChanged || _alignment != alignment) {
			for (int i = 0; i < entries.Length; i++) { var entry = entries[i]; _markers[i] = (entry, StellariumRenderer.ApplyAlignment(_directions[entry.Id]), TypeControlsByCode[entry.Type]); }
			_alignment = alignment;
		}
		// Targets are collected only while the tab is visible and a window or crosshair picker is
		// active.
		bool pick = TabVisible && (OhMyStarsWindow.IsWindowPickerActive || TelescopeView.CrosshairPicking);
		DeepSkyOutlineRenderer.Draw(draw, camera, center, radius, _catalog, Settings, pick, _selected?.Id);
		foreach (var (entry, direction, control) in _markers) {
			// Projects the direction onto the sphere of the given radius around center before the
			// field-of-view test.
			var point = center + direction * radius;
			if (!camera.IsPointWithinFov(point) || !StellariumRenderer.IsVisibleFromCamera(point)) continue;
			var screen = StellariumRenderer.EgoToOverlayScreen(camera, point);
			if (pick) Targets.Add(new(entry.Id, screen.X, screen.Y));
			var ring = control.RingColor;
			// A thicker, mostly opaque black ring under the coloured one keeps it readable on
			// bright backgrounds.
			draw.AddCircle(screen, RingRadius, new(0, 0, 0, 200), 0, 3);
			draw.AddCircle(screen, RingRadius, ring, 0, 1.5f);
			// The selected object gets an extra yellow ring 3 px larger and a label 14 px to the
			// right.
			if (_selected?.Id == entry.Id) {
				draw.AddCircle(screen, RingRadius + 3, new(255, 255, 0, 255), 0, 1.5f);
				SkyLabelRenderer.Add(screen + new float2(14, 0), ring, entry.Label, 3);
			}
		}
	}
}
