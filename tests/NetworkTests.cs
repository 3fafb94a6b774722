/*
 * Tests the network probe in four layers. First the byte and text wire forms, then the per-peer
 * link that turns pulses into round trip, jitter and loss. Then the payload meter, and finally a
 * NetworkService run between two in-memory ends. Pair drives both services on a shared 0.25 s
 * clock: sends go through each other's inboxes and reports through a board keyed by author, with
 * hooks to drop, delay, skew or silence one end. The route marker tests follow a
 * write-then-confirm cycle through callbacks.
 */
using BepInEx.Logging;
using SNetwork;
using TeamModVersions;
using static TeamModVersions.RouteMarkerPublication;
using static Tests.Player;

namespace Tests;

public class NetworkWireTests
{
    /// <summary>
    /// Pulse fields by position: two scope values, two ids that In swaps, then Seq 5, Ack 4, HoldMs
    /// 30, Loss −1, and a ninth value.
    /// </summary>
    static readonly NetworkPulse Pulse = new(9, 3, 11, 22, 5, 4, 30, -1, 1234);
    /// <summary>
    /// A roster for scope 9, 3 as seen by member 1, with members 1 to 3, at server time 1000.
    /// </summary>
    static readonly NetworkRoster Roster = new(new(9, 3, 1), [1, 2, 3], 1000);
    /// <summary>
    /// Edge fields by position: peer, route, round trip, jitter, receive loss, send loss, and an
    /// optional seventh value. ToA is a fully measured route 1 row, and ToC is a route 5 row with
    /// only a round trip.
    /// </summary>
    static readonly NetworkEdge ToA = new(1, 1, 120, 5, 10, 0, 2), ToC = new(3, 5, 40, -1, -1, -1);

    /// <summary>
    /// Builds a report written by member 2 in scope 9, 3, with epoch 77, issue time 1234, and rates
    /// of 500 in and −1 out.
    /// </summary>
    static string Report(params NetworkEdge[] edges) => NetworkWire.Encode(new(9, 3, 2), new(77, 1234, 500, -1, edges));

    /// <summary>
    /// Decodes against member 1's roster, expecting member 2 as the author.
    /// </summary>
    static bool Decode(string raw, NetworkRoster? roster = null) => NetworkWire.Decode(raw, roster ?? Roster, 2, out _);

    static bool Decode(NetworkPulse p) => NetworkWire.Decode(NetworkWire.Encode(p), out _);

    [Fact]
    public void PulseRoundTripsAndRefusesWhatNoSideSends()
    {
        // In the byte form, a missing byte, an extra byte or a changed first byte is refused.
        var bytes = NetworkWire.Encode(Pulse);
        Assert.True(NetworkWire.Decode(bytes, out var back));
        Assert.Equal(Pulse, back);
        Assert.False(NetworkWire.Decode(bytes[..^1], out _));
        Assert.False(NetworkWire.Decode([.. bytes, 0], out _));
        bytes[0] ^= 1;
        Assert.False(NetworkWire.Decode(bytes, out _));
        // Seq 0, a hold over 10000 ms and a loss below −1 are refused. Ack 0 is allowed only with
        // a zero hold.
        Assert.False(Decode(Pulse with { Seq = 0 }));
        Assert.False(Decode(Pulse with { HoldMs = 10001 }));
        Assert.False(Decode(Pulse with { Loss = -2 }));
        Assert.False(Decode(Pulse with { Ack = 0 }));
        Assert.True(Decode(Pulse with { Ack = 0, HoldMs = 0 }));
    }

    [Fact]
    public void ReportRoundTripsForItsLobbySessionAndAuthor()
    {
        string raw = Report(ToA, ToC);
        Assert.True(NetworkWire.Decode(raw, Roster, 2, out var r));
        // The decoded header and rows match what was encoded.
        Assert.Equal((77UL, 1234U, 500, -1), (r.Epoch, r.Issued, r.InRate, r.OutRate));
        Assert.Equal([ToA, ToC], r.Edges);
        // A report is tied to its author and to both scope values, and a roster with no members
        // decodes nothing.
        Assert.False(NetworkWire.Decode(raw, Roster, 3, out _));
        Assert.False(Decode(raw, Roster with { Scope = new(8, 3, 1) }));
        Assert.False(Decode(raw, Roster with { Scope = new(9, 4, 1) }));
        Assert.False(Decode(raw, Roster with { Members = null }));
    }

