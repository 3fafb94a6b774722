/*
 * Builds this player's mod list from BepInEx's loaded plugins and publishes it as Steam lobby
 * member data. It reads each teammate's list back from their member data and returns one column
 * per player. Sample does all of this on each call: it rebuilds the local list, tracks the lobby,
 * publishes on a throttle, builds the roster and decodes peers. It keeps the lobby ID, the peer
 * cache and the publish timer between calls, and Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using Steamworks;
using SNetwork;

namespace TeamModVersions;

// Per player plugin-list cache. The local list comes from BepInEx's loaded
// plugins and is written to this player's Steam lobby member data when it
// changes (checked again every 6 seconds); teammates' lists are decoded from
// their member data and cached until their header value changes.
internal sealed class LobbyInventory
{
    private const string VersionKey = InventoryWire.HeaderKey;

    /// <summary>
    /// Keyed by Steam ID; Raw is the header string the cached mods were decoded from, so an
    /// unchanged header skips decoding.
    /// </summary>
    private readonly Dictionary<ulong, (string Raw, ModEntry[] Mods)> peers = new();
    private ulong lobbyId;
    private ModEntry[] local;
    /// <summary>
    /// Null when the list has not been encoded or encoding failed; the publish step then writes "-"
    /// instead.
    /// </summary>
    private (string Header, string[] Parts)? outgoing;
    private float nextPublish;
    // Set only when the lobby player list was read, the Steam member count
    // matched, and every listed player is a current lobby member.
    internal bool RosterConfirmed { get; private set; }
    internal string Notice { get; private set; }

    internal void Reset()
    {
        lobbyId = 0;
        peers.Clear();
        // The local list and its encoding survive Reset, and the zeroed timer makes the next lobby
        // get them on the next Sample.
        nextPublish = 0;
        RosterConfirmed = false;
    }

    // Clears this player's published inventory while it still holds the lobby.
    internal void Withdraw()
    {
        if (lobbyId != 0 && SNet.IsInLobby && SNet.Lobby?.Identifier?.ID == lobbyId)
        {
            // Writes the same "-" marker that Sample writes when there is nothing to send.
            SteamMatchmaking.SetLobbyMemberData(new CSteamID(lobbyId), VersionKey, "-");
        }
    }

    // One column per player: the local list, then teammates decoded from their
    // Steam lobby member data, ordered by player slot and then Steam ID.
    internal PlayerColumn[] Sample(float now)
    {
        RosterConfirmed = false;
        Notice = null;
        var me = SNet.LocalPlayer;
        if (me == null)
        {
            Reset();
            return [];
        }

        var loaded = IL2CPPChainloader.Instance.Plugins.Values
            .Select(plugin => plugin.Metadata)
            .Where(mod => !string.IsNullOrWhiteSpace(mod.GUID))
            .Select(mod => new ModEntry(
                mod.GUID,
                mod.Name ?? mod.GUID,
                mod.Version?.ToString() ?? string.Empty))
            .OrderBy(mod => mod.Id, StringComparer.Ordinal)
            .ToArray();
        // A changed list is re-encoded and the timer zeroed, so the new list is published on this
        // same call.
        if (local is null || !local.SequenceEqual(loaded))
        {
            local = loaded;
            // Cleared before encoding so a failed encode leaves null rather than the previous
            // list's wire data.
            outgoing = null;
            try { outgoing = InventoryWire.Encode(local); }
            catch (InvalidDataException exception)
            {
                Plugin.Logger.LogWarning(exception.Message);
            }
            nextPublish = 0;
        }
        var localName = Name(me.NickName, "本机") + "（你）";
        // Any missing link in the lobby chain gives 0, which is treated as not in a lobby.
        ulong lobbyValue = SNet.IsInLobby ? SNet.Lobby?.Identifier?.ID ?? 0UL : 0UL;
        if (lobbyValue == 0)
        {
            Reset();
            Notice = "尚未加入 Steam 大厅，仅显示本机。";
            return [new(me.Lookup, localName, local)];
        }
        // A different lobby drops all cached peers and forces an immediate publish there.
        if (lobbyId != lobbyValue)
        {
            Reset();
            lobbyId = lobbyValue;
        }
        var lobbyRef = new CSteamID(lobbyValue);
        var mySteam = SteamUser.GetSteamID();
        ulong mySteamId = mySteam.m_SteamID;
        // Current lobby members from Steam, capped at 32; empty IDs are dropped.
        var members = new Dictionary<ulong, CSteamID>();
        int numMembers = SteamMatchmaking.GetNumLobbyMembers(lobbyRef);
        for (int i = 0; i < Math.Min(numMembers, 32); i++)
        {
            var member = SteamMatchmaking.GetLobbyMemberByIndex(lobbyRef, i);
            if (member.m_SteamID != 0)
            {
                members.TryAdd(member.m_SteamID, member);
            }
        }
        // Nothing is published until Steam lists this player as a member; the zeroed timer retries
        // on the next call.
        if (mySteamId == 0 || !members.ContainsKey(mySteamId))
        {
            peers.Clear();
            nextPublish = 0;
            Notice = "Steam 大厅名单暂不可用，仅显示本机。";
            return [new(me.Lookup, localName, local)];
        }

        string Read(CSteamID member, string key) =>
            SteamMatchmaking.GetLobbyMemberData(lobbyRef, member, key) ?? string.Empty;

        // Parts are written before the header, and only when something differs.
        if (now >= nextPublish)
        {
            // The throttle uses the caller's units for now; with now = 10 the next check is at 16.
            nextPublish = now + 6f;
            if (outgoing is { } wire)
            {
                // Only a mismatch in the header or any part causes a rewrite, and then every part
                // and the header are written.
                if (wire.Header != Read(mySteam, VersionKey)
                    || wire.Parts.Where((part, index) => part != Read(mySteam, InventoryWire.PartKey(index))).Any())
                {
                    for (int index = 0; index < wire.Parts.Length; index++)
                    {
                        SteamMatchmaking.SetLobbyMemberData(lobbyRef, InventoryWire.PartKey(index), wire.Parts[index]);
                    }
                    SteamMatchmaking.SetLobbyMemberData(lobbyRef, VersionKey, wire.Header);
                }
            }
            else if (Read(mySteam, VersionKey) != "-")
            {
                SteamMatchmaking.SetLobbyMemberData(lobbyRef, VersionKey, "-");
            }
        }
        if (outgoing is null)
        {
            Notice = "本机清单无法发送；队友看不到你的版本。";
        }

        var roster = new Dictionary<ulong, (int Slot, string Label)>();
        var players = SNet.LobbyPlayers;
        if (players != null)
        {
            for (int index = 0; index < players.Count; index++)
            {
                var player = players[index];
                if (player == null || player.IsBot)
                {
                    continue;
                }
                // The local player is keyed by the Steam user ID so the key matches the members
                // dictionary.
                ulong id = player.IsLocal ? mySteamId : player.Lookup;
                if (id == 0)
                {
                    continue;
                }
                int slot = player.PlayerSlotIndex();
                // A negative slot becomes int.MaxValue, so that player sorts after all seated
                // players.
                roster[id] = (slot < 0 ? int.MaxValue : slot,
                    player.IsLocal ? localName : Name(player.NickName, $"队友 {index + 1}"));
            }
        }
        // Ensures a local row even when the lobby player list lacks this player.
        roster.TryAdd(mySteamId, (me.PlayerSlotIndex(), localName));
        // Computed before Steam-only members are added below, so those extras never count. The
        // check fails when more than 32 members, zero IDs or duplicates made the counts differ.
        RosterConfirmed = players != null && numMembers == members.Count && roster.Keys.All(members.ContainsKey);
        foreach (var (id, member) in members)
        {
            roster.TryAdd(id, (int.MaxValue, Name(SteamFriends.GetFriendPersonaName(member), "队友")));
        }
        // The keys are copied with ToArray so entries can be removed while iterating.
        foreach (var id in peers.Keys.Where(key => !members.ContainsKey(key)).ToArray())
        {
            peers.Remove(id);
        }

        var rows = new List<PlayerColumn>();
        // Slots 0 and 1 come first, and members with no slot follow in Steam ID order.
        foreach (var (id, (_, label)) in roster.OrderBy(entry => entry.Value.Slot).ThenBy(entry => entry.Key))
        {
            if (id == mySteamId)
            {
                rows.Add(new(id, label, local));
                continue;
            }
            if (!members.TryGetValue(id, out var peer))
            {
                // A game player who is not a Steam member gets a column with no mod list.
                rows.Add(new(id, label, null));
                continue;
            }
            var raw = Read(peer, VersionKey);
            if (peers.TryGetValue(id, out var cached) && cached.Raw == raw)
            {
                rows.Add(new(id, label, cached.Mods));
                continue;
            }
            // Parts are read only through the delegate, so they are fetched only when the header
            // changed. A failed decode evicts the cache entry.
            if (InventoryWire.TryDecode(raw, index => Read(peer, InventoryWire.PartKey(index)), out var mods) && mods != null)
            {
                peers[id] = (raw, mods);
                rows.Add(new(id, label, mods));
            }
            else
            {
                peers.Remove(id);
                rows.Add(new(id, label, null));
            }
        }
        return rows.ToArray();
    }

    private static string Name(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
