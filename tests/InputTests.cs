/*
 * Runs the lobby's button placement, list-scroll and press-handling rules as pure functions and
 * small state machines, with no game objects involved. Button placement takes an anchor box and
 * the boxes already taken, and returns a rectangle or null. The rail tests measure a track and a
 * thumb from a list rectangle, then feed cursor samples into a RailDrag that carries press state
 * from one sample to the next. The press and wheel tests step ClosePressGate, PressOwnership and
 * WheelRouter through timed samples, so the order of calls inside each test matters.
 */
using TeamModVersions;

namespace Tests;

public class ButtonLayoutTests
{
    /// <summary>
    /// ButtonBox values here read as left, top, right and bottom. Clothes is the usual anchor and
    /// Template is the fallback one.
    /// </summary>
    static readonly ButtonBox Clothes = new(0, 0, 60, 32), Template = new(0, 100, 140, 136);

    /// <summary>
    /// Calls Place with player 7 and a far right edge of 1000, so each test varies only the anchor,
    /// edge, seat kind or blockers it names.
    /// </summary>
    static ButtonBox? Place(ButtonBox? clothes, float right = 1000, bool local = true, params ButtonBox[] taken) =>
        ButtonLayout.Place(7, local, clothes, Template, right, taken)?.Rect;

    [Fact]
    public void PlacesBesideTheAnchorSizedFromItsHeight()
    {
        // A 32-high anchor gives a button 24 high and 78 wide, starting 4 units to its right. A
        // 100-high anchor gives 28 by 91, and a 10-high one gives 20 by 68.
        Assert.Equal(new ButtonBox(64, 0, 142, 24), Place(Clothes));
        Assert.Equal(new ButtonBox(64, 0, 155, 28), Place(new(0, 0, 60, 100)));
        Assert.Equal(new ButtonBox(64, 0, 132, 20), Place(new(0, 0, 60, 10)));
        // A null template does not stop placement when the anchor itself is usable, and the result
        // carries the player id through.
        Assert.Equal(7UL, ButtonLayout.Place(7, true, Clothes, null, 1000, [])?.Player);
    }

    [Fact]
    public void NeedsAPlayerAFiniteEdgeAndAnAnchorTheSeatMayUse()
    {
        // For a local seat, player 0, a NaN right edge, a missing anchor and an inverted anchor
        // all give null.
        Assert.Null(ButtonLayout.Place(0, true, Clothes, null, 1000, []));
        Assert.Null(Place(Clothes, float.NaN));
        Assert.Null(Place(null));
        Assert.Null(Place(new(60, 0, 0, 32)));
        // For a non-local seat, an inverted anchor is replaced by Template. Its right edge of 140
        // plus 4 gives 144, its height of 36 gives a button 27 high, and the width comes to 87.75.
        Assert.Equal(new ButtonBox(144, 100, 231.75f, 127), Place(new(60, 0, 0, 32), local: false));
    }

    [Fact]
    public void SlidesPastBlockers_NarrowsBeforeOne_GivesUpWithoutRoom()
    {
        // A blocker spanning 70 to 100 overlaps the first spot, so the button moves to 4 past the
        // blocker's right edge, 104, and keeps its width of 78.
        Assert.Equal(new ButtonBox(104, 0, 182, 24), Place(Clothes, taken: new ButtonBox(70, 0, 100, 20)));
        // None of these blockers count: one starts below the button's 24-unit height, one lies
        // left of x 64, and one has a NaN edge.
        Assert.Equal(new ButtonBox(64, 0, 142, 24), Place(Clothes, taken: [new(70, 28, 100, 40), new(10, 0, 60, 20), new(70, 0, 100, float.NaN)]));
        // A blocker starting at 140 leaves the button in its spot but trims its right edge to 136,
        // 4 short of the blocker.
        Assert.Equal(new ButtonBox(64, 0, 136, 24), Place(Clothes, taken: new ButtonBox(140, 0, 200, 20)));
        // With the edge at 120, a 78-wide button starting at 64 would end at 142, so there is no
        // room and the result is null.
        Assert.Null(Place(Clothes, 120));
        // Sliding past the blocker to 154 would put the right edge at 232, beyond the edge at 200,
        // so placement gives up instead of narrowing.
        Assert.Null(Place(Clothes, 200, taken: new ButtonBox(70, 0, 150, 20)));
    }