    [Fact]
    public void RefusesMalformedReports()
    {
        var bytes = Convert.FromBase64String(Report(ToA));
        Assert.False(Decode("-"));
        Assert.False(Decode(""));
        // In the text form, "-", an empty string, an extra byte, a cut to 43 bytes and a changed
        // first byte are all refused.
        Assert.False(Decode(Convert.ToBase64String([.. bytes, 0])));
        Assert.False(Decode(Convert.ToBase64String(bytes[..43])));
        bytes[0] ^= 1;
        Assert.False(Decode(Convert.ToBase64String(bytes)));
        // Five rows are refused even when every peer is in the roster.
        Assert.False(Decode(Report(ToA, ToC, ToA with { Peer = 4 }, ToA with { Peer = 5 }, ToA with { Peer = 6 }), Roster with { Members = [1, 2, 3, 4, 5, 6] }));
        // A rate below −1 or above MaxRate is refused.
        Assert.False(Decode(NetworkWire.Encode(new(9, 3, 2), new(77, 1234, -2, 0, []))));
        Assert.False(Decode(NetworkWire.Encode(new(9, 3, 2), new(77, 1234, 0, NetworkWire.MaxRate + 1, []))));
    }

    [Fact]
    public void RefusesRowsThatAreInvalidNameTheAuthorAStrangerOrAPeerTwice()
    {
        // Route 7 is not a valid route, peer 2 is the author itself, peer 4 is not in the roster,
        // and a peer may appear only once.
        Assert.False(Decode(Report(ToA with { Route = 7 })));
        Assert.False(Decode(Report(ToA with { Peer = 2 })));
        Assert.False(Decode(Report(ToA with { Peer = 4 })));
        Assert.False(Decode(Report(ToA, ToA)));
    }

    [Fact]
    public void EdgeRulesKeepEachRouteToWhatItCanMeasure()
    {
        // Route 0 carries no measurement, so a round trip on it is refused.
        Assert.True(new NetworkEdge(1, 0, -1, -1, -1, -1).Valid);
        Assert.False(new NetworkEdge(1, 0, 5, -1, -1, -1).Valid);
        // Jitter without a round trip is refused, and so is jitter on route 3.
        Assert.False(new NetworkEdge(1, 1, -1, 5, -1, -1).Valid);
        Assert.False(new NetworkEdge(1, 3, 50, 5, -1, -1).Valid);
        // Route 4 refuses a zero round trip, route 5 needs a round trip, and route 6 takes no
        // receive loss.
        Assert.False(new NetworkEdge(1, 4, 0, -1, -1, -1).Valid);
        Assert.False(new NetworkEdge(1, 5, -1, -1, -1, -1).Valid);
        Assert.False(new NetworkEdge(1, 6, 40, -1, 0, -1).Valid);
        // Receive loss above 1000, a round trip above 10000 ms, and a seventh value of 16 are
        // refused.
        Assert.False(new NetworkEdge(1, 1, 40, -1, 1001, -1).Valid);
        Assert.False(new NetworkEdge(1, 1, 10001, -1, -1, -1).Valid);
        Assert.False(new NetworkEdge(1, 1, 40, -1, -1, -1, 16).Valid);
    }
}

public class NetworkLinkTests
{
    /// <summary>
    /// Builds a pulse arriving from the peer: its ids are swapped from our own, and it acks the
    /// given seq, held for hold ms, with the given loss.
    /// </summary>
    static NetworkPulse In(uint seq, uint ack = 0, int hold = 0, int loss = -1) => new(9, 3, 22, 11, seq, ack, hold, loss);

    [Fact]
    public void RoundTripTakesOffTheHoldAndJitterAveragesSteps()
    {
        var link = new NetworkLink();
        link.Route(1);
        foreach (var (seq, rtt) in new[] { (1u, 150), (2u, 120), (3u, 110) })
        {
            // Each pulse is sent at 10·seq and answered with a 30 ms hold. Arrival minus send
            // minus hold gives round trips of 150, 120 and 110 ms.
            link.Sent(seq, 10 * seq);
            link.Receive(In(seq, seq, 30), 10 * seq + (rtt + 30) / 1000.0);
        }
        // The round trip is 110. Jitter averages the steps |120 − 150| = 30 and |110 − 120| = 10
        // to give 20. Receive loss is 0 because there were no gaps, and send loss stays −1 because
        // the peer reported none.
        Assert.Equal(new NetworkEdge(5, 1, 110, 20, 0, -1, 1), link.Edge(5, 1, -1, 30.5));
    }

