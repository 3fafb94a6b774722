namespace TeamModVersions;


internal readonly record struct ButtonBox(float Left, float Bottom, float Right, float Top)
{
    /// <summary>
    /// Negative when the edges are swapped; Valid rejects that.
    /// </summary>
    internal float Width => Right - Left;
    internal float Height => Top - Bottom;

    // All four edges finite and a positive extent on both axes.
    internal bool Valid =>
        float.IsFinite(Left) && float.IsFinite(Bottom) && float.IsFinite(Right) && float.IsFinite(Top)
        && Width > 0f
        && Height > 0f;

    /// <summary>
    /// Strict comparisons, so boxes that only share an edge do not count as intersecting.
    /// </summary>
    internal bool Intersects(ButtonBox b) => Left < b.Right && Right > b.Left && Bottom < b.Top && Top > b.Bottom;
}

// One lobby button.
internal readonly record struct LobbyButtonPlan(ulong Player, ButtonBox Rect);
