/*
 * Drives the loaded plug-in through a Player fixture that acts as the game's lobby. A test builds
 * the player with plug-ins, bots or config and adds teammates with their member data. It then
 * advances frames, opens the panel for a seat, clicks or presses keys, and reads what was drawn
 * through Labels, Shows, After and Y. Unloading through the chainloader must remove everything the
 * load added.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using HarmonyLib;
using TeamModVersions;
using UnityEngine;
using static Tests.Player;

namespace Tests;

// One test a job (DESIGN.md J1-J12), through the plug-in as BepInEx loads it and the lobby drives it.
public class JobTests
{
    /// <summary>
    /// Lists the three game methods the plug-in must have patched while it is loaded.
    /// </summary>
    static readonly MethodBase[] Patched =
    [
        AccessTools.Method(typeof(CM_PageLoadout), nameof(CM_PageLoadout.SetPageActive)),
        AccessTools.Method(typeof(CM_PageLoadout), nameof(CM_PageLoadout.SetPopupVisible), [typeof(bool)]),
        AccessTools.Method(typeof(CM_PageBase), nameof(CM_PageBase.UpdateButtonPress)),
    ];

    /// <summary>
    /// Returns true when Harmony lists the plug-in's id among the method's patch owners; an
    /// unpatched method gives false.
    /// </summary>
    static bool Owns(MethodBase m) => Harmony.GetPatchInfo(m)?.Owners.Contains(Plugin.Id) ?? false;

    // Thirty plug-ins at 2.0.0 against a teammate's 1.0.0: a list longer than the panel.
    static Player Long()
    {
        var p = new Player(Enumerable.Range(0, 30).Select(i => new BepInPlugin($"test.mod{i:00}", $"Mod{i:00}", "2.0.0")).ToArray());
        p.Member(Mate, "Bob", 1, Mods("1.0.0"));
        // Leaves the panel open on the own seat, ready for the scroll tests.
        p.Open(0);
        return p;
    }

    [Fact]
    public void J1_LoadBindsConfigAddsDriverAndPatches_UnloadUndoesAll()
    {
        using var p = new Player();
        // Loading writes the config file with this setting off by default.
        Assert.Contains("ShowMatchingMods = false", File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg")));
        var driver = Plugin.Driver;
        p.Frames(2);
        // The driver and the buttons only exist after a couple of frames have run.
        Assert.True(driver != null && driver.isActiveAndEnabled);
        Assert.NotEmpty(p.Buttons);
        Assert.All(Patched, m => Assert.True(Owns(m)));

        IL2CPPChainloader.Instance.Unload();
        Assert.All(Patched, m => Assert.False(Owns(m)));
        // Unity's null comparison is true for a destroyed object, so this checks that the driver
        // was destroyed.
        Assert.True(driver == null);
        Assert.Empty(p.Buttons);
        // Unloading withdraws the published header by writing "-".
        Assert.Equal("-", p.Data(Me, InventoryWire.HeaderKey));
    }

    [Fact]
    public void J2_PublishesOwnPluginListInMemberData()
    {
        using var p = new Player();
        p.Frames();
        string header = p.Data(Me, InventoryWire.HeaderKey);
        // The header is one part followed by a 64-character uppercase hex digest.
        Assert.Matches("^1:[0-9A-F]{64}$", header);
        Assert.True(InventoryWire.TryDecode(header, i => p.Data(Me, InventoryWire.PartKey(i)), out var mods));
        // The list holds only the plug-in itself and the test's extra plug-in.
        Assert.Equal([new(Plugin.Id, "conflictmodlist", "1.1.15"), new("test.extra", "Extra", "2.0.0")], mods);
    }

    [Fact]
    public void J3_ReadsTeammatesLists_RefusesCorruptOne()
    {
        using var p = new Player();
        p.Member(Mate, "Bob", 1, Mods("1.0.0"));
        // Carol's parts hold 4.0.0 but her header is for 3.0.0, so neither version is shown.
        p.Member(Carol, "Carol", 2, Wired(Mods("4.0.0"), InventoryWire.Encode(Mods("3.0.0")).Header));
        p.Open(0);
        Assert.Equal(["Alice（你）", "Bob", "Carol"], Labels.Where(l => l is "Alice（你）" or "Bob" or "Carol"));
        // Reads the three cells after the Extra row name, ignoring the arrow marks: the own 2.0.0,
        // Bob's 1.0.0, and Carol's unsynced mark.
        Assert.Equal(["2.0.0", "1.0.0", "未同步"], Labels.SkipWhile(l => l != "Extra").Where(l => l is not ("↑" or "↓")).Skip(1).Take(3));
        Assert.DoesNotContain("4.0.0", Labels);
    }

    [Fact]
    public void J4_MarksHighestAndLowerVersions()
    {
        using var p = new Player();
        p.Member(Mate, "Bob", 1, Mods("1.0.0"));
        p.Open(0);
        // After returns the label that follows the one given, so these check that the arrow marks
        // sit before the highest and the lower version.
        Assert.Equal("2.0.0", After("↑"));
        Assert.Equal("1.0.0", After("↓"));
    }

    [Fact]
    public void J5_CompareButtonPerHumanSeat_OpensClosesAndSwitches()
    {
        // Seat 2 is a bot, so only the two human seats get a compare button.
        using var p = new Player(bots: [2]);
        p.Member(Mate, "Bob", 1, Mods());
        p.Frames(2);
        Assert.Equal(2, p.Buttons.Length);
        Assert.All(p.Buttons, b => Assert.Equal("模组对照", b.GetComponentInChildren<TMPro.TextMeshPro>(false).text));
        // Two axis-aligned boxes overlap only when their centres are closer than half their summed
        // sizes on both axes; boxes whose edges just touch do not count.
        static bool Overlap(Bounds a, Bounds b) => Math.Abs(a.center.x - b.center.x) < (a.size.x + b.size.x) / 2 && Math.Abs(a.center.y - b.center.y) < (a.size.y + b.size.y) / 2;
        // No other enabled collider on the page may cover a button.
        foreach (var button in p.Buttons)
            Assert.DoesNotContain(p.Lobby.Page.GetComponentsInChildren<Collider2D>(), c => c != button.m_collider && c.enabled && Overlap(c.bounds, button.m_collider.bounds));
        // Clicking a seat's button selects that seat, and clicking the selected seat's button
        // again closes the panel.
        p.Click(p.ButtonX(0), 695);
        Assert.Equal("Alice（你）", After("所选"));
        p.Click(p.ButtonX(1), 695);
        Assert.Equal("Bob", After("所选"));
        p.Click(p.ButtonX(1), 695);
        Assert.False(Shows("团队模组版本差异"));
    }

    [Fact]
    public void J6_PanelDrawsTitleStatusColumnsRowsAndFooter()
    {
        using (var solo = new Player())
        {
            solo.Open(0);
            // A player alone sees a different first label from the team panel's title.
            Assert.Equal("本机模组清单", Labels[0]);
        }
        using var p = new Player();
        p.Member(Mate, "Bob", 1, Mods("1.0.0"));
        p.Frames();
        // The lobby's own text carries colours that the network nickname lacks.
        p.Lobby.Page.m_playerLobbyBars[1].m_nickText.text = "<color=#ff0000>Bob</color>";
        p.Open(1);
        Assert.Equal(["团队模组版本差异", "关闭", "已同步 2/2 人 · 仅比较已加载的 BepInEx 插件", "模组名称", "Alice（你）", "所选", "Bob", "差异 / 待核对 · 1", "Extra"],
            Labels.Take(9));
        // The drawn Bob label keeps the red colour from the lobby's text.
        Assert.Equal((1f, 0f, 0f), GUI.LastRepaint.Where(d => d.Text == "Bob").Select(d => (d.Color.r, d.Color.g, d.Color.b)).Single());
        Assert.StartsWith("↑ 已知最高", Labels[^1]);
    }

    [Fact]
    public void J7_KeysCloseFlipAndScroll()
    {
        using var p = Long();
        Assert.False(Shows("全队版本一致"));
        // Uses the eleventh plug-in row as a marker of the scroll position.
        string row = Labels.Where(l => l.StartsWith("Mod")).ElementAt(10);
        float top = Y(row);
        p.Frames(1, KeyCode.DownArrow);
        // One down-arrow press moves the list by one 28-unit row.
        Assert.Equal(top - 28, Y(row));
        // F flips the view and End scrolls to the bottom, where the matching section shows one
        // plug-in.
        p.Frames(1, KeyCode.F);
        p.Frames(1, KeyCode.End);
        Assert.Contains("全队版本一致 · 1", Labels);
        // Escape closes the panel.
        p.Frames(1, KeyCode.Escape);
        Assert.False(Shows("团队模组版本差异"));
    }

    [Fact]
    public void J8_MouseClosesScrollsAndKeepsPressesFromTheLobby()
    {
        using var p = Long();
        p.Click(p.ButtonX(0), 685);
        Assert.Equal("Alice（你）", After("所选"));
        string row = Labels.Where(l => l.StartsWith("Mod")).ElementAt(10);
        float top = Y(row);
        // With the cursor over the list, one wheel notch scrolls 3 rows of 28.
        Move(640, 400);
        Input.Wheel = -1;
        p.Frames();
        Assert.Equal(top - 3 * 28, Y(row));
        // A click at this point closes the panel.
        p.Click(1180, 57);
        Assert.False(Shows("团队模组版本差异"));

        // Each hider is called with true and then false: the popup is shown then hidden, or the
        // page is deactivated then reactivated. Either pair must leave the panel closed.
        foreach (var hide in new Action<bool>[] { p.Lobby.Page.SetPopupVisible, v => p.Lobby.Page.SetPageActive(!v) })
        {
            p.Click(p.ButtonX(0), 695);
            Assert.True(Shows("团队模组版本差异"));
            hide(true);
            hide(false);
            p.Frames();
            Assert.False(Shows("团队模组版本差异"));
        }
    }

    [Fact]
    public void J9_SeatCardsShowOwnTrafficAndBots()
    {
        using var p = new Player(bots: [2]);
        p.Run(1.2);
        // Seat 0 shows a numbered human card with receive and send lines, seat 2 shows a bot card,
        // and the empty seat 1 has no card.
        Assert.Matches("^01 / +\\S+ · .+\n.*收 .+\n.*发 .+", p.Card(0));
        Assert.StartsWith("03 /  BOT", p.Card(2));
        Assert.Null(p.Card(1));
    }

    [Fact]
    public void J10_CountsOwnGameTrafficThroughTheByteHooks()
    {
        using var p = new Player();
        p.Member(Mate, "Bob", 1, Mods());
        p.Run(2.6);
        // With a teammate present, the own card names P2P and shows a send rate, which means the
        // game's bytes went through the hooks.
        Assert.Matches("本机 · P2P\n.*\n.*发 +[0-9.]+ (B|KiB)/s", p.Card(0));
        Assert.Contains("队友", p.Card(1));
    }

    [Fact]
    public void J11_PublishesOwnRouteMarkerAndEstimatesTeammate()
    {
        // Sets the local location that the estimate reads; the finally block clears it so other
        // tests start without one.
        SetEnv("STEAM_PING_LOCATION", "10,20", 1);
        try
        {
            using var p = new Player();
            // Bob publishes a marker at 40,60. With ours at 10,20, his card shows an estimate of
            // 50 ms.
            p.Member(Mate, "Bob", 1, (SteamRouteEstimate.Key, "tmvping1:40,60"));
            p.Run(0.5);
            Assert.Equal("tmvping1:10,20", p.Data(Me, SteamRouteEstimate.Key));
            Assert.Contains("Steam 路由估值 50 ms", p.Card(1));
            // Unloading withdraws the marker by writing "-".
            IL2CPPChainloader.Instance.Unload();
            Assert.Equal("-", p.Data(Me, SteamRouteEstimate.Key));
        }
        finally { SetEnv("STEAM_PING_LOCATION", "", 1); }
    }

    [Fact]
    public void J12_ShowMatchingModsSettingShowsUnanimousPlugins()
    {
        // The config text turns the setting on. The matching section then lists the two plug-ins
        // both players share, and the difference section is empty.
        using var p = new Player(config: "[Display]\nShowMatchingMods = true\n");
        p.Member(Mate, "Bob", 1, Mods());
        p.Open(0);
        Assert.Contains("全队版本一致 · 2", Labels);
        Assert.Contains("差异 / 待核对 · 0", Labels);
    }
}