    [Fact]
    public void IgnoresDuplicateOldUnsentAndOverwrittenAcks()
    {
        var link = new NetworkLink();
        link.Sent(1, 10);
        link.Sent(2, 10.5);
        // Seq 1 acks our send 2 from 10.5 and arrives at 10.6, a 100 ms round trip.
        link.Receive(In(1, 2), 10.6);
        // The next three pulses are ignored. One has an ack older than the last, one acks seq 5,
        // which was never sent. The last repeats seq 3 and would have given 400 ms.
        link.Receive(In(2, 1), 10.7);
        link.Receive(In(3, 5), 10.8);
        link.Receive(In(3, 2, 0), 10.9);
        // With only one accepted sample there is no jitter yet.
        Assert.Equal((100, -1), (link.Edge(5, 1, -1, 11).Rtt, link.Edge(5, 1, -1, 11).Jitter));
        var wrapped = new NetworkLink();
        // Once seq 13 has been sent, the record of seq 1 is gone, so its ack gives no round trip.
        for (uint s = 1; s <= 13; s++) wrapped.Sent(s, 0);
        wrapped.Receive(In(1, 1), 0.1);
        Assert.Equal(-1, wrapped.Edge(5, 1, -1, 1).Rtt);
    }

    [Fact]
    public void LossCountsGapsBothWays_PauseAndRouteChangeDropIt()
    {
        var link = new NetworkLink();
        link.Route(1);
        link.Receive(In(1), 1);
        link.Receive(In(2), 2);
        // Two arrivals on their own give no receive loss yet.
        Assert.Equal(-1, link.Edge(5, 1, -1, 2).Rx);
        // Seq 3 is missing from 1, 2, 4, 5, which is one of five, reported as 200 per thousand.
        // The send loss is the peer's own 125.
        link.Receive(In(4), 3);
        link.Receive(In(5, loss: 125), 4);
        Assert.Equal((200, 125), (link.Edge(5, 1, -1, 4).Rx, link.Edge(5, 1, -1, 4).Tx));
        // 15.5 s without a pulse drops the send loss.
        Assert.Equal(-1, link.Edge(5, 1, -1, 19.5).Tx);
        // Changing the route clears the measurements.
        link.Route(2);
        Assert.Equal(new NetworkEdge(5, 2, -1, -1, -1, -1), link.Edge(5, 2, -1, 4));
    }

    [Fact]
    public void NextAcksTheLastArrivalWithItsHoldForTenSeconds()
    {
        var link = new NetworkLink();
        link.Sent(6, 0);
        // Our last send was 6, and seq 4 arrived at 20.
        link.Receive(In(4), 20);
        // The next pulse is seq 7 and acks 4 with the 250 ms it was held.
        Assert.Equal(new NetworkPulse(9, 3, 11, 22, 7, 4, 250, -1), link.Next(new(9, 3, 1), 11, 22, 20.25));
        // More than ten seconds after that arrival, the ack and hold are no longer sent.
        Assert.Equal((0u, 0), (link.Next(new(9, 3, 1), 11, 22, 30.5).Ack, link.Next(new(9, 3, 1), 11, 22, 30.5).HoldMs));
    }

    [Fact]
    public void WithoutSamplesFallsBackToTheGameEstimate()
    {
        var link = new NetworkLink();
        // With no samples, route 1 with a game estimate of 80 becomes route 3 carrying 80. Route 2
        // does not take a zero estimate, and route 0 takes no estimate at all.
        Assert.Equal(new NetworkEdge(5, 3, 80, -1, -1, -1), link.Edge(5, 1, 80, 0));
        Assert.Equal(new NetworkEdge(5, 2, -1, -1, -1, -1), link.Edge(5, 2, 0, 0));
        Assert.Equal(new NetworkEdge(5, 0, -1, -1, -1, -1), link.Edge(5, 0, 80, 0));
        link.Sent(1, 10);
        link.Receive(In(1, 1), 10.1);
        // A sample 15.1 s old is stale, so the game estimate is used again.
        Assert.Equal(3, link.Edge(5, 1, 80, 25.2).Route);
        Assert.Equal((6, 80), NetworkLink.CachedEstimate(80));
        Assert.Equal((0, -1), NetworkLink.CachedEstimate(10001));
    }

}