    [Fact]
    public void AnchorPrefersClothesRememberedTemplateThenLowestGear()
    {
        // Among the gear boxes, y 0 and y 0.4 count as the same row and the one further left wins.
        // The first box starts at y 5 and loses to both, and the last has a NaN edge.
        ButtonBox remembered = new(1, 1, 2, 2), low = new(50, 0, 60, 10), lowLeft = new(40, 0.4f, 45, 10);
        ButtonBox[] gear = [new(0, 5, 10, 10), low, lowLeft, new(0, -9, 10, float.NaN)];
        // With a false first argument, the anchor falls through from clothes to the remembered box
        // and then to Template.
        Assert.Equal(Clothes, ButtonLayout.Anchor(false, Clothes, remembered, gear, Template));
        Assert.Equal(remembered, ButtonLayout.Anchor(false, null, remembered, gear, Template));
        Assert.Equal(Template, ButtonLayout.Anchor(false, null, null, gear, Template));
        // With a true first argument, only gear is considered. It never falls back to Template, so
        // an empty gear list gives null.
        Assert.Equal(lowLeft, ButtonLayout.Anchor(true, null, null, gear, Template));
        Assert.Null(ButtonLayout.Anchor(true, null, null, [], Template));
    }
}

public class ListRailTests
{
    /// <summary>
    /// ScreenRect reads as x, y, width and height, so this is a 200 by 200 list starting at y 100.
    /// </summary>
    static readonly ScreenRect List = new(0, 100, 200, 200);

    /// <summary>
    /// Builds a valid cursor sample at the given point; the last argument is only a label.
    /// </summary>
    static CursorSample At(float x, float y) => new(true, x, y, "test");

    [Fact]
    public void SizesAndPlacesTheThumbFromTheVisibleShare()
    {
        // With 800 units of content in a 200-high view, the track is the list's right 16 units.
        // The thumb is 200·200/800 = 50 high, and the scroll range is 800 − 200 = 600.
        var rail = ListRail.Measure(List, 800, 0);
        Assert.Equal(new ListRail(new(184, 100, 16, 200), new(184, 100, 16, 50), 600), rail);
        // At full scroll the thumb's top is at 100 + (200 − 50) = 250. A scroll of 9000 is clamped
        // to the same place.
        Assert.Equal(250, ListRail.Measure(List, 800, 600).Thumb.Y);
        Assert.Equal(250, ListRail.Measure(List, 800, 9000).Thumb.Y);
        // 8000 units of content would give a thumb 5 high, which is raised to 24.
        Assert.Equal(24, ListRail.Measure(List, 8000, 0).Thumb.Height);
        // The rail is hidden when the content fits, when the list is too narrow for it, or when
        // the content height is NaN.
        Assert.False(ListRail.Measure(List, 200, 0).Visible);
        Assert.False(ListRail.Measure(List with { Width = 10 }, 800, 0).Visible);
        Assert.False(ListRail.Measure(List, float.NaN, 0).Visible);
    }

    [Fact]
    public void DragKeepsTheGrabbedPixel_TrackPressCentresTheThumb_ReleaseEnds()
    {
        var rail = ListRail.Measure(List, 800, 0);
        var drag = new RailDrag();
        float scroll = 0;
        // A drag must begin with a fresh press, so this first sample, with the button up, only
        // records the release.
        Assert.False(drag.Sample(rail, At(190, 110), false, ref scroll));
        Assert.True(drag.Sample(rail, At(190, 110), true, ref scroll));
        // While the button is held, only vertical movement counts. Moving 75 units down a 150-unit
        // free track with a 600 range gives 75/150 × 600 = 300, even with x far off the rail.
        Assert.True(drag.Sample(rail, At(400, 185), true, ref scroll));
        Assert.Equal(300, scroll);
        Assert.False(drag.Sample(rail, At(400, 185), false, ref scroll));
        Assert.False(drag.Held);
        // The thumb now spans 175 to 225. A press on the track below it centres the thumb on y
        // 250, which puts its top at 225 and the scroll at (225 − 100) × 4 = 500.
        Assert.True(drag.Sample(rail, At(190, 250), true, ref scroll));
        Assert.Equal(500, scroll);
        // An invalid cursor ends the drag the same way a release does.
        Assert.False(drag.Sample(rail, CursorSample.Invalid("gone"), true, ref scroll));
        Assert.False(drag.Held);
    }

