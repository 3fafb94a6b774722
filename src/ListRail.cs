/*
 * Measure derives a scrollbar's track, thumb and maximum scroll from a list's size and content
 * height. RailDrag turns a held press on that track into a new scroll value by inverting the same
 * thumb-position formula.
 */
namespace TeamModVersions;

using System;

internal readonly record struct ListRail(ScreenRect Track, ScreenRect Thumb, float Maximum)
{
    internal bool Visible => Maximum > 0f && Track.Height > Thumb.Height;

    // The track is a 16-unit column on the list's right edge, spanning its full height.
    internal static ListRail Measure(ScreenRect list, float content, float scroll)
    {
        // The checks are written as negations so that NaN inputs also yield the hidden default
        // rail.
        if (!(content > list.Height) || !(list.Width >= 16f) || !(list.Height > 2f))
        {
            return default;
        }

        var track = new ScreenRect(list.X + list.Width - 16f, list.Y, 16f, list.Height);
        var maximum = content - list.Height;
        // A 200-high list with 800 of content gets a 50-high thumb; the floor is 24 or half the
        // list, whichever is smaller.
        var h = Math.Clamp(list.Height * (list.Height / content), Math.Min(24f, list.Height / 2f), list.Height);
        var travel = list.Height - h;
        var top = list.Y + (travel * Math.Clamp(scroll / maximum, 0f, 1f));
        return new ListRail(track, new ScreenRect(track.X, top, track.Width, h), maximum);
    }
}

// The same hold continues outside the column: the delta is taken in screen space, so the thumb keeps
// the pixel the press caught.
internal sealed class RailDrag
{
    private readonly ClosePressGate edge = new();
    private float grab;

    internal bool Held { get; private set; }

    internal void Reset()
    {
        edge.Reset();
        Held = false;
    }

    internal bool Sample(ListRail rail, CursorSample cursor, bool down, ref float scroll)
    {
        if (!cursor.Valid || !rail.Visible)
        {
            Reset();
            return false;
        }

        var fresh = edge.Sample(down, PanelHit.Inside(rail.Track, cursor.X, cursor.Y));
        if (!down)
        {
            Held = false;
            return false;
        }

        if (fresh)
        {
            Held = true;
            // A press on the thumb keeps its offset, while a press elsewhere on the track centres
            // the thumb under the cursor.
            grab = PanelHit.Inside(rail.Thumb, cursor.X, cursor.Y)
                ? cursor.Y - rail.Thumb.Y
                : rail.Thumb.Height / 2f;
        }

        if (!Held)
        {
            return false;
        }

        var travel = rail.Track.Height - rail.Thumb.Height;
        // With travel 150 and maximum 600, a thumb top 75 below the track maps to scroll 300.
        scroll = Math.Clamp((cursor.Y - rail.Track.Y - grab) / travel, 0f, 1f) * rail.Maximum;
        return true;
    }
}