public class PayloadMeterTests
{
    [Fact]
    public void PicksTheTransportThatGrew()
    {
        NetworkTotal Steam(long rx, long tx) => new(rx, tx, NetworkSource.Steam);
        NetworkTotal Game(long rx, long tx) => new(rx, tx, NetworkSource.Game);
        var meter = new PayloadMeter();
        // Reset takes both totals as the baseline. Nothing has grown yet, so the first sample has
        // no source.
        meter.Reset(Steam(100, 100), Game(50, 50));
        Assert.Equal(new NetworkTotal(-1, -1, NetworkSource.None), meter.Sample(Steam(100, 100), Game(50, 50)));
        // Steam's sent total grew, so Steam is chosen. Its received total has not grown since the
        // reset and stays −1.
        Assert.Equal(Steam(-1, 150), meter.Sample(Steam(100, 150), Game(50, 50)));
        // This time Game's received total grew and Steam's did not, so the source moves to Game.
        Assert.Equal(Game(60, -1), meter.Sample(Steam(100, 150), Game(60, 50)));
        // Here both grew and Game is kept. In the next sample nothing grew, so the last choice
        // stands.
        Assert.Equal(Game(70, -1), meter.Sample(Steam(120, 150), Game(70, 50)));
        Assert.Equal(Game(70, -1), meter.Sample(Steam(120, 150), Game(70, 50)));
        // Only Steam grew, so it is chosen again, now with both totals since both have grown since
        // the reset.
        Assert.Equal(Steam(130, 150), meter.Sample(Steam(130, 150), Game(70, 50)));
    }
}

// Two NetworkService ends joined in memory on a synthetic clock (server time 1000 + seconds).
sealed class Pair
{
    /// <summary>
    /// Shared by every Pair, so each epoch is new across tests as well.
    /// </summary>
    static ulong epochs;
    /// <summary>
    /// Seconds since the start; each end's server time is 1000 plus this value plus any Skew.
    /// </summary>
    internal double Clock;
    /// <summary>
    /// Holds each end's published report, keyed by its own id.
    /// </summary>
    internal readonly Dictionary<ulong, string> Board = new();
    internal readonly End A, B;

    internal Pair(ulong[] b = null)
    {
        // A is member 1 and B is member 2. B's roster can be replaced so that it disagrees with
        // A's.
        A = new End(this, 1, [1, 2]);
        B = new End(this, 2, b ?? [1, 2]);
        A.Peer = B;
        B.Peer = A;
    }

    internal void Run(double until, bool b = true)
    {
        // Both services tick every 0.25 s up to and including until. With b false only A ticks, so
        // B falls silent.
        for (; Clock <= until; Clock += 0.25)
        {
            A.Service.Tick((float)Clock, true);
            if (b) B.Service.Tick((float)Clock, true);
        }
    }

    /// <summary>
    /// One side of the pair, implementing the network I/O over the shared clock and board.
    /// </summary>
    internal sealed class End(Pair pair, ulong self, ulong[] members) : INetworkIO
    {
        /// <summary>
        /// Messages waiting for delivery, each with the clock time at which it becomes readable.
        /// </summary>
        readonly List<(double At, ulong From, byte[] Bytes)> inbox = new();
        NetworkService service;
        /// <summary>
        /// Counts the sends and passes the count to Drop and Delay, so they can pick messages by
        /// number.
        /// </summary>
        int sent;
        internal End Peer;
        internal ulong[] Members = members;
        /// <summary>
        /// When set, replaces the server time derived from the clock.
        /// </summary>
        internal uint? Server;
        /// <summary>
        /// Added to this end's server time.
        /// </summary>
        internal double Skew;
        internal Func<int, bool> Drop = _ => false;
        internal Func<int, double> Delay = _ => 0;
        internal Func<double, NetworkTotal> Payload = _ => new(-1, -1, NetworkSource.None);
        /// <summary>
        /// Built on first use. Restart drops it, so the next use starts a new service.
        /// </summary>
        internal NetworkService Service => service ??= new(this);
        internal string Card(ulong id) => Service.SlotText(id, id == self, false);
        internal void Restart() => service = null;