    [Fact]
    public void PressStartedOffTheTrackNeverDrags()
    {
        var rail = ListRail.Measure(List, 800, 0);
        var drag = new RailDrag();
        float scroll = 0;
        drag.Sample(rail, At(50, 150), false, ref scroll);
        // A press that starts off the rail is never owned by it, so moving onto the rail while
        // still holding does not start a drag.
        Assert.False(drag.Sample(rail, At(50, 150), true, ref scroll));
        Assert.False(drag.Sample(rail, At(190, 150), true, ref scroll));
        Assert.Equal(0, scroll);
    }
}

public class PressTests
{
    [Fact]
    public void CloseGateFiresOnlyOnAFreshPressInsideAfterARelease()
    {
        var gate = new ClosePressGate();
        // Sample takes the button state first and whether the cursor is inside second. The first
        // press fires nothing because no release has been seen yet.
        Assert.False(gate.Sample(true, true));
        Assert.False(gate.Sample(false, true));
        // A press that starts outside is not a fresh press inside, so the next held sample inside
        // still does not fire.
        Assert.False(gate.Sample(true, false));
        Assert.False(gate.Sample(true, true));
        gate.Sample(false, true);
        // Only after a release inside does a press inside fire, and it fires once per press.
        Assert.True(gate.Sample(true, true));
        Assert.False(gate.Sample(true, true));
        // Reset forgets the last release, so a press right after it does not fire. Closes counts
        // the one close that did happen.
        gate.Reset();
        Assert.False(gate.Sample(true, true));
        Assert.Equal(1, gate.Closes);
    }

    [Fact]
    public void OwnershipLastsWhileHeldWithinASecondOnTheSameActivePage()
    {
        var owned = new PressOwnership();
        // The arguments are held, active page and time. An unarmed ownership never suppresses.
        Assert.False(owned.ShouldSuppress(true, true, 0));
        owned.Arm(10);
        // One second after arming at 10 the press is still owned. At 1.5 seconds it has lapsed,
        // and the ownership disarms itself.
        Assert.True(owned.ShouldSuppress(true, true, 11));
        Assert.False(owned.ShouldSuppress(true, true, 11.5));
        Assert.False(owned.Armed);
        owned.Arm(10);
        // Observing the held button at 10.8 renews the window, so 11.5 is still inside it.
        // Observing a release disarms at once.
        owned.Observe(true, 10.8);
        Assert.True(owned.ShouldSuppress(true, true, 11.5));
        owned.Observe(false, 11.6);
        Assert.False(owned.Armed);
        owned.Arm(10);
        // A released button and an inactive page both end the suppression; the released button
        // also disarms.
        Assert.False(owned.ShouldSuppress(false, true, 10));
        Assert.False(owned.Armed);
        owned.Arm(10);
        Assert.False(owned.ShouldSuppress(true, false, 10));
        // A NaN arming time is stored as 0.
        owned.Arm(double.NaN);
        Assert.Equal(0, owned.ArmedAt);
    }

    [Fact]
    public void WheelTakesFreshNativeThenPhysicalAndScalesNotches()
    {
        var wheel = new WheelRouter();
        // One fresh native notch of −1 scrolls 3 rows of 28, which is 84 units. The same native
        // value a second time is not fresh and scrolls nothing.
        Assert.Equal(84, wheel.Sample(-1, 0, 28, 1000));
        Assert.Equal(WheelSource.Native, wheel.Source);
        Assert.Equal(0, wheel.Sample(-1, 0, 28, 1000));
        // When the native value is stale, the physical wheel is used instead: one notch of 1 gives
        // −84.
        Assert.Equal(-84, wheel.Sample(-1, 1, 28, 1000));
        Assert.Equal(WheelSource.Physical, wheel.Source);
        // Non-finite input scrolls nothing.
        Assert.Equal(0, wheel.Sample(float.NaN, float.PositiveInfinity, 28, 1000));
        // A fractional notch still counts as a whole one. Seven notches are capped at 5, giving
        // −420. The last argument caps the pixels, as with 100 here, and a negative one stops
        // scrolling.
        Assert.Equal(-84, WheelRouter.Pixels(0.1f, 28, 1000), 3);
        Assert.Equal(-420, WheelRouter.Pixels(7, 28, 1000));
        Assert.Equal(100, WheelRouter.Pixels(-7, 28, 100));
        Assert.Equal(0, WheelRouter.Pixels(5, 28, -1));
    }
}
