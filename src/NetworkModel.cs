using System.Buffers.Binary;
using System;

namespace TeamModVersions;

// The lobby network wire contract: three small immutable values and the exact
// byte layout the lobby data field carries.  Every rate is whole bytes/sec,
// and signed rtt/jitter carry -1 for "no sample".  Nothing here knows the
// game's network objects.

internal readonly record struct NetworkScope(
    ulong Lobby, uint Session, ulong Self);

internal readonly record struct NetworkRoster(
    NetworkScope Scope, ulong[] Members, uint ServerTime);

// Peer is the local (Self) peer's correspondent.  Age is how many seconds have
// passed since the observation; a fresh observation is always age 0.
internal readonly record struct NetworkEdge(
    ulong Peer, int Route, int Rtt, int Jitter, int Rx, int Tx, int Age = 0)
{
    // What a producer may hand to the display: a known route, in-range values,
    // and a probe sample only while a route exists - route 0 carries -1 in
    // every field.  Routes 3, 4 and 6 need a positive rtt and no jitter,
    // route 5 needs an rtt, and routes from 5 up carry no rates.  An age
    // beyond the decision window is not valid: the peer's data is present but
    // old, and a zero rate on such an edge would read as a current one.
    internal bool Valid => Age is >= 0 and <= 15
        && Route is >= 0 and <= 6
        && Rtt is >= -1 and <= 10000 && Jitter is >= -1 and <= 10000
        && Rx is >= -1 and <= 1000 && Tx is >= -1 and <= 1000
        && (Rtt >= 0 || Jitter == -1) && (Route != 0 || (Rtt == -1 &&
            Jitter == -1 && Rx == -1 && Tx == -1))
        && ((Route is not (3 or 4 or 6)) || (Jitter == -1 && Rtt > 0))
        && (Route != 5 || Rtt >= 0)
        && (Route < 5 || (Rx == -1 && Tx == -1));
}

// Epoch identifies a report generation.  Rates are in and out bytes/sec
// across whichever peers the sampler could see; Issued is Steam's server time
// in seconds.
internal sealed record NetworkReport(
    ulong Epoch, uint Issued, int InRate, int OutRate,
    NetworkEdge[] Edges);

// One probe of a P2P session.  Seq is the probe's 1-based position and 0
// means "no sample" as in the rest of this contract.  HoldMs is
// milliseconds on the sender's own clock; Issued is Steam's server time in seconds.
internal readonly record struct NetworkPulse(
    ulong Lobby, uint Session, ulong FromEpoch, ulong ToEpoch,
    uint Seq, uint Ack, int HoldMs, int Loss, uint Issued = 0);

internal static class NetworkWire
{
    internal const string Key = "tmv.net2";
    /// <summary>
    /// MaxRate fits in both int and uint, so the uint casts keep any rate from zero up to it
    /// unchanged.
    /// </summary>
    internal const int Members = 4, Ttl = 15, MaxRate = 1_000_000_000;
    internal const int PulseSize = 52;

    // "TNR2" and "TNP2".
    private const uint ReportMagic = 0x32524E54, PulseMagic = 0x32504E54;

    // TNR2 body: magic, lobby, session, self (each u64/u32 LE), epoch u64,
    // issued u32, in/out u32 - 44 bytes, then 18×rows: peer u64, route u8,
    // rtt/jitter/rx/tx i16 LE, age u8.
    private const int Header = 44, Row = 18;

    internal static string Encode(NetworkScope scope, NetworkReport report)
    {
        // Edges are written as given, with no validity check. Four edges make 44 + 4×18 = 116
        // bytes, or 156 Base64 characters.
        var b = new byte[Header + (Row * report.Edges.Length)];
        W(b, 0, ReportMagic); W(b, 4, scope.Lobby);
        W(b, 12, scope.Session); W(b, 16, scope.Self);
        W(b, 24, report.Epoch); W(b, 32, report.Issued);
        W(b, 36, (uint)report.InRate); W(b, 40, (uint)report.OutRate);
        var off = Header;
        foreach (var edge in report.Edges)
        {
            W(b, off, edge.Peer); b[off + 8] = (byte)edge.Route;
            // Short keeps the low 16 bits. Every value Valid allows, from -1 to 10000, fits
            // unchanged, and -1 goes out as 0xFFFF.
            Short(b, off + 9, edge.Rtt); Short(b, off + 11, edge.Jitter);
            Short(b, off + 13, edge.Rx); Short(b, off + 15, edge.Tx);
            b[off + 17] = (byte)edge.Age;
            off += Row;
        }
        return Convert.ToBase64String(b);
    }

