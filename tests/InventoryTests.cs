/*
 * Checks the wire form of a mod inventory and the lobby cache built on it. Encode turns a list
 * into a header and parts. TryDecode rebuilds the list only when the header's count and digest
 * match the parts it fetches by index. Wire.Decode applies the base64, gzip, JSON and entry rules
 * to a single payload. LobbyInventory is sampled with a time argument against a Player fixture's
 * lobby, so its publishing, caching and repair all follow the times passed in.
 */
using BepInEx;
using SNetwork;
using TeamModVersions;
using static Tests.Player;

namespace Tests;

public class InventoryWireTests
{
    /// <summary>
    /// Returns the hex text of the given number of random bytes, two characters per byte.
    /// </summary>
    static string Hex(Random r, int bytes) { var b = new byte[bytes]; r.NextBytes(b); return Convert.ToHexString(b); }

    /// <summary>
    /// Builds n entries from a generator seeded by n, so each size gives the same list on every
    /// run. The name argument is the byte count of each entry's name.
    /// </summary>
    static ModEntry[] Random(int n, int name = 16)
    {
        var r = new Random(n);
        return Enumerable.Range(0, n).Select(i => new ModEntry("id." + Hex(r, 8), Hex(r, name), $"{i}.0")).ToArray();
    }

    [Fact]
    public void RoundTripsAcrossFullParts()
    {
        var mods = Random(120);
        var (header, parts) = InventoryWire.Encode(mods);
        Assert.True(parts.Length > 1);
        // Every part but the last is filled to exactly PartSize, and the header begins with the
        // part count and a colon.
        Assert.All(parts[..^1], p => Assert.Equal(InventoryWire.PartSize, p.Length));
        Assert.StartsWith($"{parts.Length}:", header);
        // TryDecode asks for the parts by index through the callback instead of taking an array.
        Assert.True(InventoryWire.TryDecode(header, i => parts[i], out var back));
        Assert.Equal(mods, back);
    }

    [Fact]
    public void EncodeRefusesInvalidListsAndListsOverBudget()
    {
        // Two entries sharing the id "a" are refused even though their names differ.
        Assert.Throws<InvalidDataException>(() => InventoryWire.Encode([new("a", "A", "1.0"), new("a", "B", "1.0")]));
        // Over 512 KiB of JSON, then JSON in budget whose gzip needs more than 16 parts.
        Assert.Throws<InvalidDataException>(() => InventoryWire.Encode(Random(2048, 200)));
        Assert.Throws<InvalidDataException>(() => InventoryWire.Encode(Random(300, 100)));
    }

    [Fact]
    public void RefusesHeadersNotWrittenByEncode()
    {
        var (header, parts) = InventoryWire.Encode(Mods0);
        // d is the digest that follows the "1:" prefix of a one-part header.
        string d = header[2..];
        // Each variant breaks the header form. The count is missing, has a leading zero, has a
        // plus sign, is zero, or is above 16. Or the digest is lowercase, or one character too
        // long.
        foreach (var bad in new[] { null, "", "-", d, "01:" + d, "0:" + d, "+1:" + d, "17:" + d, "1:" + d.ToLowerInvariant(), "1:" + d + "0" })
        {
            Assert.False(InventoryWire.TryDecode(bad, i => parts[0], out var mods));
            // A failed decode always leaves the list null.
            Assert.Null(mods);
        }
    }

    static readonly ModEntry[] Mods0 = [new("a", "A", "1.0")];

    [Fact]
    public void RefusesMissingOversizeAndMismatchedParts()
    {
        string joined = string.Concat(InventoryWire.Encode(Random(120)).Parts);
        var (header, parts) = InventoryWire.Encode(Mods0);
        // A claimed second part that is empty adds nothing to the digest: only the count refuses it.
        Assert.False(InventoryWire.TryDecode("2:" + header[2..], i => i == 0 ? parts[0] : "", out _));
        // The 120-entry parts joined into one string are still refused as a single part, even with
        // a correct digest for that string.
        Assert.False(InventoryWire.TryDecode("1:" + Wire.Digest(joined), _ => joined, out _));
        // A valid header for a different list does not match Mods0's parts.
        Assert.False(InventoryWire.TryDecode(InventoryWire.Encode([new("b", "B", "1.0")]).Header, i => parts[i], out _));
    }

    [Fact]
    public void RefusesBadBase64GzipAndJson()
    {
        // The first payload is not base64, and the second is base64 that is not gzip.
        Assert.False(Wire.Decode("!!!!"));
        Assert.False(Wire.Decode(Convert.ToBase64String(new byte[40])));
        var packed = Wire.Gzip("""[{"Id":"a","Name":"A","Version":"1.0"}]""");
        Assert.True(Wire.Decode(packed));
        // Dropping the last eight characters breaks the gzip stream.
        Assert.False(Wire.Decode(packed[..^8]));
        Assert.False(Wire.Decode(Wire.Gzip("not json")));
        // JSON that is not an array of entries is refused, and so is an array padded with 600 KiB
        // of spaces.
        Assert.False(Wire.Decode(Wire.Gzip("null")));
        Assert.False(Wire.Decode(Wire.Gzip("[" + new string(' ', 600 * 1024) + "]")));
    }