        /// <summary>
        /// Server time is truncated to whole seconds.
        /// </summary>
        public NetworkRoster Roster() => new(new(9, 3, self), Members, Server ?? (uint)(1000 + Skew + pair.Clock));
        /// <summary>
        /// Compatible peers get transport 1 and no estimate.
        /// </summary>
        public (int Transport, int Estimate) Inspect(ulong peer, bool compatible) => compatible ? (1, -1) : (0, -1);
        public int RouteEstimate(ulong peer) => -1;
        /// <summary>
        /// An author who never wrote reads as an empty string.
        /// </summary>
        public string Read(NetworkScope scope, ulong author) => pair.Board.GetValueOrDefault(author, "");
        public void Write(NetworkScope scope, string text) => pair.Board[self] = text;
        public ulong NewEpoch() => ++epochs;
        public NetworkTotal PayloadTotals() => Payload(pair.Clock);
        public NetworkTotal HostTotals() => default;

        public bool Send(ulong peer, byte[] bytes)
        {
            // A dropped message is still reported as sent.
            if (!Drop(++sent)) Peer.inbox.Add((pair.Clock + Delay(sent), self, bytes));
            return true;
        }

        public bool Receive(out ulong peer, out byte[] bytes)
        {
            // Takes the first message whose time has come, in arrival order, so a delayed message
            // can be overtaken by a later one.
            int i = inbox.FindIndex(x => x.At <= pair.Clock);
            (peer, bytes) = i < 0 ? (0UL, null) : (inbox[i].From, inbox[i].Bytes);
            if (i >= 0) inbox.RemoveAt(i);
            return i >= 0;
        }
    }
}

public class NetworkServiceTests
{
    [Fact]
    public void ProbesBetweenTwoPlayersGiveRoundTripJitterAndLoss()
    {
        var net = new Pair();
        // B delays every third send by half a second and drops every fifth.
        net.B.Delay = k => k % 3 == 0 ? 0.5 : 0;
        net.B.Drop = k => k % 5 == 0;
        net.Run(15);
        // A sees B's drops as its own receive loss, with none on send, and B sees the mirror
        // image.
        Assert.Matches("^队友\n本机: 直连探针\n往返上限 [1-9][0-9]* ms\nSteam 路由估值 未知\n波动 [1-9][0-9]* ms\n缺收 [1-9][0-9.]*%　缺发 0%$", net.A.Card(2));
        Assert.Matches("缺收 0%　缺发 [1-9][0-9.]*%$", net.B.Card(1));
    }

    [Fact]
    public void RefusesReportNamingAPlayerOutsideTheRoster()
    {
        // B's roster includes member 3, whom A does not know. A refuses B's reports, and B keeps
        // waiting for a probe echo.
        var net = new Pair(b: [1, 2, 3]);
        net.Run(12);
        Assert.EndsWith("本机: 未测得\n往返 未知\nSteam 路由估值 未知\n波动/探针缺号 未知\n无近期兼容报告", net.A.Card(2));
        Assert.Contains("等待探针回声", net.B.Card(1));
    }

    [Fact]
    public void RefusesReplayedReportsAndExpiresSilentOnes()
    {
        var net = new Pair();
        net.Run(6);
        // Keeps B's report from six seconds in, to replay it later.
        string old = net.Board[2];
        net.Run(9);
        // While B keeps publishing, A's card shows no report text.
        Assert.DoesNotContain("报告", net.A.Card(2));
        // The older report put back is refused as a replay, and A's card falls back to having no
        // recent report.
        net.Board[2] = old;
        net.Run(10);
        Assert.EndsWith("无近期兼容报告", net.A.Card(2));
        net = new Pair();
        // B stops ticking after nine seconds, so by thirty its last report has expired on A.
        net.Run(9);
        net.Run(30, b: false);
        Assert.EndsWith("队友报告已过期", net.A.Card(2));
        // B's clock runs 2 s ahead and A reads each report a second after it is issued, so the
        // report is stamped a second ahead of A's server time: it is taken, and probing starts.
        net = new Pair();
        net.B.Skew = 2;
        net.Run(10);
        Assert.Contains("本机: 直连探针", net.A.Card(2));
    }

    [Fact]
    public void RestartedPeerGetsAFreshLink()
    {
        var net = new Pair();
        net.Run(10);
        Assert.Contains("往返上限", net.A.Card(2));
        // Dropping B's service makes B start over. A gives it a new link, and both ends measure
        // again.
        net.B.Restart();
        net.Run(20);
        Assert.Contains("往返上限", net.A.Card(2));
        Assert.Contains("往返上限", net.B.Card(1));
    }

