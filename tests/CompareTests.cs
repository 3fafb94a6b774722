/*
 * xUnit tests for the plug-in's pure logic. They check how ModVersion parses and orders version
 * strings, how Matrix.Build sorts a team's plug-in lists into matching rows and differing rows
 * with one cell per player, how PanelModel turns those lists into panel lines, status text and
 * scroll limits, and how NameMarkup reduces player names to coloured text runs. Each test builds
 * its input inline and compares against literal expected values, so no game or Unity object is
 * involved.
 */
using TeamModVersions;

namespace Tests;

public class ModVersionTests
{
    /// <summary>
    /// Only the sign of CompareTo is kept, so the asserts read as -1, 0 or 1 whatever size the raw
    /// difference is; the ! means each input here must parse, since Parse gives null on rejection.
    /// </summary>
    static int Compare(string a, string b) => Math.Sign(ModVersion.Parse(a)!.CompareTo(ModVersion.Parse(b)));

    [Fact]
    public void ParsesTwoToFourNumbersWithTagsAndBuild()
    {
        // Surrounding spaces are trimmed, the pre-release part splits on dots into the tags "rc"
        // and "1", and the +build part does not appear in Pre.
        var v = ModVersion.Parse(" 1.2.3.4-rc.1+build.5 ")!;
        Assert.Equal((1, 2, 3, 4), (v.Major, v.Minor, v.Patch, v.Revision));
        Assert.Equal(["rc", "1"], v.Pre);
        // Rejected inputs include a lone number, a "v" prefix, five numbers, an empty tag after
        // "-", a part above int.MaxValue, a non-ASCII tag and a 129-character string.
        foreach (var bad in new[] { "", " ", "1", "v1.0", "1.0.0.0.0", "1.0-", "99999999999.0", "1.0-é", "1." + new string('0', 127) })
            Assert.Null(ModVersion.Parse(bad));
    }

    [Fact]
    public void RanksNumbersThenReleaseOverPreReleaseThenTags()
    {
        // Parts compare as numbers: 10 beats 9 even though "1.10" sorts before "1.9" as text.
        Assert.Equal(1, Compare("1.10", "1.9"));
        Assert.Equal(0, Compare("1.2", "1.2.0.0"));
        Assert.Equal(1, Compare("1.2.0.1", "1.2.0"));
        // A release ranks above its own pre-release, while build metadata after "+" never affects
        // order.
        Assert.Equal(1, Compare("1.0.0", "1.0.0-beta"));
        Assert.Equal(0, Compare("1.0+a", "1.0+b"));
        // Numeric tags compare by value (10 over 9, 010 equal to 10), a word tag outranks a
        // numeric one, words compare as text, and with an equal prefix the longer tag list wins.
        Assert.Equal(1, Compare("1.0-alpha.10", "1.0-alpha.9"));
        Assert.Equal(0, Compare("1.0-010", "1.0-10"));
        Assert.Equal(1, Compare("1.0-alpha", "1.0-1"));
        Assert.Equal(1, Compare("1.0-beta", "1.0-alpha"));
        Assert.Equal(1, Compare("1.0-alpha.1", "1.0-alpha"));
        // Any parsed version ranks above null.
        Assert.Equal(1, ModVersion.Parse("0.0")!.CompareTo(null));
    }
}

public class MatrixTests
{
    /// <summary>
    /// Each mod's display name is its id upper-cased, which keeps the expected row names
    /// predictable.
    /// </summary>
    static PlayerColumn P(ulong id, params (string Id, string Version)[] mods) =>
        new(id, $"p{id}", mods.Select(m => new ModEntry(m.Id, m.Id.ToUpperInvariant(), m.Version)).ToArray());

    [Fact]
    public void MarksHighestLowerUnknownMissingAndUnsynced()
    {
        // 1.10 is the highest parseable version and so is Top, 1.2 is Lower, "beta" does not
        // parse, player 4 reported an empty list and player 5 a null one; Players counts the three
        // who listed the mod.
        var rows = Matrix.Build([P(1, ("a", "1.2")), P(2, ("a", "1.10")), P(3, ("a", "beta")), P(4), new(5, "p5", null)]).Differences;
        Assert.Equal([CellKind.Lower, CellKind.Top, CellKind.UnknownVersion, CellKind.NotReported, CellKind.NotSynced], rows.Single().Cells.Select(c => c.Kind));
        Assert.Equal(["1.2", "1.10", "版本未知", "未报告", "未同步"], rows.Single().Cells.Select(c => c.Text));
        Assert.Equal(3, rows.Single().Players);
    }

