/*
 * Samples per-peer link data for a Steam lobby of one to four members and hands it to a
 * NetworkService through INetworkIO. TeamNetwork wraps the service: any exception from Tick resets
 * the service and the Steam I/O, then pauses sampling for five time units. SteamIO checks the
 * lobby roster, publishes and reads a route marker in lobby member data, and exchanges fixed-size
 * pulses on its own P2P channel. It counts payload bytes through Harmony postfixes on Steam and
 * game send and receive methods, and can also report host adapter totals. Roster must run before
 * Inspect or RouteEstimate because it refills the per-peer estimates, and Release removes the
 * patches and withdraws the marker.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Net.NetworkInformation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;
using Steamworks;
using SNetwork;

namespace TeamModVersions
{
    internal sealed class TeamNetwork
    {
        private readonly NetworkService service;
        /// <summary>
        /// Time before which Tick does nothing; it starts at zero, so the first tick always runs.
        /// </summary>
        private float retryAt;

        /// <summary>
        /// Created in the field initializer so that the constructor passes this same instance to
        /// the service, and Reset can release it afterwards.
        /// </summary>
        private readonly SteamIO io = new SteamIO();

        internal TeamNetwork()
        {
            service = new NetworkService(io);
        }

        internal void Tick(float now, bool panelOpen)
        {
            // Example: a failure at now = 12 sets retryAt to 17, so ticks from 12 up to just under
            // 17 return here.
            if (now < retryAt)
                return;
            try
            {
                service.Tick(now, panelOpen);
            }
            catch (Exception exception)
            {
                retryAt = now + 5f;
                // Resetting after a failure means the next attempt starts from fresh state, with
                // the patches removed and the route marker withdrawn.
                Reset();
                Plugin.Logger.LogDebug($"网络采样暂不可用：{exception.GetType().Name}");
            }
        }

        internal void Reset()
        {
            // Errors from the service reset are swallowed so that io.Release still runs.
            try
            {
                service.Reset();
            }
            catch (Exception)
            {
            }
            io.Release();
        }

        internal string[] Lines(ulong selected, Func<ulong, string> name)
        {
            return service.Lines(selected, name);
        }

        internal string SlotText(ulong id, bool local, bool bot)
        {
            return service.SlotText(id, local, bot);
        }

        private sealed class SteamIO : INetworkIO
        {
            /// <summary>
            /// Private P2P channel for the pulses; AfterRead and AfterSend skip it, so these pulses
            /// are not counted as game payload.
            /// </summary>
            private const int Channel = 0x544D5601;
            private Il2CppStructArray<byte> buffer;
            private Harmony counters;
            private bool unavailable;
            /// <summary>
            /// The counters are static because Harmony postfixes are static methods, and they go
            /// through Interlocked because the patched calls may run on other threads.
            /// </summary>
            private static long steamRx;
            private static long steamTx;
            private static long gameRx;
            private static long gameTx;
            /// <summary>
            /// Ping and route value per remote peer, rebuilt by every Roster call.
            /// </summary>
            private readonly Dictionary<ulong, (int Ping, int Route)> estimates =
                new Dictionary<ulong, (int Ping, int Route)>();
            private readonly PayloadMeter meter = new PayloadMeter();
            private readonly RouteMarkerPublication routePublication = new RouteMarkerPublication();

            private static NetworkTotal SteamBytes()
            {
                return new NetworkTotal(
                    Interlocked.Read(ref steamRx),
                    Interlocked.Read(ref steamTx),
                    NetworkSource.Steam);
            }
            private static NetworkTotal GameBytes()
            {
                return new NetworkTotal(
                    Interlocked.Read(ref gameRx),
                    Interlocked.Read(ref gameTx),
                    NetworkSource.Game);
            }
            /// <summary>
            /// Returns default, whose Lobby is 0, unless this is a Steam-core lobby with lobby,
            /// session and local player all present and the local player's Lookup equals the Steam
            /// user ID. Callers treat Lobby 0 as having no scope.
            /// </summary>
            private static NetworkScope Current()
            {
                if (!SNet.IsInLobby || SNet.CoreType != SNet_CoreType.STEAM)
                    return default;
                SNet_LobbyIdentifier lobby = SNet.Lobby?.Identifier;
                SNet_SessionHub session = SNet.SessionHub;
                SNet_Player local = SNet.LocalPlayer;
                if (lobby == null || session == null || local == null)
                    return default;
                ulong self = SteamUser.GetSteamID().m_SteamID;
                if (self == 0 || local.Lookup != self)
                    return default;
                return new NetworkScope(lobby.ID, (uint)session.SessionID, self);
            }

            public NetworkRoster Roster()
            {
                // Cleared first so that a failed check below leaves no stale peers for Inspect or
                // RouteEstimate.
                estimates.Clear();
                NetworkScope scope = Current();
                if (scope.Lobby == 0)
                {
                    Release();
                    return default;
                }
                CSteamID lobby = new CSteamID(scope.Lobby);
                int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
                // A count outside 1 to 4 is treated as an invalid lobby, which releases everything
                // and returns an empty roster.
                if (count < 1 || count > 4)
                {
                    Release();
                    return default;
                }
                ulong[] members = new ulong[count];
                for (int i = 0; i < count; i++)
                    members[i] = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID;
                // Rejects a roster that lacks the local user, holds a zero ID or repeats a member;
                // for [A, B, B], Distinct gives 2, which differs from count 3.
                if (!members.Contains(scope.Self) || members.Contains(0UL) || members.Distinct().Count() != count)
                {
                    Release();
                    return default;
                }
                // When the lobby, session or self changes, the meter is rebased on the current
                // counters so earlier traffic is not counted in the new scope, and the source is
                // logged again.
                if (scope != meterScope)
                {
                    meter.Reset(SteamBytes(), GameBytes());
                    meterScope = scope;
                    announced = NetworkSource.None;
                }
                PublishRoute(scope);
                var players = SNet.LobbyPlayers;
                // More than 32 entries skips the per-peer estimates entirely.
                if (players != null && players.Count <= 32)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        SNet_Player player = players[i];
                        if (player == null || player.IsBot || player.IsLocal)
                            continue;
                        ulong id = player.Lookup;
                        int member = Array.IndexOf(members, id);
                        // The member index is passed one-based to ReadRoute; a player who is not
                        // in the Steam member list gets no estimate.
                        if (member >= 0 && id != scope.Self)
                            estimates[id] = (player.Ping, ReadRoute(lobby, player, id, member + 1));
                    }
                }
                // Steam server real time is passed to the roster along with the scope and member
                // list.
                return new NetworkRoster(scope, members, SteamUtils.GetServerRealTime());
            }

            private void PublishRoute(NetworkScope scope)
            {
                // On entering a different lobby, publication state and SteamRouteEstimate start
                // over before anything is synced.
                if (routeLobby != scope.Lobby)
                {
                    routeLobby = scope.Lobby;
                    routePublication.Reset();
                    SteamRouteEstimate.BeginLobby();
                }
                try
                {
                    CSteamID lobby = new CSteamID(scope.Lobby);
                    string value = SteamRouteEstimate.Local();
                    // Sync is given the current tick, the local value, a reader for this user's
                    // marker and a writer for it; only the Visible and Missing results are logged.
                    RouteMarkerPublication.Result result = routePublication.Sync(
                        Environment.TickCount64,
                        value,
                        () => SteamMatchmaking.GetLobbyMemberData(lobby, new CSteamID(scope.Self), SteamRouteEstimate.Key),
                        text => SteamMatchmaking.SetLobbyMemberData(lobby, SteamRouteEstimate.Key, text));
                    if (result == RouteMarkerPublication.Result.Visible)
                        Plugin.Logger.LogInfo($"[Steam 路由估值] 本机大厅标记已回读（{value.Length} 字符）；尚未确认队友收到");
                    else if (result == RouteMarkerPublication.Result.Missing)
                        Plugin.Logger.LogInfo($"[Steam 路由估值] 本机大厅标记尚未确认{(value == null ? "撤回" : "发布")}，将继续限频检查和重试");
                }
                catch (Exception error)
                {
                    WarnRouteMetadata(error);
                }
            }

            private int ReadRoute(CSteamID lobby, SNet_Player player, ulong author, int member)
            {
                // If the read throws, text stays null and SteamRouteEstimate.Read still decides
                // the result from the player and member index.
                string text = null;
                try
                {
                    text = SteamMatchmaking.GetLobbyMemberData(lobby, new CSteamID(author), SteamRouteEstimate.Key);
                }
                catch (Exception error)
                {
                    WarnRouteMetadata(error);
                }
                return SteamRouteEstimate.Read(player, author, member, text);
            }

            private void WarnRouteMetadata(Exception e)
            {
                // Logs only the first metadata failure per SteamIO instance; Release does not
                // clear this flag.
                if (routeMetadataWarned)
                    return;
                routeMetadataWarned = true;
                Plugin.Logger.LogWarning($"Steam 路由位置的大厅数据读写失败：{e.GetType().Name}；原往返读数不受影响。");
            }

            public int RouteEstimate(ulong peer)
            {
                // Peers absent from the latest roster give -1.
                return estimates.TryGetValue(peer, out var value) ? value.Route : -1;
            }

            public (int Transport, int Estimate) Inspect(ulong peer, bool compatible)
            {
                // A peer missing from the latest roster reports transport 0 and estimate -1.
                if (!estimates.TryGetValue(peer, out var value))
                    return (0, -1);
                // Pings outside 0 to 999 become -1; for example, 1200 gives -1, while 45 is kept.
                int estimate = value.Ping < 0 || value.Ping > 999 ? -1 : value.Ping;
                // For an incompatible peer, or one without an active error-free P2P session, the
                // result comes from NetworkLink.CachedEstimate.
                if (!compatible)
                    return NetworkLink.CachedEstimate(estimate);
                P2PSessionState_t state = default;
                if (!SteamNetworking.GetP2PSessionState(new CSteamID(peer), ref state) ||
                    state.m_bConnectionActive == 0 || state.m_eP2PSessionError != 0)
                    return NetworkLink.CachedEstimate(estimate);
                // Transport 1 means a direct P2P session and 2 means a relayed one.
                return (state.m_bUsingRelay == 0 ? 1 : 2, estimate);
            }
            public string Read(NetworkScope scope, ulong author)
            {
                return SteamMatchmaking.GetLobbyMemberData(
                    new CSteamID(scope.Lobby), new CSteamID(author), NetworkWire.Key);
            }
            public void Write(NetworkScope scope, string text)
            {
                // Discard a network-thread write if the lobby changed after Tick captured its key.
                if (scope.Lobby != 0 && Current() == scope)
                    SteamMatchmaking.SetLobbyMemberData(
                        new CSteamID(scope.Lobby), NetworkWire.Key, text);
            }
            public ulong NewEpoch()
            {
                ulong value;
                // Draws again until the value is non-zero, so a new epoch is never 0.
                do value = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
                while (value == 0);
                return value;
            }
            public bool Send(ulong peer, byte[] bytes)
            {
                return SteamNetworking.SendP2PPacket(new CSteamID(peer),
                    bytes, (uint)bytes.Length, EP2PSend.k_EP2PSendUnreliableNoDelay, Channel);
            }
            public bool Receive(out ulong peer, out byte[] bytes)
            {
                peer = 0;
                bytes = Array.Empty<byte>();
                // Allocated once and reused; only packets whose reported size equals PulseSize are
                // copied out.
                buffer ??= new Il2CppStructArray<byte>(NetworkWire.PulseSize + 1);
                uint size = 0;
                CSteamID remote = default;
                if (!SteamNetworking.ReadP2PPacket(buffer, (uint)buffer.Length, ref size, ref remote, Channel))
                    return false;
                // Packets of any other size still return true, with peer 0 and empty bytes, so the
                // caller consumes them from the queue without using them.
                if (size == NetworkWire.PulseSize)
                {
                    peer = remote.m_SteamID;
                    bytes = new byte[size];
                    for (int i = 0; i < bytes.Length; i++)
                        bytes[i] = buffer[i];
                }
                return true;
            }
            public NetworkTotal PayloadTotals()
            {
                // Once Install has found no hookable method, this returns -1 totals for the rest
                // of the instance's life, because Release does not clear the flag.
                if (unavailable)
                    return new NetworkTotal(-1, -1, NetworkSource.None);
                // Patches are installed lazily on the first sample, and again after Release has
                // cleared counters.
                if (counters == null && !Install())
                    return new NetworkTotal(-1, -1, NetworkSource.None);
                // The meter chooses between the Steam and game counters; each change of source is
                // logged once.
                NetworkTotal total = meter.Sample(SteamBytes(), GameBytes());
                if (total.Source != announced)
                {
                    announced = total.Source;
                    if (announced != NetworkSource.None)
                        Plugin.Logger.LogInfo($"网络统计来源：{(announced == NetworkSource.Steam ? "Steam P2P 载荷" : "游戏传输载荷")}");
                }
                return total;
            }
            // Last sampled adapter set; a change yields a pending sample.
            private string interfaceSet;
            private NetworkSource announced;
            /// <summary>
            /// A static cache shared by every instance, together with its timestamp.
            /// </summary>
            private static NetworkInterface[] interfaces;
            private static long interfacesAt;
            private static bool hostAnnounced;

            private NetworkScope meterScope;

            public NetworkTotal HostTotals()
            {
                // Enumerating adapters on every tick is costly and they change slowly,
                // so the adapter list is cached for 30s.
                long now = Environment.TickCount64;
                NetworkInterface[] adapters = interfaces;
                // Example: adapters listed at 10000 ms are reused until the tick reaches 40000 ms;
                // a failed enumeration caches an empty list.
                if (adapters == null || now - interfacesAt >= 30000)
                {
                    interfacesAt = now;
                    try { adapters = NetworkInterface.GetAllNetworkInterfaces(); }
                    catch (Exception) { adapters = Array.Empty<NetworkInterface>(); }
                    interfaces = adapters;
                }
                long received = 0, sent = 0;
                bool measured = false;
                var identity = new List<string>();
                foreach (NetworkInterface adapter in adapters)
                {
                    try
                    {
                        var type = adapter.NetworkInterfaceType;
                        // Loopback, tunnel and down adapters are skipped, as are adapters with
                        // negative counters, so none of them count towards the totals or the
                        // identity.
                        if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel ||
                            adapter.OperationalStatus != OperationalStatus.Up)
                            continue;
                        var stats = adapter.GetIPStatistics();
                        long rx = stats.BytesReceived;
                        long tx = stats.BytesSent;
                        if (rx < 0 || tx < 0)
                            continue;
                        identity.Add(adapter.Id);
                        received += rx;
                        sent += tx;
                        measured = true;
                    }
                    catch (Exception) { }
                }
                // Ordinal sorting makes a change in enumeration order alone not count as a new
                // adapter set.
                identity.Sort(StringComparer.Ordinal);
                string current = string.Join(";", identity);
                // The first call after the set changes returns -1 marked HostPending, so a
                // difference is never taken across two different adapter sets; the next call with
                // the same set returns the sums.
                if (interfaceSet != current)
                {
                    interfaceSet = current;
                    return new NetworkTotal(-1, -1, measured ? NetworkSource.HostPending : NetworkSource.None);
                }
                if (!measured)
                    return new NetworkTotal(-1, -1, NetworkSource.None);
                // A static flag, so the host source is logged once per process.
                if (!hostAnnounced)
                {
                    hostAnnounced = true;
                    Plugin.Logger.LogInfo("网络统计来源：主机网卡（非 P2P，整机全部进程）");
                }
                return new NetworkTotal(received, sent, NetworkSource.Host);
            }

            private bool Install()
            {
                var harmony = new Harmony("selrotra.conflictmodlist.network.bytes");
                bool any = false;
                // Each target is patched separately, so a failure on one does not stop the others;
                // any becomes true if at least one patch applies.
                void count(MethodInfo target, string method)
                {
                    try { any |= Count(harmony, target, method); }
                    catch (Exception error)
                    { Plugin.Logger.LogWarning($"流量计数 {method} 不可用：{error.GetType().Name}"); }
                }
                // Steam P2P: payload only.
                count(AccessTools.Method(typeof(SteamNetworking), "ReadP2PPacket"), "AfterRead");
                count(AccessTools.Method(typeof(SteamNetworking), "SendP2PPacket"), "AfterSend");
                // Every SendBytes overload declared on SNet_Core_STEAM gets the same postfix.
                foreach (var method in from m in AccessTools.GetDeclaredMethods(typeof(SNet_Core_STEAM))
                                       where m.Name == "SendBytes" select m)
                    count(method, "AfterGameSend");
                count(AccessTools.Method(typeof(SNet_Replication), "RecieveBytes"), "AfterGameReceive");
                counters = harmony;
                unavailable = !any;
                return any;
            }
            private static bool Count(Harmony harmony, MethodInfo game, string after)
            {
                if (game == null)
                    return false;
                var patch = AccessTools.Method(typeof(SteamIO), after);
                // The postfix is looked up by name on SteamIO, and a null result from Patch counts
                // as failure.
                return patch != null && harmony.Patch(game, postfix: new HarmonyMethod(patch)) != null;
            }
            /// <summary>
            /// Harmony fills parameters by name: __result is the original call's return value, and
            /// the other two are its arguments. Only successful reads on other channels with
            /// non-zero sizes are added.
            /// </summary>
            private static void AfterRead(bool __result, uint pcubMsgSize, int nChannel)
            {
                if (__result && nChannel != Channel && pcubMsgSize > 0)
                    Interlocked.Add(ref steamRx, pcubMsgSize);
            }
            private static void AfterSend(bool __result, uint cubData, int nChannel)
            {
                if (__result && nChannel != Channel && cubData > 0)
                    Interlocked.Add(ref steamTx, cubData);
            }
            private static void AfterGameSend(Il2CppStructArray<byte> bytes)
            {
                if (bytes != null && bytes.Length > 0)
                    Interlocked.Add(ref gameTx, bytes.Length);
            }
            private static void AfterGameReceive(uint size)
            {
                if (size > 0)
                    Interlocked.Add(ref gameRx, size);
            }
            internal void Release()
            {
                // The finally block clears counters even if unpatching throws.
                if (counters != null)
                {
                    try { counters.UnpatchSelf(); }
                    finally { counters = null; }
                }
                meterScope = default;
                announced = NetworkSource.None;
                // The marker is withdrawn by writing "-" only while still in the lobby it was
                // published to.
                bool pendingRoute = routePublication.HasPendingOrVisibleData;
                if (pendingRoute)
                {
                    try
                    {
                        ulong lobby = Current().Lobby;
                        if (lobby == routeLobby)
                            SteamMatchmaking.SetLobbyMemberData(new CSteamID(lobby), SteamRouteEstimate.Key, "-");
                    }
                    catch (Exception error)
                    {
                        WarnRouteMetadata(error);
                    }
                }
                // The per-lobby state is cleared, and routeLobby is set to 0 so the next
                // PublishRoute resets publication for whatever lobby comes next.
                estimates.Clear();
                buffer = null;
                routePublication.Reset();
                routeLobby = 0;
                SteamRouteEstimate.Reset();
            }
            private ulong routeLobby;
            private bool routeMetadataWarned;
        }
    }
}
