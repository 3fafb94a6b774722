using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamModVersions;

/// <summary>
/// Per-peer network telemetry for the lobby panel.
///
/// Each pulse carries the sender's sequence number, the last sequence it received
/// from the peer and how long it held that message before replying. The receiver
/// turns those numbers into:
///
///   RTT         round trip minus the peer's hold, with jitter over recent samples
///   loss        sequence gaps among recent arrivals, in tenths of a percent
///   source      which transport's byte counters grew since the last sample
///
/// Both halves are pure, Unity-free logic; timestamps are passed in as seconds.
/// </summary>
internal sealed class NetworkLink
{
    /// <summary>Switching to another route drops the repairable history.</summary>
    internal void Route(int route)
    {
        if (currentRoute != route) Pause();
        currentRoute = route;
    }

    /// <summary>
    /// A slot is overwritten every 12 sequences, so an older ack finds a different Seq and is
    /// ignored.
    /// </summary>
    readonly (uint Seq, double At)[] sent = new (uint, double)[12];  // keyed Seq % 12
    readonly Queue<(uint Seq, double At)> arrivals = new();
    readonly Queue<(int Ms, double At)> rtts = new();
    uint txSeq, lastRx, lastAck;
    double lastArrival;
    int remoteLoss = -1;
    int currentRoute;

    /// <summary>Reuse the game's ping when it is in range; otherwise the edge is unknown.</summary>
    internal static (int Route, int Ping) CachedEstimate(int ping) => ping is > 0 and <= 10000 ? (6, ping) : (0, -1);
    internal int History => sent.Length + arrivals.Count + rtts.Count;
    internal double LastArrival => lastArrival;
    internal void Pause()
    {
        // Drop repairable history, but keep current generations and ACK watermarks.
        arrivals.Clear(); rtts.Clear(); lastAck = txSeq; remoteLoss = -1; lastArrival = double.NegativeInfinity;
    }

    internal NetworkPulse Next(NetworkScope scope, ulong from, ulong to, double now)
    {
        double ms = (now - lastArrival) * 1000.0;
        // No ack (0) once the last arrival is over 10 s old. Next does not advance txSeq; Sent
        // must record the sequence.
        uint ack = ms is >= 0 and <= 10000.0 ? lastRx : 0;
        return new(
            scope.Lobby, scope.Session, from, to,
            txSeq + 1, ack, ack == 0 ? 0 : (int)Math.Round(ms), ReceiveLoss(now), 0);
    }

    internal void Sent(uint seq, double now)
    {
        txSeq = seq;
        sent[seq % 12] = (seq, now);
    }

    internal void Receive(NetworkPulse p, double now)
    {
        // Duplicates and older pulses are ignored entirely, loss included.
        if (p.Seq <= lastRx) return;
        if (now - lastArrival > 15) arrivals.Clear();
        lastRx = p.Seq; lastArrival = now; remoteLoss = p.Loss;
        Push(arrivals, (p.Seq, now));
        if (p.Ack <= lastAck || p.Ack > txSeq) return;
        var (seq, at) = sent[p.Ack % 12];
        if (seq != p.Ack) return;
        lastAck = p.Ack;
        // Example: sent at 10.000 and acked at 10.180 with a 30 ms hold gives raw 0.18 s and RTT
        // 150 ms.
        double raw = now - at, held = raw * 1000 - p.HoldMs;
        if (rtts.Count > 0 && now - rtts.Last().At > 15) rtts.Clear();
        if (raw is >= 0 and <= 12 && held is >= -0.5 and <= 10000)
            Push(rtts, ((int)Math.Max(0, Math.Round(held)), now));
    }

    internal NetworkEdge Edge(ulong peer, int route, int gameEstimate, double now)
    {
        Trim(rtts, now); Trim(arrivals, now);
        if (route == 0) return new(peer, 0, -1, -1, -1, -1, 0);
        int reverse = ReceiveLoss(now), toMe = now - lastArrival <= 15 ? remoteLoss : -1;
        if (rtts.Count == 0 || now - rtts.Last().At > 15)
            return gameEstimate is > 0 and <= 10000
                ? new(peer, route + 2, gameEstimate, -1, reverse, toMe, 0)
                : new(peer, route, -1, -1, reverse, toMe, 0);
        // RTT is the newest sample. Jitter is the mean gap between consecutive samples: 100, 120,
        // 110 gives 15.
        int prev = -1, jitter = 0;
        foreach (var sample in rtts)
        {
            if (prev >= 0) jitter += Math.Abs(sample.Ms - prev);
            prev = sample.Ms;
        }
        return new(peer, route, prev, rtts.Count < 2 ? -1 : (int)Math.Round(jitter / (double)(rtts.Count - 1)),
            reverse, toMe, (int)Math.Ceiling(now - rtts.Last().At));
    }

    int ReceiveLoss(double now)
    {
        Trim(arrivals, now);
        if (arrivals.Count < 3 || now - lastArrival > 15) return -1;
        // Example: seqs 1, 2, 4, 5 span 5 and hold 4, so loss is 200 (20.0%).
        double exposure = arrivals.Last().Seq - (double)arrivals.Peek().Seq + 1;
        return (int)Math.Round(1000.0 * (1 - arrivals.Count / exposure));
    }

    static void Push<T>(Queue<T> q, T sample) { if (q.Count == 24) q.Dequeue(); q.Enqueue(sample); }
    static void Trim<T>(Queue<(T, double)> q, double now) { while (q.Count != 0 && now - q.Peek().Item2 > 60) q.Dequeue(); }
}

internal enum NetworkSource { None, Steam, Game, Host, HostPending }

internal readonly record struct NetworkTotal(long Rx, long Tx, NetworkSource Source);

internal sealed class PayloadMeter
{
    NetworkTotal steamBase, gameBase, lastSteam, lastGame;
    NetworkSource source;

    internal void Reset(NetworkTotal steam, NetworkTotal game)
    {
        steamBase = lastSteam = steam; gameBase = lastGame = game; source = NetworkSource.None;
    }

    internal NetworkTotal Sample(NetworkTotal steam, NetworkTotal game)
    {
        bool s = steam.Rx > lastSteam.Rx || steam.Tx > lastSteam.Tx;
        bool g = game.Rx > lastGame.Rx || game.Tx > lastGame.Tx;
        // When both transports grew, Steam wins unless Game is already the source. If neither
        // grew, the source stays.
        if (s && (!g || source != NetworkSource.Game)) source = NetworkSource.Steam;
        else if (g) source = NetworkSource.Game;

        lastSteam = steam; lastGame = game;
        if (source == NetworkSource.None) return new(-1, -1, source);
        bool useSteam = source == NetworkSource.Steam;
        var counts = useSteam ? steam : game;
        var zero = useSteam ? steamBase : gameBase;
        // Returns raw totals, not deltas. The base only decides whether each direction moved since
        // Reset.
        return new(counts.Rx > zero.Rx ? counts.Rx : -1, counts.Tx > zero.Tx ? counts.Tx : -1, source);
    }
}