    [Fact]
    public void MatchesNeedEveryPlayerSameTextAndConfirmedRoster()
    {
        // "same" has identical text on both players; "text" compares equal (1.2 vs 1.2.0) yet
        // differs as text, so it stays a difference with both cells Top; "part" is missing for
        // player 2.
        PlayerColumn[] team = [P(1, ("same", "1.0"), ("text", "1.2"), ("part", "1.0")), P(2, ("same", "1.0"), ("text", "1.2.0"))];
        var shown = Matrix.Build(team, showMatches: true);
        Assert.Equal(["same"], shown.Matches.Select(r => r.Id));
        Assert.Equal(["text", "part"], shown.Differences.Select(r => r.Id));
        Assert.Equal([CellKind.Top, CellKind.Top], shown.Differences[0].Cells.Select(c => c.Kind));
        // Without the flag, matching rows are left out entirely while the two differences remain.
        Assert.Equal((0, 2), (Matrix.Build(team).Matches.Length, Matrix.Build(team).Differences.Length));
        // With the third argument false nothing counts as a match, and every row lands in
        // Differences in first-seen order.
        Assert.Empty(Matrix.Build(team, true, false).Matches);
        Assert.Equal(["same", "text", "part"], Matrix.Build(team, true, false).Differences.Select(r => r.Id));
    }

    [Fact]
    public void NamesRowByFirstOrdinalNameAndKeepsLastRepeatedEntry()
    {
        // Names "Zed", "  ", "Beta" and "Alpha" give "Alpha": the blank name is passed over even
        // though a space sorts before letters ordinally. Player 1's second "x" entry, version 2.0,
        // replaces the first, so all three cells read 2.0 and the row matches.
        var row = Matrix.Build([
            new(1, "a", [new("x", "Zed", "1.0"), new("x", "  ", "2.0")]),
            new(2, "b", [new("x", "Beta", "2.0")]),
            new(3, "c", [new("x", "Alpha", "2.0"), new(" ", "Blank", "1.0")])], true).Matches.Single();
        Assert.Equal("Alpha", row.Name);
        Assert.Equal(["2.0", "2.0", "2.0"], row.Cells.Select(c => c.Text));
    }
}

public class PanelModelTests
{
    static readonly ModEntry A = new("a", "A", "1.0"), B = new("b", "B", "1.0");

    static string[] Texts(PanelModel m) => m.Lines.Select(l => l.Text).ToArray();

    [Fact]
    public void SoloListsEveryOwnPluginUnderOneHeader()
    {
        var m = PanelModel.Create([new(1, "me", [A, B])], false, false, null);
        Assert.True(m.Solo);
        Assert.Equal("本机已加载的 BepInEx 插件 · 2", Texts(m)[0]);
        // Line order below the header is not asserted, so the names are sorted before comparing.
        Assert.Equal(["A", "B"], Texts(m)[1..].Order());
        Assert.Equal("本机 2 个插件 · 单机 / BOT 模式不比较队友", m.Status);
        // An own list that is empty and no player at all give different hints on the line after
        // the header.
        Assert.Equal("本机没有已加载的 BepInEx 插件（采集为空）。", Texts(PanelModel.Create([new(1, "me", [])], false, true, null))[1]);
        Assert.Equal("读不到本机 BepInEx 插件列表（采集为空）。", Texts(PanelModel.Create([], false, true, null))[1]);
    }

