/*
 * Estimates this host's ping in milliseconds to a teammate through Steam's networking utils. Read
 * tries the location the game cached for that player first and the teammate's published marker
 * second, and Judge checks each against Steam's estimate. Every outcome goes through Note, which
 * logs a given conclusion once per teammate until BeginLobby clears the shared reported set. Trap
 * drops the interface pointer on a fault and holds off rebuilding it; after an entry-point or
 * image-format fault, Read and Local return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SNetwork;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace TeamModVersions;

internal static partial class SteamRouteEstimate
{
    internal const string Key = "tmv.ping";
    internal const int MarkerSize = 512;
    private const int TextSize = 1024;
    private const int PlausibleMaxMs = 10000;
    private const long LocalFreshMs = 30_000;
    private const long LocalRetryMs = 15_000;
    private const long RelayStallMs = 60_000;

    /// <summary>
    /// Native buffers shared by every call: local holds this host's location, peer the last parsed
    /// teammate marker, and text the string conversion, so peer is overwritten by the next
    /// FromLobby.
    /// </summary>
    private static readonly byte[] local = new byte[MarkerSize];
    private static readonly byte[] peer = new byte[MarkerSize];
    private static readonly byte[] text = new byte[TextSize];
    /// <summary>
    /// Once Trap sets unavailable it stays set, because Read and Local return before they can reach
    /// Trap again; publishUnavailable stops only Local; warned limits Trap's warning to one;
    /// relayRequested makes Interface ask for relay access once until Reset.
    /// </summary>
    private static bool unavailable, publishUnavailable, warned, relayRequested;
    private static long relaySince;
    private static IntPtr utils, steamLibrary;
    private static bool resolverRegistered;
    private static long utilsDue, localDue;
    private static string localText;
    private static readonly HashSet<string> reported = new HashSet<string>();

    /// <summary>
    /// Bytes is null when no usable location was found; Key is the short tag used in log keys, and
    /// Text is the message shown.
    /// </summary>
    private readonly record struct Marker(byte[] Bytes, string Key, string Text);

    [DllImport("steam_api64", EntryPoint = "SteamAPI_SteamNetworkingUtils_SteamAPI_v004", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern IntPtr SteamNetworkingUtils();

    [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern void InitRelayNetworkAccess(IntPtr self);

    [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamNetworkingUtils_GetLocalPingLocation", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern float GetLocalPingLocation(IntPtr self, [Out] byte[] location);

    [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamNetworkingUtils_ConvertPingLocationToString", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern void ConvertPingLocationToString(IntPtr self, [In] byte[] location, [Out] byte[] buffer, int size);

    [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamNetworkingUtils_ParsePingLocationString", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool ParsePingLocationString(IntPtr self, [MarshalAs(UnmanagedType.LPStr)] string value, [Out] byte[] location);

    /// <summary>
    /// Returns milliseconds, or a negative value when Steam cannot estimate; Judge also rejects
    /// anything above PlausibleMaxMs.
    /// </summary>
    [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamNetworkingUtils_EstimatePingTimeFromLocalHost", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern int EstimatePingTimeFromLocalHost(IntPtr self, [In] byte[] location);

    // 返回 >=0 为本机到该队友的估值（毫秒），<0 表示无可用估值。
    internal static int Read(SNet_Player player, ulong id, int member, string published)
    {
        if (unavailable) return -1;
        try
        {
            IntPtr self = Interface();
            if (self == IntPtr.Zero) return Note(id, member, "interface", "Steam 路由接口未就绪");
            Marker game;
            // FromGame faults are caught here so the lobby marker is still tried and the interface
            // is not dropped; the warning is logged once for all teammates.
            try
            {
                game = FromGame(player, id);
            }
            catch (Exception exception)
            {
                game = new Marker(null, "game/fault", $"位置读取失败（{exception.GetType().Name}）");
                if (reported.Add("game/fault"))
                    Plugin.Logger.LogWarning(
                        $"Steam 路由游戏缓存读取失败：{exception.GetType().Name}；仍尝试队友发布位置。");
            }
            // A game location that Steam rejects (Judge gives -1) is not final; the lobby marker
            // still gets its turn.
            if (game.Bytes != null && Judge(id, member, self, game) is int ms && ms >= 0)
                return ms;
            Marker lobby = FromLobby(self, published);
            if (lobby.Bytes != null)
                return Judge(id, member, self, lobby);
            // Both sources failed. The log key joins both keys, as in
            // none/game/never/lobby/absent, so a new combination logs again.
            return Note(id, member, $"none/{game.Key}/{lobby.Key}",
                $"游戏缓存：{(game.Bytes == null ? game.Text : "位置被 Steam 拒绝")}；队友大厅标记：{lobby.Text}；游戏往返读数 {player.Ping}");
        }
        catch (Exception exception)
        {
            Trap(exception);
            return -1;
        }
    }

    // 游戏自己已经算好的那份位置。SteamID 对上才是这个队友的档案；位置须为 512 字节且不全为 0。
    private static Marker FromGame(SNet_Player player, ulong id)
    {
        SNet_SteamPlayerData data = player.PlatformData?.TryCast<SNet_SteamPlayerData>();
        if (data == null) return new Marker(null, "game/no-profile", "游戏内没有该队友的 Steam 档案");
        if (data.SteamID.m_SteamID != id) return new Marker(null, "game/id-mismatch", "游戏内 Steam 档案与队友编号不一致");
        // Only chooses the message: an update time above 0 means a location arrived once, so a
        // null reference afterwards is reported apart from never.
        bool known = data.pingLocationUpdateTime > 0;
        Il2CppStructArray<byte> raw = data.pingLocation?.m_data;
        if (raw == null) return new Marker(null, known ? "game/null-after-update" : "game/never",
            known ? "已更新过位置但数据引用为空" : "从未收到过位置（更新时刻 0）");
        if (raw.Length != MarkerSize) return new Marker(null, "game/length", $"位置长度 {raw.Length}，不是 {MarkerSize}");
        // A fresh copy each call, so the game location never shares the peer buffer.
        byte[] value = new byte[MarkerSize];
        raw.CopyTo(value, 0);
        return Array.TrueForAll(value, static b => b == 0)
            ? new Marker(null, "game/zero", "位置数据全为 0")
            : new Marker(value, "game", "游戏缓存位置");
    }

    // 队友发布的大厅键。
    private static Marker FromLobby(IntPtr self, string published)
    {
        // Null means the member data could not be read, empty means no marker, and "-" matches
        // RouteMarkerPublication.Withdrawn.
        if (published == null) return new Marker(null, "lobby/unavailable", "成员数据不可读");
        if (published.Length == 0) return new Marker(null, "lobby/absent", "未读到位置标记");
        if (published == "-") return new Marker(null, "lobby/withdrawn", "位置标记已撤回");
        if (published.Length >= TextSize) return new Marker(null, "lobby/length", $"发布的位置标记长度 {published.Length} 不合规");
        // Same printable-ASCII rule Local applies when publishing, checked before the native
        // parse, which writes into peer.
        if (published.Any(static c => c < ' ' || c > '~') || !ParsePingLocationString(self, published, peer))
            return new Marker(null, "lobby/unparsable", "发布的位置标记无法解析");
        return new Marker(peer, "lobby", "队友发布位置");
    }

    private static int Judge(ulong id, int member, IntPtr self, Marker marker)
    {
        int estimate = EstimatePingTimeFromLocalHost(self, marker.Bytes);
        // For example, 45 logs ok/game and returns 45, while -1 or 12000 logs reject/lobby and
        // returns -1.
        return estimate < 0 || estimate > PlausibleMaxMs
            ? Note(id, member, $"reject/{marker.Key}", $"{marker.Text}已就位，但 Steam 未给出可用估值（返回 {estimate}）")
            : Note(id, member, $"ok/{marker.Key}", $"{marker.Text} → 本机到该队友 {estimate} ms", estimate);
    }

    // 每个队友的每种结论第一次出现时报一行，随后相同的不再重复。
    private static int Note(ulong id, int member, string key, string text, int ms = -1)
    {
        // Keyed by Steam id, not member index, so a teammate's conclusion logs once even if their
        // index changes; ms is returned either way.
        if (reported.Add($"{id}/{key}")) Plugin.Logger.LogInfo($"[Steam 路由估值] 大厅成员 #{member}：{text}");
        return ms;
    }

    private static void Once(string key, string text)
    {
        if (reported.Add(key)) Plugin.Logger.LogInfo($"[Steam 路由估值] {text}");
    }

    private static void Trap(Exception e)
    {
        // Only these two mean the native library or its entry points do not match, which disables
        // everything; any other fault just forces a rebuild.
        unavailable = e is EntryPointNotFoundException or BadImageFormatException;
        if (!warned)
        {
            warned = true;
            Plugin.Logger.LogWarning(
                $"Steam 路由估值不可用：{e.GetType().Name}（{e.Message}）；原往返读数不受影响。");
        }
        // 归零当前指针，稍后再重建。
        utils = IntPtr.Zero;
        localText = null;
        // Both deadlines move 60 s out, so until then Interface returns zero and Local returns the
        // cleared text, null.
        localDue = utilsDue = Environment.TickCount64 + RelayStallMs;
    }

    /// <summary>
    /// Also clears the global keys from Once and game/fault, so each lobby logs them again.
    /// </summary>
    internal static void BeginLobby() { reported.Clear(); }

    /// <summary>
    /// Leaves utils, unavailable, publishUnavailable and reported alone; clearing relayRequested
    /// makes Interface ask for relay access again, and setting localDue to 0 makes Local fetch a
    /// new location.
    /// </summary>
    internal static void Reset()
    {
        localText = null;
        localDue = 0;
        relayRequested = false;
        relaySince = 0;
    }
}