    [Fact]
    public void RefusesBadRostersAndClearsState()
    {
        var net = new Pair();
        net.Run(2);
        // Each roster is refused: self missing, a zero id, a repeated id, five members, or none. A
        // then clears its cache, and a valid roster brings the cached peer back.
        foreach (var members in new ulong[][] { [2], [1, 0], [1, 2, 2], [1, 2, 3, 4, 5], [] })
        {
            net.A.Members = members;
            net.Run(net.Clock + 1);
            Assert.Equal(0, net.A.Service.CacheCount);
            Assert.Contains("大厅名单未就绪", net.A.Card(1));
            net.A.Members = [1, 2];
            net.Run(net.Clock + 1);
            Assert.Equal(1, net.A.Service.CacheCount);
        }
        // A server time of 0 also clears the cache.
        net.A.Server = 0;
        net.Run(net.Clock + 1);
        Assert.Equal(0, net.A.Service.CacheCount);
    }

    [Fact]
    public void WithdrawsItsReportWhenAloneAndOnReset()
    {
        var net = new Pair();
        net.Run(1);
        // When alone, A writes "-" over its report. With B back it publishes again, and Reset
        // withdraws it.
        net.A.Members = [1];
        net.Run(2);
        Assert.Equal("-", net.Board[1]);
        Assert.Contains("无共享真人", net.A.Card(1));
        net.A.Members = [1, 2];
        net.Run(5);
        Assert.NotEqual("-", net.Board[1]);
        net.A.Service.Reset();
        Assert.Equal("-", net.Board[1]);
    }

    [Fact]
    public void RatesComeFromPayloadTotalsAndRestartOnAnotherSource()
    {
        var net = new Pair();
        var source = NetworkSource.Steam;
        // A's totals grow at 750 B/s received and 3000 B/s sent; the sent rate is shown as 2.9
        // KiB/s.
        net.A.Payload = t => new((long)(750 * t), (long)(3000 * t), source);
        net.Run(2);
        Assert.StartsWith("本机 · P2P\n收 750 B/s\n发 2.9 KiB/s", net.A.Card(1));
        // A change of source restarts the rates, so they read as unknown at the next sample and
        // return at the one after.
        source = NetworkSource.Game;
        net.Run(3);
        Assert.StartsWith("本机 · 游戏载荷\n收 未知\n发 未知", net.A.Card(1));
        net.Run(4);
        Assert.StartsWith("本机 · 游戏载荷\n收 750 B/s", net.A.Card(1));
    }
}

public class RouteTests
{
    /// <summary>
    /// Every value written, and the value a read would return right now.
    /// </summary>
    static readonly List<string> Writes = new();
    static string held;
    /// <summary>
    /// Calls Sync with times in milliseconds, reading held and recording each write.
    /// </summary>
    static Result Sync(RouteMarkerPublication p, long now, string marker) =>
        p.Sync(now, marker, () => held, v => Writes.Add(held = v));

    [Fact]
    public void MarkerIsWrittenThenConfirmedOnceAndRepairedWhenLost()
    {
        var p = new RouteMarkerPublication();
        held = "";
        Writes.Clear();
        // With no marker and nothing held, nothing happens.
        Assert.Equal(Result.None, Sync(p, 0, null));
        Assert.Empty(Writes);
        // The marker is written at once.
        Assert.Equal(Result.None, Sync(p, 0, "m"));
        held = "lost";
        // The written value is checked after 6000 ms, not before. Found lost, it is written again.
        Assert.Equal(Result.None, Sync(p, 5999, "m"));
        Assert.Equal(Result.Missing, Sync(p, 6000, "m"));
        // At 12000 the marker reads back and is reported visible once; later checks report
        // nothing.
        Assert.Equal(Result.Visible, Sync(p, 12000, "m"));
        Assert.Equal(Result.None, Sync(p, 18000, "m"));
        // Dropping the marker writes "-", after which nothing is pending.
        Assert.Equal(Result.None, Sync(p, 24000, null));
        Assert.Equal(["m", "m", "-"], Writes);
        Assert.Equal(Result.None, Sync(p, 30000, null));
        Assert.False(p.HasPendingOrVisibleData);
    }