    [Fact]
    public void RefusesEntriesBreakingTheRules()
    {
        // Builds one JSON entry. Each argument is raw JSON, so the quotes are part of the value
        // and "null" means a JSON null.
        static string Row(string id = "\"a\"", string name = "\"A\"", string version = "\"1.0\"") => $$"""{"Id":{{id}},"Name":{{name}},"Version":{{version}}}""";
        static bool Decode(params string[] rows) => Wire.Decode(Wire.Gzip("[" + string.Join(",", rows) + "]"));
        Assert.True(Decode(Row(), Row("\"b\"")));
        // Entries are refused for a repeated id, a blank id, a null name or version, or a null
        // row. An id or name of 513 characters, a version of 129, or a list of 2049 rows is
        // refused too.
        Assert.False(Decode(Row(), Row()));
        Assert.False(Decode(Row("\" \"")));
        Assert.False(Decode(Row(name: "null")));
        Assert.False(Decode(Row(version: "null")));
        Assert.False(Decode("null"));
        Assert.False(Decode(Row($"\"{new string('i', 513)}\"")));
        Assert.False(Decode(Row(name: $"\"{new string('n', 513)}\"")));
        Assert.False(Decode(Row(version: $"\"{new string('1', 129)}\"")));
        Assert.False(Decode(Enumerable.Range(0, 2049).Select(i => Row($"\"{i}\"")).ToArray()));
    }
}

// The plug-in's lobby cache, sampled directly on its own clock in a lobby the plug-in is loaded in.
public class LobbyInventoryTests
{
    /// <summary>
    /// Returns the version of the test.extra entry in a column, or null when the column has no
    /// list.
    /// </summary>
    static string Extra(PlayerColumn c) => c.Mods?.First(m => m.Id == "test.extra").Version;

    [Fact]
    public void KeepsTeammateListWhileHeaderIsUnchanged()
    {
        using var p = new Player();
        p.Member(Mate, "Bob", 1, Mods("1.0.0"));
        p.Lobby.Update();
        var inventory = new LobbyInventory();
        Assert.Equal("1.0.0", Extra(inventory.Sample(0)[1]));
        // Wired pairs the 3.0.0 parts with the header of the 1.0.0 list. Because the header is
        // unchanged, the cached 1.0.0 list is kept.
        p.Member(Mate, "Bob", 1, Wired(Mods("3.0.0"), InventoryWire.Encode(Mods("1.0.0")).Header));
        Assert.Equal("1.0.0", Extra(inventory.Sample(1)[1]));
        p.Member(Mate, "Bob", 1, Mods("3.0.0"));
        // A real 3.0.0 header differs from the cached one, so the list is read again.
        Assert.Equal("3.0.0", Extra(inventory.Sample(2)[1]));
    }

    [Fact]
    public void OrdersBySeatThenSteamOnlyMembers_GameOnlyPlayerIsUnsyncedAndUnconfirmed()
    {
        using var p = new Player();
        p.Member(Mate, "Bob", 1, Mods());
        p.Member(Mate - 5, "Dave", 9, Mods());
        p.Lobby.Update();
        var inventory = new LobbyInventory();
        var columns = inventory.Sample(0);
        // The own column comes first, then the others by seat: Bob at seat 1 before Dave at seat
        // 9.
        Assert.Equal(["Alice（你）", "Bob", "Dave"], columns.Select(c => c.Name));
        Assert.True(inventory.RosterConfirmed);
        // Carol appears only in the game's player list, at seat 2. She lands between the other two
        // with no list, and the roster is no longer confirmed.
        SNet.LobbyPlayers = [.. SNet.LobbyPlayers, new SNet_Player(Carol, "Carol", 2, false, false)];
        columns = inventory.Sample(1);
        Assert.Equal(["Alice（你）", "Bob", "Carol", "Dave"], columns.Select(c => c.Name));
        Assert.Null(columns[2].Mods);
        Assert.False(inventory.RosterConfirmed);
    }

    [Fact]
    public void RepublishesEverySixSecondsWhenSteamHoldsSomethingElse()
    {
        using var p = new Player();
        p.Lobby.Update();
        var inventory = new LobbyInventory();
        inventory.Sample(0);
        string header = p.Data(Me, InventoryWire.HeaderKey);
        // Overwrites the stored part 0 directly, as if the published value had been lost.
        File.WriteAllText(Path.Combine(p.Folder, "members", Me.ToString(), "data", InventoryWire.PartKey(0)), "lost");
        // Five seconds after publishing, the loss is not yet noticed. At six seconds the list is
        // written again and the first header decodes.
        inventory.Sample(5);
        Assert.Equal("lost", p.Data(Me, InventoryWire.PartKey(0)));
        inventory.Sample(6);
        Assert.True(InventoryWire.TryDecode(header, i => p.Data(Me, InventoryWire.PartKey(i)), out _));
    }

    [Fact]
    public void PublishesDashWhenOwnListCannotBeSent()
    {
        // A 600-character name breaks the entry rules, so the own list cannot be encoded. Only the
        // own column is shown, "-" is published as the header, and a notice is set.
        using var p = new Player([new BepInPlugin("test.long", new string('x', 600), "1.0")]);
        p.Lobby.Update();
        var inventory = new LobbyInventory();
        Assert.Single(inventory.Sample(0));
        Assert.Equal("-", p.Data(Me, InventoryWire.HeaderKey));
        Assert.Equal("本机清单无法发送；队友看不到你的版本。", inventory.Notice);
    }
}
