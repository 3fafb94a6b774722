// Stand-in for Steamworks (the Steam API as the game's IL2CPP interop exposes it): the lobby,
// member data, persona names, server time and P2P packets the plug-in calls, served by the one
// lobby folder that SteamLobbyFolder shares between processes (one process a player).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Steamworks;

public struct CSteamID
{
    public ulong m_SteamID;

    public CSteamID(ulong id) => m_SteamID = id;
}

public enum EP2PSend
{
    k_EP2PSendUnreliableNoDelay = 1,
}

public struct P2PSessionState_t
{
    public byte m_bConnectionActive;
    public byte m_eP2PSessionError;
    public byte m_bUsingRelay;
}

// A class rather than the real struct, so `pingLocation?.m_data` reads as the plug-in writes it.
public sealed class SteamNetworkPingLocation_t
{
    public Il2CppStructArray<byte> m_data;
}

public static class SteamMatchmaking
{
    public static int GetNumLobbyMembers(CSteamID steamIDLobby) =>
        SteamLobbyFolder.Members(steamIDLobby.m_SteamID).Length;

    // Members are ordered by Steam ID; an index past the end gives ID 0.
    public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
    {
        ulong[] members = SteamLobbyFolder.Members(steamIDLobby.m_SteamID);
        return new CSteamID(iMember >= 0 && iMember < members.Length ? members[iMember] : 0);
    }

    public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) =>
        SteamLobbyFolder.ReadData(steamIDLobby.m_SteamID, steamIDUser.m_SteamID, pchKey);

    public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
        SteamLobbyFolder.WriteData(steamIDLobby.m_SteamID, pchKey, pchValue);
}

public static class SteamUser
{
    public static CSteamID GetSteamID() => new(SteamLobbyFolder.SelfId);
}

public static class SteamFriends
{
    public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
        SteamLobbyFolder.NameOf(steamIDFriend.m_SteamID);
}

public static class SteamUtils
{
    public static uint GetServerRealTime() => (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

public static class SteamNetworking
{
    // Not inlined, so the plug-in's Harmony postfixes on both methods hold.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SendP2PPacket(CSteamID steamIDRemote, Il2CppStructArray<byte> pubData, uint cubData,
        EP2PSend eP2PSendType, int nChannel)
    {
        if (pubData == null || cubData > pubData.Length) return false;
        var all = new byte[pubData.Length];
        pubData.CopyTo(all, 0);
        return SteamLobbyFolder.Send(steamIDRemote.m_SteamID, nChannel, all.AsSpan(0, (int)cubData).ToArray());
    }

    // Copies at most cubDest bytes; pcubMsgSize is the packet's full size.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ReadP2PPacket(Il2CppStructArray<byte> pubDest, uint cubDest, ref uint pcubMsgSize,
        ref CSteamID psteamIDRemote, int nChannel)
    {
        if (!SteamLobbyFolder.Receive(nChannel, out ulong sender, out byte[] packet)) return false;
        long count = Math.Min(Math.Min(cubDest, packet.Length), pubDest?.Length ?? 0);
        for (int i = 0; i < count; i++) pubDest[i] = packet[i];
        pcubMsgSize = (uint)packet.Length;
        psteamIDRemote = new CSteamID(sender);
        return true;
    }

    // Active (direct, no error) once packets went either way with that member in this process.
    public static bool GetP2PSessionState(CSteamID steamIDRemote, ref P2PSessionState_t pConnectionState)
    {
        bool active = SteamLobbyFolder.HasSession(steamIDRemote.m_SteamID);
        pConnectionState = new P2PSessionState_t { m_bConnectionActive = (byte)(active ? 1 : 0) };
        return active;
    }
}