    // TNP2 body: magic, lobby, session, epoch-from, epoch-to (u64), seq, ack,
    // issued (u32 each), hold, loss (u32 each) - 52 bytes.
    internal static byte[] Encode(NetworkPulse p)
    {
        var b = new byte[PulseSize];
        W(b, 0, PulseMagic); W(b, 4, p.Lobby); W(b, 12, p.Session);
        W(b, 16, p.FromEpoch); W(b, 24, p.ToEpoch);
        // Issued sits last, at 48, after hold at 40 and loss at 44.
        W(b, 32, p.Seq); W(b, 36, p.Ack);
        // Hold and loss go out as raw two's-complement bits, and the int cast in Decode turns a
        // loss of -1 back into -1.
        W(b, 40, (uint)p.HoldMs); W(b, 44, (uint)p.Loss);
        W(b, 48, p.Issued);
        return b;
    }

    // Only the pulse layout decodes here; anything else is absent.  A pulse
    // with no sequence is not a sample, and neither is one with values this
    // side could never produce.
    internal static bool Decode(ReadOnlySpan<byte> b, out NetworkPulse p)
    {
        // The out value must be set before the early return.
        p = default;
        // The exact length rejects a report or a padded pulse and keeps every fixed-offset read in
        // bounds.
        if (b.Length != PulseSize || U(b, 0) != PulseMagic) return false;
        // When a later check fails, p still holds these parsed values, so only the return value
        // tells a sample from a rejection.
        p = new NetworkPulse(L(b, 4), U(b, 12), L(b, 16), L(b, 24),
            U(b, 32), U(b, 36), (int)U(b, 40), (int)U(b, 44), U(b, 48));
        return p.Seq != 0 && p.HoldMs is >= 0 and <= 10000
            && p.Loss is >= -1 and <= 1000 && (p.Ack != 0 || p.HoldMs == 0);
    }

    // A teammate's TNR2 report, accepted only for this lobby and session, written
    // by that author, with valid edges naming other current members once each.
    internal static bool Decode(string raw, NetworkRoster roster, ulong author, out NetworkReport report)
    {
        report = null;
        // The buffer holds the largest report (Members rows), so longer text fails
        // to decode instead of allocating; "-" is not Base64 and fails too.
        Span<byte> b = stackalloc byte[Header + (Row * Members)];
        if (string.IsNullOrEmpty(raw) || roster.Members == null
            || !Convert.TryFromBase64String(raw, b, out var n)) return false;
        // The exact length rejects the pulse layout and partial rows.
        b = b[..n];
        if (n < Header || (n - Header) % Row != 0 || U(b, 0) != ReportMagic
            || L(b, 4) != roster.Scope.Lobby || U(b, 12) != roster.Scope.Session
            || L(b, 16) != author) return false;
        // -1 (0xFFFFFFFF) is "no sample"; any other uint above MaxRate casts below -1.
        int inRate = (int)U(b, 36), outRate = (int)U(b, 40);
        if (inRate is < -1 or > MaxRate || outRate is < -1 or > MaxRate) return false;
        var edges = new NetworkEdge[(n - Header) / Row];
        for (var i = 0; i < edges.Length; i++)
        {
            var o = Header + (Row * i);
            var e = new NetworkEdge(L(b, o), b[o + 8], S(b, o + 9), S(b, o + 11),
                S(b, o + 13), S(b, o + 15), b[o + 17]);
            if (!e.Valid || e.Peer == author || Array.IndexOf(roster.Members, e.Peer) < 0
                || Array.FindIndex(edges, 0, i, x => x.Peer == e.Peer) >= 0) return false;
            edges[i] = e;
        }
        report = new NetworkReport(L(b, 24), U(b, 32), inRate, outRate, edges);
        return true;
    }

    // Bounds come from the slice, so no caller passes a stale length.
    private static uint U(ReadOnlySpan<byte> b, int i)
        => BinaryPrimitives.ReadUInt32LittleEndian(b[i..]);
    private static ulong L(ReadOnlySpan<byte> b, int i)
        => BinaryPrimitives.ReadUInt64LittleEndian(b[i..]);
    private static short S(ReadOnlySpan<byte> b, int i)
        => BinaryPrimitives.ReadInt16LittleEndian(b[i..]);
    /// <summary>
    /// The overload follows the argument's static type: a uint writes 4 bytes and a ulong writes 8,
    /// so changing a field's type moves every later offset.
    /// </summary>
    private static void W(byte[] b, int i, uint n)
        => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(i), n);
    private static void W(byte[] b, int i, ulong n)
        => BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(i), n);
    private static void Short(byte[] b, int i, int n)
        => BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(i), (short)n);
}