    [Fact]
    public void TeamHidesMatchesUntilShown()
    {
        PlayerColumn[] team = [new(1, "me", [A]), new(2, "mate", [A])];
        var hidden = PanelModel.Create(team, false, true, null);
        // With matches hidden, the header counts 0 differences and the only other line is the
        // filter hint, so FilterEmpty is true and there are no rows.
        Assert.Equal(["差异 / 待核对 · 0", PanelModel.FilterHintPrefix + "1 个已加载插件版本一致，当前设置下隐藏。按 F 查看全部清单。"], Texts(hidden));
        Assert.True(hidden.FilterEmpty);
        Assert.Equal(0, hidden.Rows);
        Assert.EndsWith(" · 按 F 查看全部", hidden.Status);
        var shown = PanelModel.Create(team, true, true, null);
        // Showing matches adds the empty-differences line and a second header counting the one
        // matching plug-in.
        Assert.Equal(["差异 / 待核对 · 0", "已报告的清单里没有待核对项。", "全队版本一致 · 1", "A"], Texts(shown));
        Assert.Equal(1, shown.Rows);
        Assert.Equal("已同步 2/2 人 · 仅比较已加载的 BepInEx 插件", shown.Status);
    }

    [Fact]
    public void EmptyTeamHintsAndStatusPriority()
    {
        // The hint differs between nobody having synced and synced players reporting empty lists.
        Assert.Equal("还没有可用的插件清单（采集为空），请等队友同步或检查本机 BepInEx 插件。", Texts(PanelModel.Create([new(1, "me", null), new(2, "mate", null)], false, true, null))[1]);
        Assert.Equal("已同步的人的清单里没有任何插件（采集为空）。", Texts(PanelModel.Create([new(1, "me", []), new(2, "mate", null)], false, true, null))[1]);
        PlayerColumn[] team = [new(1, "me", [A]), new(2, "mate", null)];
        // Status priority is shown here: a sync error overrides a notice, which overrides the
        // synced-count text.
        Assert.Equal("已同步 1/2 人 · 仅比较已加载的 BepInEx 插件", PanelModel.Create(team, false, true, null).Status);
        Assert.Equal("notice", PanelModel.Create(team, false, true, "notice").Status);
        Assert.Equal("同步暂不可用，正在重试。", PanelModel.Create(team, false, true, "notice", syncError: true).Status);
    }

    [Fact]
    public void ScrollsWithinContentAndPagesKeepingARow()
    {
        // One header and nine plug-ins give ten lines; at 28 pixels each, the content is 280 high,
        // so a 200-pixel view scrolls at most 80 and offsets clamp into 0 to 80.
        var m = PanelModel.Create([new(1, "me", Enumerable.Range(0, 9).Select(i => new ModEntry($"m{i}", $"M{i}", "1.0")).ToArray())], false, true, null);
        Assert.Equal(280, m.ContentHeight);
        Assert.Equal(80, m.MaxScroll(200));
        Assert.Equal(80, m.Scroll(50, 100, 200));
        Assert.Equal(0, m.Scroll(10, -100, 200));
        Assert.Equal(0, m.MaxScroll(400));
        // A page is the view height less one 28-pixel row (200 gives 172) but never less than one
        // row, as the 20-pixel view shows.
        Assert.Equal(172, m.PageStep(200));
        Assert.Equal(28, m.PageStep(20));
        Assert.Equal((1, 6), (m.FirstVisible(30), m.LastVisible(30, 100)));
        // Offsets past the end clamp both bounds to the last line index, 9; a model with no lines
        // gives -1.
        Assert.Equal((9, 9), (m.FirstVisible(1000), m.LastVisible(1000, 100)));
        Assert.Equal(-1, PanelModel.Blank.LastVisible(0, 100));
    }
}

public class NameMarkupTests
{
    static readonly Rgb Red = new(255, 0, 0), Blue = new(0, 0, 255);

    /// <summary>
    /// Each run prints as its text, plus #RRGGBB when it has a colour, with runs joined by "|".
    /// </summary>
    static string Show(NameRun[] runs) => string.Join("|", runs.Select(r => r.Color is { } c ? $"{r.Text}#{c.R:X2}{c.G:X2}{c.B:X2}" : r.Text));

    static string Parse(string raw) => Show(NameMarkup.Parse(raw));