    [Fact]
    public void EmptyReadCountsAsWithdrawn_NullReadIsNeverWrittenOver()
    {
        var p = new RouteMarkerPublication();
        Writes.Clear();
        held = "m";
        // A held value that equals the marker needs no write.
        Sync(p, 0, "m");
        held = "";
        // An empty read already counts as withdrawn, so no "-" is written.
        Sync(p, 6000, null);
        held = null;
        // A null read is reported as missing but is never written over.
        Assert.Equal(Result.Missing, Sync(p, 12000, "n"));
        Assert.Empty(Writes);
    }

    [Fact]
    public void SteamRouteEstimateReadsLocalLocationAndTeammateMarkers()
    {
        Plugin.Logger ??= new ManualLogSource("test");
        var bob = new SNet_Player(Mate, "Bob", 1, false, false);
        try
        {
            SetEnv("STEAM_PING_LOCATION", "", 1);
            SteamRouteEstimate.Reset();
            Assert.Null(SteamRouteEstimate.Local());
            // Local keeps its first answer until Reset, so setting the variable on its own changes
            // nothing.
            SetEnv("STEAM_PING_LOCATION", "10,20", 1);
            Assert.Null(SteamRouteEstimate.Local());
            SteamRouteEstimate.Reset();
            Assert.Equal("tmvping1:10,20", SteamRouteEstimate.Local());
            // Bob's marker at 40,60 against the local 10,20 gives 50 ms.
            Assert.Equal(50, SteamRouteEstimate.Read(bob, Mate, 1, "tmvping1:40,60"));
            // Refused markers: a number too large, the withdrawn "-", an empty string, null, a
            // wrong separator, a non-ASCII character, and an over-long value.
            foreach (var bad in new[] { "tmvping1:10,10021", "-", "", null, "tmvping1:40;60", "tmvping1:40,60\u00e9", "tmvping1:40," + new string('0', 1020) })
                Assert.Equal(-1, SteamRouteEstimate.Read(bob, Mate, 1, bad));
        }
        finally
        {
            SetEnv("STEAM_PING_LOCATION", "", 1);
            SteamRouteEstimate.Reset();
        }
    }
}

public class FieldTerminalThemeTests
{
    [Fact]
    public void FormatsSeatCardLinesByKind()
    {
        // For seat 0, not a bot, the lines are a header, two rate lines and plain text.
        string[] lines = FieldTerminalTheme.Format("本机 · P2P\n收 12 B/s\n发 未知\n队友 --\n<b>x", 0, false).Split('\n');
        // The header puts the 1-based seat number in its own colour, followed by the first line in
        // bold.
        Assert.Equal("<color=#F5DE36><b>01 /</b></color>  <color=#FFFFFF><b>本机 · P2P</b></color>", lines[0]);
        // Lines starting with 收 or 发 get RX and TX labels. A known value is bold and bright, while
        // the 未知 value is dimmed.
        Assert.Equal("<color=#E1E5E1><size=86%>RX  收</size></color>   <color=#FFFFFF><b>12 B/s</b></color>", lines[1]);
        Assert.Equal("<color=#E1E5E1><size=86%>TX  发</size></color>   <color=#E1E5E1>未知</color>", lines[2]);
        Assert.Equal("<color=#E1E5E1><size=90%>队友 --</size></color>", lines[3]);
        // A "<" in the text becomes a full-width "＜", so the text cannot add its own tags.
        Assert.Equal("<color=#E1E5E1><size=90%>＜b>x</size></color>", lines[4]);
        // Round-trip lines stay full size and bright, while other teammate lines are smaller and
        // dimmed.
        Assert.Equal("<color=#FFFFFF>往返 1 ms</color>", FieldTerminalTheme.Format("队友\n往返 1 ms", 1, false).Split('\n')[1]);
        Assert.Equal("<color=#E1E5E1><size=90%>采样 #2</size></color>", FieldTerminalTheme.Format("队友\n采样 #2", 1, false).Split('\n')[1]);
        // For a bot, the seat number loses its highlight colour.
        Assert.Equal("<color=#E1E5E1><b>03 /</b></color>  <color=#FFFFFF><b>BOT</b></color>\n<color=#E1E5E1><size=90%>无</size></color>",
            FieldTerminalTheme.Format("BOT\n无", 2, true));
        // Null text gives an empty string.
        Assert.Equal("", FieldTerminalTheme.Format(null, 0, false));
    }
}
