/*
 * Holds the engine-independent logic behind an in-game plugin comparison panel. Geometry helpers
 * turn screen rectangles, cursor positions and scale factors into canvas offsets, GUI coordinates
 * and hit tests. PanelModel turns per-player columns into a fixed-height list of header, hint and
 * row lines, with a status string and scroll and visibility math, and is built through Create or
 * taken from Failure or Blank. ClosePressGate, DriverLifetime, PressOwnership and WheelRouter keep
 * state between successive calls, so each must be sampled on the same stored instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TeamModVersions;

internal readonly record struct ScreenPoint(float X, float Y);
internal readonly record struct ScreenRect(float X, float Y, float Width, float Height);

internal static class PanelAnchor {
    /// <summary>
    /// Every flag must hold and both sizes must reach their minimums, so a 339x300 area stays
    /// hidden with the defaults.
    /// </summary>
    internal static bool PanelShown(bool open, bool active, bool pageInHierarchy, float width, float height, float minWidth = 340f, float minHeight = 220f) =>
        open && active && pageInHierarchy && width >= minWidth && height >= minHeight;
    /// <summary>
    /// Flips the vertical axis: rect (100,50,200,100) on a 1080-high screen gives (200, 980).
    /// </summary>
    internal static ScreenPoint Center(ScreenRect rect, float screenHeight) =>
        new(rect.X + rect.Width * 0.5f, screenHeight - (rect.Y + rect.Height * 0.5f));
    /// <summary>
    /// Measures the target from the screen centre and divides by the scale, with a non-positive
    /// scale treated as 1; target (1160,640) on 1920x1080 at scale 2 gives (100,50).
    /// </summary>
    internal static ScreenPoint CanvasOffset(ScreenPoint target, float screenWidth, float screenHeight, float scaleFactor) {
        float scale = scaleFactor > 0f ? scaleFactor : 1f;
        return new(
            (target.X - screenWidth * 0.5f) / scale,
            (target.Y - screenHeight * 0.5f) / scale);
    }
    internal static ScreenPoint CanvasCenter(ScreenRect canvas) =>
        new(canvas.X + canvas.Width * 0.5f, canvas.Y + canvas.Height * 0.5f);
    /// <summary>
    /// Local units per pixel are the inverse of the scale, so scale 2 gives 0.5 on both axes.
    /// </summary>
    internal static ScreenPoint LocalPerPixel(float scaleFactor) {
        float scale = scaleFactor > 0f ? scaleFactor : 1f;
        return new(1f / scale, 1f / scale);
    }
    /// <summary>
    /// X comes only from deltaX.X and Y only from deltaY.Y; a non-positive sample or non-finite
    /// delta yields 0, which IsSane then rejects.
    /// </summary>
    internal static ScreenPoint LocalPerPixel(ScreenPoint deltaX, ScreenPoint deltaY, float sampleX, float sampleY) =>
        new(PerPixel(deltaX.X, sampleX), PerPixel(deltaY.Y, sampleY));
    internal static ScreenPoint BoxSize(ScreenPoint perPixel, float widthPixels, float heightPixels) =>
        new(perPixel.X * widthPixels, perPixel.Y * heightPixels);
    /// <summary>
    /// Rejects zero, negative, non-finite or oversized per-pixel values before they are used to
    /// size a box.
    /// </summary>
    internal static bool IsSane(ScreenPoint perPixel, float maxPerPixel = 4096f) =>
        float.IsFinite(perPixel.X) && float.IsFinite(perPixel.Y) &&
        perPixel.X > 0f && perPixel.Y > 0f && perPixel.X <= maxPerPixel && perPixel.Y <= maxPerPixel;
    private static float PerPixel(float delta, float sample) =>
        sample > 0f && float.IsFinite(delta) ? Math.Abs(delta) / sample : 0f;
}

internal enum PanelLineKind { Header, Hint, Row }

/// <summary>
/// Row is null for header and hint lines; Text carries the label to draw.
/// </summary>
internal readonly record struct PanelLine(PanelLineKind Kind, ModRow? Row, string Text);

internal sealed class PanelModel {
    internal const float RowHeight = 28f;
    internal const string FilterHintPrefix = "差异 0：全部 ";
    private PanelModel(PlayerColumn[] columns, ModSections sections, PanelLine[] lines, bool solo,
        bool showAll, bool collectionEmpty, bool filterEmpty, string status) {
        Columns = columns; Sections = sections; Lines = lines; Solo = solo;
        ShowAll = showAll; CollectionEmpty = collectionEmpty; FilterEmpty = filterEmpty; Status = status;
    }
    internal PlayerColumn[] Columns { get; }
    internal ModSections Sections { get; }
    internal PanelLine[] Lines { get; }
    internal bool Solo { get; }
    internal bool ShowAll { get; }
    internal bool CollectionEmpty { get; }
    internal bool FilterEmpty { get; }
    internal string Status { get; }
    /// <summary>
    /// Counts the displayed sections, so when matches are hidden only differences are counted.
    /// </summary>
    internal int Rows => Sections.Differences.Length + Sections.Matches.Length;

    internal static PanelModel Create(PlayerColumn[] columns, bool showMatches, bool rosterConfirmed,
        string? notice, bool syncError = false) {
        // Zero or one column means there is no teammate to compare against.
        bool solo = columns.Length <= 1;
        // All matches are requested here regardless of showMatches; hiding them happens further
        // down, so the counts used in headers and status always include matches.
        ModSections all = Matrix.Build(columns, true, rosterConfirmed);
        bool showAll = solo || showMatches;
        int total = all.Differences.Length + all.Matches.Length;
        bool collectionEmpty = total == 0;
        // A column counts as synced only when its Mods is non-null, even if that list is empty.
        int synced = columns.Count(c => c.Mods != null);
        List<PanelLine> lines = new();
        ModSections display = all;
        if (solo) {
            lines.Add(new(PanelLineKind.Header, null, $"本机已加载的 BepInEx 插件 · {total}"));
            if (collectionEmpty) lines.Add(new(PanelLineKind.Hint, null, LocalEmptyHint(columns)));
            foreach (var row in all.Differences) lines.Add(new(PanelLineKind.Row, row, row.Name));
            foreach (var row in all.Matches) lines.Add(new(PanelLineKind.Row, row, row.Name));
            display = new(all.Differences, all.Matches);
        } else {
            lines.Add(new(PanelLineKind.Header, null, $"差异 / 待核对 · {all.Differences.Length}"));
            if (collectionEmpty) lines.Add(new(PanelLineKind.Hint, null, SyncEmptyHint(synced)));
            else if (all.Differences.Length == 0)
                lines.Add(new(PanelLineKind.Hint, null, showAll
                    ? "已报告的清单里没有待核对项。"
                    : $"{FilterHintPrefix}{all.Matches.Length} 个已加载插件版本一致，当前设置下隐藏。按 F 查看全部清单。"));
            foreach (var row in all.Differences) lines.Add(new(PanelLineKind.Row, row, row.Name));
            if (showAll && all.Matches.Length > 0) {
                lines.Add(new(PanelLineKind.Header, null, $"全队版本一致 · {all.Matches.Length}"));
                foreach (var row in all.Matches) lines.Add(new(PanelLineKind.Row, row, row.Name));
            }
            // Drops matches from Sections when they are hidden, so Sections and Rows agree with
            // the lines shown.
            if (!showAll) display = new(all.Differences, Array.Empty<ModRow>());
        }
        // True when only the filter hint is visible in a multiplayer view: no differences exist
        // but hidden matches do. This adds the F-key suffix to the status.
        bool filterEmpty = !solo && !showAll && all.Differences.Length == 0 && all.Matches.Length > 0;
        // An explicit syncError wins over any notice, and a notice wins over the generated text.
        string status = syncError ? "同步暂不可用，正在重试。" : notice ?? (solo
            ? $"本机 {total} 个插件 · 单机 / BOT 模式不比较队友"
            : $"已同步 {synced}/{columns.Length} 人 · 仅比较已加载的 BepInEx 插件" + (filterEmpty ? " · 按 F 查看全部" : string.Empty));
        return new(columns, display, lines.ToArray(), solo,
            showAll, collectionEmpty, filterEmpty, status);
    }

    /// <summary>
    /// Has no columns or rows, CollectionEmpty set, and a single hint line.
    /// </summary>
    internal static PanelModel Failure() => new(Array.Empty<PlayerColumn>(),
        new(Array.Empty<ModRow>(), Array.Empty<ModRow>()),
        new[] { new PanelLine(PanelLineKind.Hint, null, "读取大厅模组清单失败，正在重试。") },
        false, false, true, false, "同步暂不可用，正在重试。");

    /// <summary>
    /// A first column with a non-null but empty Mods list is reported as empty rather than
    /// unreadable.
    /// </summary>
    private static string LocalEmptyHint(PlayerColumn[] columns) => columns.Length != 0 && columns[0].Mods != null
        ? "本机没有已加载的 BepInEx 插件（采集为空）。"
        : "读不到本机 BepInEx 插件列表（采集为空）。";

    private static string SyncEmptyHint(int ready) => ready == 0
        ? "还没有可用的插件清单（采集为空），请等队友同步或检查本机 BepInEx 插件。"
        : "已同步的人的清单里没有任何插件（采集为空）。";

    /// <summary>
    /// Every line has the same height, so 10 lines give 280.
    /// </summary>
    internal float ContentHeight => Lines.Length * RowHeight;
    /// <summary>
    /// Content 280 in a 200 viewport allows 80 of scroll; a negative viewport counts as 0.
    /// </summary>
    internal float MaxScroll(float viewport) => Math.Max(0f, ContentHeight - Math.Max(0f, viewport));
    internal float Scroll(float current, float delta, float viewport) => Math.Clamp(current + delta, 0f, MaxScroll(viewport));
    /// <summary>
    /// Pages by one row less than the viewport so one row stays in view, and never by less than one
    /// row; a viewport of 200 steps 172.
    /// </summary>
    internal float PageStep(float viewport) => Math.Max(RowHeight, viewport - RowHeight);

    /// <summary>
    /// A scroll of 60 gives floor(60/28) = 2, clamped into the line range.
    /// </summary>
    internal int FirstVisible(float scroll) => Lines.Length == 0 ? 0 : Math.Clamp((int)MathF.Floor(Math.Max(0f, scroll) / RowHeight), 0, Lines.Length - 1);
    internal int LastVisible(float scroll, float viewport) {
        if (Lines.Length == 0) return -1;
        // Adds one row to the ceiling to cover rows cut at both edges. A viewport of 200 gives
        // ceil(7.14)+1 = 9, so a scroll of 60 ends at min(n-1, 11). An empty list returns -1, so a
        // loop from FirstVisible draws nothing.
        int capacity = Math.Max(1, (int)MathF.Ceiling(Math.Max(0f, viewport) / RowHeight) + 1);
        return Math.Min(Lines.Length - 1, FirstVisible(scroll) + capacity);
    }

    internal static readonly PanelModel Blank = new(Array.Empty<PlayerColumn>(),
        new(Array.Empty<ModRow>(), Array.Empty<ModRow>()), Array.Empty<PanelLine>(), false,
        false, false, false, string.Empty);
}

internal readonly record struct CursorSample(bool Valid, float X, float Y, string Source) {
    internal static CursorSample Invalid(string source) => new(false, 0f, 0f, source);
}

internal static class PointerMath {
    /// <summary>
    /// Converts a bottom-origin screen Y into a top-origin GUI Y. It fails on an unusable screen
    /// height, non-finite coordinates or a depth of zero or less, leaving both outputs at 0 with a
    /// reason in note.
    /// </summary>
    internal static bool TryGui(float screenX, float screenYFromBottom, float depth, float screenHeight, out float guiX, out float guiY, out string note) {
        guiX = guiY = 0f;
        if (!float.IsFinite(screenHeight) || screenHeight <= 0f) { note = "屏幕高度不可用"; return false; }
        if (!float.IsFinite(screenX) || !float.IsFinite(screenYFromBottom)) { note = "光标投影不是有限数"; return false; }
        if (!float.IsFinite(depth) || depth <= 0f) { note = "光标在菜单相机后面（z<=0）"; return false; }
        guiX = screenX;
        guiY = screenHeight - screenYFromBottom;
        note = string.Empty;
        return true;
    }
}

internal static class PanelHit {
    /// <summary>
    /// Half-open on the right and bottom edges; a rect with zero or negative size never hits.
    /// </summary>
    internal static bool Inside(ScreenRect rect, float x, float y) =>
        rect.Width > 0f && rect.Height > 0f &&
        x >= rect.X && x < rect.X + rect.Width && y >= rect.Y && y < rect.Y + rect.Height;
    /// <summary>
    /// x and y are relative to the panel's origin, and the size is taken as given.
    /// </summary>
    internal static ScreenRect Offset(ScreenRect panel, float x, float y, float width, float height) =>
        new(panel.X + x, panel.Y + y, width, height);
}

/// <summary>
/// Counts a close only on a press edge inside the close area after a release has been seen. After
/// construction or Reset, a button already held cannot close. After a close, the button must be
/// released before the next one can count.
/// </summary>
internal sealed class ClosePressGate {
    private bool down;
    private bool armed;
    internal bool Down => down;
    internal int Closes { get; private set; }
    internal void Reset() { down = false; armed = false; }
    internal bool Sample(bool buttonDown, bool insideClose) {
        // pressed is the rising edge: down now but not at the previous sample.
        bool pressed = buttonDown && !down;
        down = buttonDown;
        if (!buttonDown) { armed = true; return false; }
        if (!pressed || !armed || !insideClose) return false;
        armed = false;
        Closes++;
        return true;
    }
}

internal sealed class DriverLifetime {
    internal bool Running { get; private set; } = true;
    internal bool MouseActions { get; private set; }
    /// <summary>
    /// Has no effect once shutdown has begun.
    /// </summary>
    internal void EnableMouseActions() { if (Running) MouseActions = true; }
    /// <summary>
    /// Returns true only on the first call, so shutdown work runs once.
    /// </summary>
    internal bool BeginShutdown() {
        if (!Running) return false;
        Running = MouseActions = false;
        return true;
    }
}

internal enum PressSource { None, Page, Mouse }

/// <summary>
/// A mutable struct, so calls made on a copy leave the stored value unchanged.
/// </summary>
internal struct PressOwnership {
    internal const double MaxSeconds = 1d;
    internal bool Armed { get; private set; }
    internal double ArmedAt { get; private set; }
    /// <summary>
    /// A non-finite time is stored as 0.
    /// </summary>
    internal void Arm(double now) { Armed = true; ArmedAt = double.IsFinite(now) ? now : 0d; }
    /// <summary>
    /// While the press stays confirmed down, the timestamp is refreshed so the window keeps
    /// extending; a release or bad time clears it.
    /// </summary>
    internal void Observe(bool confirmedDown, double now) {
        if (!confirmedDown || !double.IsFinite(now)) { Clear(); return; }
        if (Armed) ArmedAt = now;
    }
    internal void Clear() { Armed = false; ArmedAt = 0d; }
    /// <summary>
    /// Suppresses only while armed on the same active page within one second of ArmedAt. Armed at
    /// 10.0, a call at 10.8 returns true, while one at 11.2 clears and returns false.
    /// </summary>
    internal bool ShouldSuppress(bool samePage, bool pageActive, double now) {
        if (!Armed) return false;
        if (!samePage || !pageActive) { Clear(); return false; }
        if (!double.IsFinite(now) || now - ArmedAt > MaxSeconds) { Clear(); return false; }
        return true;
    }
}

internal enum WheelSource { None, Native, Physical }

internal sealed class WheelRouter {
    internal const float RowsPerNotch = 3f;
    internal const float MaxNotches = 5f;
    /// <summary>
    /// Last native value seen; Reset clears it but Suspend keeps it, so a repeated native value
    /// after Suspend still counts as unchanged.
    /// </summary>
    private float previous;
    internal WheelSource Source { get; private set; }
    internal float ObservedNative { get; private set; }
    internal float ObservedPhysical { get; private set; }
    internal void Reset() { previous = 0f; Source = WheelSource.None; ObservedNative = 0f; ObservedPhysical = 0f; }
    internal void Suspend() { Source = WheelSource.None; ObservedNative = 0f; ObservedPhysical = 0f; }
    internal float Sample(float native, float physical, float rowHeight, float maxPixels) {
        if (!float.IsFinite(native)) native = 0f;
        if (!float.IsFinite(physical)) physical = 0f;
        ObservedNative = native;
        ObservedPhysical = physical;
        // A native value equal to the previous sample is treated as stale, letting a nonzero
        // physical value win.
        bool nativeChanged = native != 0f && native != previous;
        previous = native;
        Source = WheelSource.None;
        if (nativeChanged) { Source = WheelSource.Native; return Pixels(native, rowHeight, maxPixels); }
        if (physical != 0f) { Source = WheelSource.Physical; return Pixels(physical, rowHeight, maxPixels); }
        return 0f;
    }
    internal static float Pixels(float raw, float rowHeight, float maxPixels) {
        if (!float.IsFinite(raw) || raw == 0f) return 0f;
        float notches = MathF.Abs(raw);
        // Magnitudes below 1 are scaled up by 10, so 0.3 becomes 3 notches.
        if (notches < 1f) notches *= 10f;
        notches = MathF.Min(notches, MaxNotches);
        // At a row height of 28, raw -1 gives 84. Raw 8 is capped to 5 notches, 420, and then to
        // maxPixels.
        float pixels = MathF.Min(notches * rowHeight * RowsPerNotch, MathF.Max(0f, maxPixels));
        // The sign is inverted, so negative raw input scrolls forward.
        return raw < 0f ? pixels : -pixels;
    }
}