    [Fact]
    public void ParsesColourTagsIntoRuns()
    {
        // Short hex repeats each digit (0f8 to 00FF88), an 8-digit value drops the alpha byte, tag
        // names ignore case and named colours resolve.
        Assert.Equal("a|b#FF0000|c#00FF88|d", Parse("a<color=#FF0000>b</color><#0f8>c</color>d"));
        Assert.Equal("x#112233", Parse("<color=#11223344>x"));
        Assert.Equal("x#FFA500", Parse("<COLOR=orange>x"));
        // An unknown or missing colour value leaves its text uncoloured, and its closing tag
        // returns to the outer red; a stray close is ignored.
        Assert.Equal("a#FF0000|b|c#FF0000", Parse("<color=red>a<color=nope>b</color>c"));
        Assert.Equal("a#FF0000|b", Parse("<color=red>a<color>b"));
        Assert.Equal("a", Parse("</color>a"));
    }

    [Fact]
    public void DropsLayoutTagsWithoutSplitting_KeepsUnknownTagsAsText()
    {
        // Layout tags vanish without splitting the run; unknown tags, a lone "<", an over-long tag
        // and tags inside noparse stay as literal text.
        Assert.Equal("ab", Parse("<b>a</b><size=20>b"));
        Assert.Equal("<foo>a|b#FF0000", Parse("<foo>a<#f00>b"));
        Assert.Equal("a<b", Parse("a<b"));
        string far = "<color=" + new string(' ', 60) + "red>a";
        Assert.Equal(far, Parse(far));
        Assert.Equal("<color=red>a</color>|b#FF0000", Parse("<noparse><color=red>a</color></noparse><color=red>b"));
    }

    [Fact]
    public void AppliesCaseTagsUnlessBothAreOpen()
    {
        Assert.Equal("AB|c", Parse("<uppercase>ab</uppercase>c"));
        // Under lowercase only, "A" becomes "a"; inside both case tags, "B" keeps the case it was
        // written in.
        Assert.Equal("a|B", Parse("<lowercase>A<uppercase>B</uppercase></lowercase>"));
    }

    [Fact]
    public void DropsControlsAndLoneSurrogates_KeepsPairs()
    {
        // Control characters and a lone high surrogate are removed, while a surrogate pair is kept
        // whole.
        Assert.Equal("abc😀", Parse("a\u0001b\uD800c😀"));
        // Adjacent same-coloured characters merge into one run once the blue control character is
        // dropped, and an entry containing a lone surrogate is dropped whole, including its "x".
        Assert.Equal("a😀#FF0000|c#0000FF", Show(NameMarkup.FromRendered([new("a", Red), new("\u0007", Blue), new("😀", Red), new("\uD800x", Red), new("c", Blue)])));
    }

    [Fact]
    public void RenderedNamesStopAtTheCharacterBudgetWithoutSplittingPairs()
    {
        var chars = Enumerable.Repeat(new NameChar("x", Red), 511).Append(new NameChar("😀", Red)).Append(new NameChar("y", Blue)).ToArray();
        // 511 x's plus a two-unit emoji would make 513, so the emoji and everything after it are
        // cut, leaving 511; 300 "xy" entries, 600 units without pairs, are cut to exactly 512.
        Assert.Equal(511, NameMarkup.Plain(NameMarkup.FromRendered(chars)).Length);
        Assert.Equal(512, NameMarkup.Plain(NameMarkup.FromRendered(Enumerable.Repeat(new NameChar("xy", Red), 300).ToArray())).Length);
    }

    [Fact]
    public void ResolvePrefersRenderedRunsAndAddsYouSuffixOnce()
    {
        var rendered = new Dictionary<ulong, NameRun[]> { [1] = [new("Me", Red)], [3] = [] };
        // Rendered runs win when present, with a separate suffix run added only when the player is
        // the local one; without rendered runs the fallback text is used as given, an existing
        // suffix is not doubled, and an empty fallback for the local player yields the suffix
        // alone.
        Assert.Equal("Me#FF0000|（你）", Show(NameMarkup.Resolve(1, 1, rendered, "ignored")));
        Assert.Equal("Me（你）", Show(NameMarkup.Resolve(2, 2, rendered, "Me（你）")));
        Assert.Equal("Bob（你）", Show(NameMarkup.Resolve(2, 1, rendered, "Bob（你）")));
        Assert.Equal("Me", Show(NameMarkup.Resolve(1, 0, null, "Me")));
        Assert.Equal("Cat", Show(NameMarkup.Resolve(3, 1, rendered, "Cat")));
        Assert.Equal("（你）", Show(NameMarkup.Resolve(3, 3, rendered, "")));
    }
}
