using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using Modules;
using Steamworks;
using TeamModVersions;
using TMPro;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// One player in a fresh lobby folder with the plug-in loaded, as example/Program.cs runs it.
sealed class Player : IDisposable
{
    internal const ulong Me = 76561190000000010, Mate = 76561190000000020, Carol = 76561190000000030;
    internal static readonly BepInPlugin Extra = new("test.extra", "Extra", "2.0.0");
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "tmv-" + Guid.NewGuid().ToString("N"));
    internal readonly LoadoutLobby Lobby;
    internal string Folder => Path.Combine(Root, "lobby");

    internal Player(BepInPlugin[] extra = null, int[] bots = null, string config = null)
    {
        Paths.ConfigPath = Path.Combine(Root, "config");
        if (config != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), config);
        }
        Lobby = new LoadoutLobby(Me, "Alice", 0, bots ?? []);
        SteamLobbyFolder.Join(Folder, Me, "Alice", 0);
        IL2CPPChainloader.Instance.Load(typeof(Plugin).Assembly, extra ?? [Extra]);
        Lobby.Page.SetPageActive(true);
    }

    // The loaded plug-ins as the plug-in lists them, with the given version for every other plug-in.
    internal static ModEntry[] Mods(string others = null) => IL2CPPChainloader.Instance.Plugins.Values
        .Select(p => p.Metadata)
        .Select(m => new ModEntry(m.GUID, m.Name, m.GUID == Plugin.Id ? m.Version : others ?? m.Version))
        .OrderBy(m => m.Id, StringComparer.Ordinal).ToArray();

    internal void Frames(int n = 1, params KeyCode[] keys)
    {
        for (int i = 0; i < n; i++)
        {
            Lobby.Update();
            PlayerLoop.Frame(i == 0 ? keys : []);
            Input.Wheel = 0;
        }
    }

    // Frames at about 50 a second for the given real time: the stand-ins' clocks are real.
    internal void Run(double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end) { Frames(); Thread.Sleep(20); }
    }

    internal static void Move(float x, float y) => Input.mousePosition = new Vector3(x, Screen.height - y, 0);

    internal void Click(float x, float y)
    {
        Move(x, y);
        Input.Button = true;
        Frames();
        Input.Button = false;
        Frames();
    }

    // A teammate as the Steam stand-in lays it out on disk.
    internal void Member(ulong id, string name, int slot, params (string Key, string Value)[] data)
    {
        string dir = Path.Combine(Folder, "members", id.ToString());
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        Directory.CreateDirectory(Path.Combine(dir, "inbox"));
        File.WriteAllText(Path.Combine(dir, "name"), name);
        File.WriteAllText(Path.Combine(dir, "slot"), slot.ToString());
        foreach (var (key, value) in data) File.WriteAllText(Path.Combine(dir, "data", key), value);
    }

    internal void Member(ulong id, string name, int slot, ModEntry[] mods) => Member(id, name, slot, Wired(mods));

    internal static (string, string)[] Wired(ModEntry[] mods, string header = null)
    {
        var (h, parts) = InventoryWire.Encode(mods);
        return parts.Select((p, i) => (InventoryWire.PartKey(i), p)).Append((InventoryWire.HeaderKey, header ?? h)).ToArray();
    }

    internal string Data(ulong id, string key) =>
        SteamMatchmaking.GetLobbyMemberData(new CSteamID(SteamLobbyFolder.LobbyId), new CSteamID(id), key);

    internal static string[] Labels => GUI.LastRepaint.Where(d => d.Text != null).Select(d => d.Text).ToArray();

    internal static bool Shows(string text) => Labels.Any(l => l.Contains(text));

    // The label drawn right after the first one that reads `text`.
    internal static string After(string text) => Labels.SkipWhile(l => l != text).Skip(1).FirstOrDefault();

    internal static float Y(string text) => GUI.LastRepaint.First(d => d.Text == text).Rect.y;

    internal CM_Item[] Buttons => Lobby.Page.GetComponentsInChildren<CM_Item>()
        .Where(i => i.GetComponentInChildren<TextMeshPro>(false) != null).OrderBy(i => i.name).ToArray();

    // The GUI x of a compare button's centre, from its collider through the menu camera.
    internal float ButtonX(int i) => Camera.main.WorldToScreenPoint(Buttons[i].m_collider.bounds.center).x;

    // Opens the panel on seat i's player: y 695 is the part of the button below the panel.
    internal void Open(int i) { Frames(2); Click(ButtonX(i), 695); }

    internal string Card(int seat)
    {
        var bar = Lobby.Page.m_playerLobbyBars[seat];
        var own = new[] { bar.m_nickText, bar.m_weaponsHeaderText, bar.m_boosterImplantsHeaderText, bar.m_statusText };
        return bar.GetComponentsInChildren<TextMeshPro>()
            .Where(t => !own.Contains(t) && t.transform.parent.GetComponent<CM_Item>() == null)
            .Select(t => t.GetParsedText()).FirstOrDefault();
    }

    public void Dispose()
    {
        IL2CPPChainloader.Instance.Unload();
        IL2CPPChainloader.Instance.Plugins.Clear();
        SteamLobbyFolder.Leave();
        Input.Button = false;
        Input.Wheel = 0;
        Input.mousePosition = default;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    // The native stand-in reads its location with getenv, which Environment.SetEnvironmentVariable does not reach.
    [DllImport("libc", EntryPoint = "setenv")]
    internal static extern int SetEnv(string name, string value, int overwrite);
}

// Inventory payloads built by hand, to reach the decoder's refusals that Encode never writes.
static class Wire
{
    internal static string Digest(string b64) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(b64)));

    internal static byte[] Gzip(string text)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(Encoding.UTF8.GetBytes(text));
        return ms.ToArray();
    }

    internal static bool Decode(string b64) => InventoryWire.TryDecode("1:" + Digest(b64), _ => b64, out _);

    internal static bool Decode(byte[] packed) => Decode(Convert.ToBase64String(packed));
}
