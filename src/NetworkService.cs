/*
 * Tracks link quality and byte rates for the members of a Steam lobby and renders them as Chinese
 * text for a details panel and player slots. Tick drives all state changes. On a paced sample it
 * reads and validates the roster, refreshes each teammate's published report, sends probes through
 * each peer's NetworkLink, converts byte counters to rates and publishes its own report. Between
 * samples it drains incoming probe packets. Lines and SlotText only read the state that Tick
 * leaves behind, and any roster that fails validation clears all of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TeamModVersions { internal sealed class NetworkService {
		private readonly INetworkIO io;
		/// <summary>
		/// epoch is taken from io.NewEpoch whenever scope changes; incoming pulses must carry it as
		/// ToEpoch to be accepted.
		/// </summary>
		private NetworkScope scope; private ulong epoch;
		/// <summary>
		/// hardFloor keeps samples at least one time unit apart, even when opening the panel pulls
		/// nextSample forward.
		/// </summary>
		private double now, nextSample, hardFloor, nextPublish, nextDrain, sampled, totalsAt, window, hostAt;
		private uint published, sampledServerTime, sampleSeq;
		private bool draining, previousOpen, observable, host;
		private NetworkSource source;
		private readonly Dictionary<ulong, Peer> peers = new();
		/// <summary>
		/// A value of -1 means there is no baseline yet, so Rate reports unknown instead of a bogus
		/// delta.
		/// </summary>
		private (long rx, long tx) totals = (-1, -1), hostTotals = (-1, -1);
		private int rx = -1, tx = -1, hostRx = -1, hostTx = -1;

		internal NetworkService(INetworkIO io) { this.io = io; }
		internal int CacheCount => peers.Count;
		internal int MaxHistory => peers.Values.Select(p => p.Link.History).DefaultIfEmpty().Max();
		/// <summary>
		/// Whether a report was published is captured before Clear, so a "-" can be written to the
		/// old scope to withdraw it. With nextSample at 0, the next Tick samples as soon as
		/// hardFloor allows.
		/// </summary>
		internal void Reset() { var prior = scope; bool published = this.published != 0; Clear(); nextSample = 0; if (published) io.Write(prior, "-"); }
		private void Clear() {
			scope = default; epoch = 0; peers.Clear(); draining = false;
			published = 0; nextPublish = 0; totals = (-1, -1); rx = tx = -1; observable = false; window = 0; sampleSeq = 0;
			source = NetworkSource.None; host = false; hostTotals = (-1, -1); hostAt = 0; hostRx = hostTx = -1;
		}

		internal void Tick(float time, bool open) {
			// Non-finite, negative or backward times are ignored, so now only moves forward.
			if (!float.IsFinite(time) || time < 0) return;
			if (time < now) return;
			now = time;
			// On the closed-to-open edge the next sample moves up to hardFloor, so it comes as
			// early as the one-second floor permits.
			if (open && !previousOpen) nextSample = hardFloor;
			previousOpen = open;

			if (now >= nextSample && now >= hardFloor) {
				hardFloor = now + 1;
				nextSample = now + (open ? 1 : 5);
				var r = io.Roster();
				// A valid roster has nonzero self, lobby and server time, and 1–4 distinct nonzero
				// members that include self. For example, [self, 0] fails and wipes all state.
				if (r.Scope.Self == 0 || r.Scope.Lobby == 0 || r.ServerTime == 0 || r.Members == null || r.Members.Length < 1 || r.Members.Length > 4 || !r.Members.Contains(r.Scope.Self) || r.Members.Contains(0UL) || r.Members.Distinct().Count() != r.Members.Length) {
					Clear();
					return;
				}
				// A new scope drops every peer and starts a fresh epoch, so pulses from the old
				// lobby or session no longer match.
				if (scope != r.Scope) { Clear(); scope = r.Scope; epoch = io.NewEpoch(); }
				// The ToArray snapshot lets entries be removed without modifying the dictionary
				// while it is being enumerated.
				foreach (var id in peers.Keys.Where(id => !r.Members.Contains(id)).ToArray()) peers.Remove(id);
				draining = false;
				foreach (var id in r.Members) {
					if (id == scope.Self) continue;
					// A new peer's watermark starts at the current server time, so only reports
					// issued after it was first seen are accepted.
					if (!peers.TryGetValue(id, out var peer)) peers.Add(id, peer = new Peer { Watermark = r.ServerTime });
					Refresh(r, id, peer);
					bool reported = peer.Report != null && now <= peer.Expires;
					var (route, native) = io.Inspect(id, reported);
					peer.SteamRouteMs = io.RouteEstimate(id);
					peer.Link.Route(route);
					// Probes go out only on route 1 or 2 and only while the peer has an unexpired
					// report. In every other case the link is paused.
					if (route is 1 or 2 && peer.Report != null && now <= peer.Expires) {
						draining = true;
						// 时间戳取同一 roster 的 steamNow，避免另取时钟模型时间。
						var o = peer.Link.Next(scope, epoch, peer.Epoch, now);
						o = o with { Issued = r.ServerTime };
						if (io.Send(id, NetworkWire.Encode(o))) peer.Link.Sent(o.Seq, now);
					}
					else peer.Link.Pause();
					if (route == 5 && native >= 0 && native <= 10000) {
						// Here sampled still holds the previous sample's time. Jitter is the
						// change in native value, for example 80 then 95 gives 15. It is -1 when
						// there is no previous value or the last sample is over 15 seconds old.
						peer.Edge = new(id, 5, native, peer.PreviousNative < 0 || now - sampled > 15 ? -1 : Math.Abs(native - peer.PreviousNative), -1, -1, 0);
						peer.PreviousNative = native;
					}
					else {
						peer.PreviousNative = -1;
						peer.Edge = route == 6 && native > 0 && native <= 10000 ? new(id, 6, native, -1, -1, -1, 0) : peer.Link.Edge(id, route, native, now);
					}
					// LocalEdge compares this arrival time with now to hide loss figures once the
					// peer has been silent for 15 seconds.
					peer.GapsAt = peer.Link.LastArrival;
				}

				var payload = io.PayloadTotals();
				// A change of counter source discards every baseline, so no rate is computed
				// across two different counters.
				if (payload.Source != source) { source = payload.Source; totals = (-1, -1); tx = rx = -1; hostTotals = (-1, -1); hostAt = 0; hostTx = hostRx = -1; }
				observable = source != NetworkSource.None;
				rx = observable ? Rate(totals.rx, payload.Rx, totalsAt) : -1;
				tx = observable ? Rate(totals.tx, payload.Tx, totalsAt) : -1;
				// window is the time since the previous sample, and 0 on the first one.
				window = sampleSeq > 0 && now > sampled ? now - sampled : 0;
				totals = observable ? (payload.Rx, payload.Tx) : (-1, -1);
				sampled = totalsAt = now;
				sampleSeq++;
				// The host NIC counters are queried only when no payload source is available.
				var tcp = source == NetworkSource.None ? io.HostTotals() : default;
				host = tcp.Source == NetworkSource.Host;
				if (host) {
					hostRx = Rate(hostTotals.rx, tcp.Rx, hostAt);
					hostTx = Rate(hostTotals.tx, tcp.Tx, hostAt);
					hostTotals = (tcp.Rx, tcp.Tx);
					hostAt = now;
				}
				else { hostTotals = (-1, -1); hostAt = 0; hostTx = hostRx = -1; }
				sampledServerTime = r.ServerTime;

				// ---- 发布（4/5 秒间隔） ----
				if (peers.Count > 0 && now >= nextPublish && r.ServerTime > published) {
					nextPublish = now + (open ? 4 : 5);
					published = r.ServerTime;
					io.Write(scope, NetworkWire.Encode(scope, new(epoch, published, rx, tx, peers.Values.Select(p => ReportEdge(p.Edge)).ToArray())));
				}
				else if (peers.Count == 0 && published != 0) { io.Write(scope, "-"); published = 0; }
			}

			// Draining is paced at 0.05 while open and 0.2 while closed, and happens only if this
			// sample sent a probe.
			if (!draining || now < nextDrain) return;
			nextDrain = now + (open ? 0.05 : 0.2);
			// Server time is extrapolated from the last roster by the local time elapsed since
			// that sample.
			double serverNow = sampledServerTime + (now - sampled);
			// No more than four packets are taken per drain, so a flood cannot stall one Tick.
			for (int drained = 0; drained < 4 && io.Receive(out ulong from, out byte[] bytes); drained++) {
				if (!peers.TryGetValue(from, out var peer)) continue;
				if (!(peer.Edge.Route is >= 1 and <= 4) || peer.Report == null || now > peer.Expires || !NetworkWire.Decode(bytes, out var pulse) || pulse.Issued == 0) continue;
				var age = serverNow - pulse.Issued;
				// A pulse is accepted only if its issue time is from 1 second ahead to 15 seconds
				// behind the estimated server time.
				if (age < -1 || age > 15) continue;
				// The pulse must name this lobby and session, our epoch as its target and the
				// epoch from the peer's accepted report as its sender.
				if (pulse.Lobby != scope.Lobby || pulse.Session != scope.Session || pulse.ToEpoch != epoch || pulse.FromEpoch != peer.Epoch) continue;
				peer.Link.Receive(pulse, now);
			}
		}

		private void Refresh(NetworkRoster r, ulong id, Peer p) {
			string raw = io.Read(scope, id);
			// Decoding is skipped while the stored report still matches the raw text, is unexpired
			// and within Ttl of server time, and every edge names a current member.
			if (p.Report != null && p.Accepted == raw && now <= p.Expires && r.ServerTime >= p.Report.Issued && r.ServerTime - p.Report.Issued <= NetworkWire.Ttl && p.Report.Edges.All(e => r.Members.Contains(e.Peer))) return;
			// Only a strictly newer issue time than the watermark is accepted, which rejects
			// replays and repeats of the same report.
			if (NetworkWire.Decode(raw, r, id, out var rep) && rep.Issued > p.Watermark) {
				// A new sender epoch replaces the link, so probe state from the previous epoch is
				// not mixed in.
				if (rep.Epoch != p.Epoch) { p.Link = new(); p.Epoch = rep.Epoch; }
				p.Watermark = rep.Issued; p.Report = rep; p.Accepted = raw;
				// ReportAt is backdated by the report's age. For example, server time 1000, issued
				// 997 and now 50 give ReportAt 47 and Expires 47 + Ttl.
				p.ReportAt = now - Math.Max(0, (double)r.ServerTime - rep.Issued); p.Expires = p.ReportAt + NetworkWire.Ttl;
				return;
			}
			// The watermark is left as it is, so a rejected or missing report cannot readmit older
			// ones.
			p.Report = null; p.Accepted = null;
		}

		// ---- 呈现 ----
		private static string Num(double value, string format) => value.ToString(format, CultureInfo.InvariantCulture);
		/// <summary>
		/// Under 100 seconds the age is shown in seconds, under 6000 in minutes and otherwise in
		/// hours. For example, 150 becomes "2.5 分前".
		/// </summary>
		private string Ago(double age) => age is < 100 ? Num(age, "0.00") + " 秒前" : age < 6000 ? Num(age / 60, "0.0") + " 分前" : Num(age / 3600, "0.0") + " 时前";
		private string Stamp() => $"采样 #{sampleSeq}（窗 {Num(window, "0.0")} 秒）· {Ago(now - sampled)}";
		private static string Ms(int n) => n >= 0 ? $"{n} ms" : "未知";
		private static string Pct(int n) => n >= 0 ? Num(n / 10d, "0.#") + "%" : "未知";
		/// <summary>
		/// Probe routes 1 and 2 show Rtt + 1 as an upper bound.
		/// </summary>
		private static string RoundTrip(NetworkEdge e) => e.Route == 0 || e.Rtt < 0 ? "往返 未知" : e.Route is 1 or 2 ? $"往返上限 {e.Rtt + 1} ms" : "往返估值 " + Ms(e.Rtt);
		/// <summary>
		/// Edges are rewritten before publishing: cached routes 3 and 4 become 1 and 2 with unknown
		/// RTT and jitter, and route 6 becomes an empty route-0 edge for the same peer.
		/// </summary>
		private static NetworkEdge ReportEdge(NetworkEdge edge) => edge.Route switch {
			3 or 4 => edge with { Route = edge.Route - 2, Rtt = -1, Jitter = -1 }, // 游戏缓存：RTT 估值为未知
			6 => new(edge.Peer, 0, -1, -1, -1, -1, 0),
			_ => edge
		};
		// 缺席超过 15 秒的链路不再给出缺收/缺发。
		private NetworkEdge LocalEdge(Peer peer) {
			var raw = peer.Edge;
			if (raw.Route is >= 1 and <= 4 && now - peer.GapsAt > 15) raw = raw with { Rx = -1, Tx = -1 };
			// An edge older than Ttl keeps only its loss figures on probe routes 1 and 2.
			// Otherwise it collapses to default, whose Peer of 0 ProbeNote reads as an expired
			// probe.
			if (raw.Peer == 0 || now - sampled + raw.Age <= NetworkWire.Ttl) return raw;
			return raw.Route is 1 or 2 && (raw.Rx >= 0 || raw.Tx >= 0) ? raw with { Rtt = -1, Jitter = -1 } : default;
		}
		private string ProbeNote(Peer peer, NetworkEdge e) => peer.Report == null || now > peer.Expires
			? peer.Expires > 0 && now > peer.Expires ? "队友报告已过期" : "无近期兼容报告"
			: e.Peer == 0 && peer.Edge.Route != 0 ? "探针读数已过期" : e.Route is 0 or 6 ? "已收报告·探针不可用" : e.Route is 3 or 4 || (e.Route is 1 or 2 && e.Rtt < 0) ? "等待探针回声" : "";

		/// <summary>详情面板行：本机流量、所选玩家的来源及其到其他成员的链路。</summary>
		internal string[] Lines(ulong selected, Func<ulong, string> name) {
			if (scope.Self == 0) return new[] { "网络：等待有效的 Steam 大厅名单" };
			// 估算属于上一个采完整样本的刷新周期；超过 15 秒不可当作「已应用」显示。
			if (now - sampled > 15) return new[] { $"网络：采样已过期（上次采样 #{sampleSeq} {Ago(now - sampled)}）" };
			if (selected == 0) selected = scope.Self;
			string Rate(int rate) => rate < 0 ? "未知" : rate == 0 ? "0 KiB/s" : rate < 1024 ? "<1 KiB/s" : Num(rate / 1024d, "0.#") + " KiB/s";
			// Who drops anything between < and >, control, surrogate, separator and format
			// characters. It reads at most 128 input characters, keeps at most 12 and falls back
			// to a role label.
			string Who(ulong id) {
				string raw = name(id) ?? "";
				var part = new StringBuilder();
				bool markup = false;
				foreach (char ch in raw.Take(128)) {
					if (ch == '<') { markup = true; continue; }
					if (ch == '>') { markup = false; continue; }
					var category = Char.GetUnicodeCategory(ch);
					if (!markup && !Char.IsControl(ch) && !Char.IsSurrogate(ch) && category is not (UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format)) part.Append(ch);
					if (part.Length >= 12) break;
				}
				return part.Length > 0 ? part.ToString() : id == scope.Self ? "本机" : "队友";
			}
			var lines = new List<string>();
			lines.Add($"本机流量（{(source == NetworkSource.Game ? "游戏传输载荷" : "进程 P2P 载荷")}，不含本探针，{Stamp()}）");
			lines.Add($"接收 {Rate(rx)}　发送 {Rate(tx)}");
			if (!observable) lines.Add(!host ? "统计范围：尚未确认有效载荷回调，收发未知（不含本探针）" : hostRx < 0 || hostTx < 0 ? "统计范围：未确认 P2P 载荷回调；主机网卡（非 P2P，整机全部进程）等待首个样本" : $"统计范围：未确认 P2P 载荷回调；主机网卡（非 P2P，整机全部进程）接收 {Rate(hostRx)}　发送 {Rate(hostTx)}");
			bool self = selected == scope.Self;
			if (!self && !peers.ContainsKey(selected)) { lines.Add("所选玩家已离开大厅"); return lines.ToArray(); }
			var target = self ? null : peers[selected];
			var reported = target != null && now <= target.Expires ? target.Report : null;
			lines.Add("观察者：" + Who(selected));
			lines.Add(self ? source == NetworkSource.Steam ? "来源：本机 Steam P2P · " + Ago(now - sampled)
				: source == NetworkSource.Game ? "来源：本机游戏传输 · " + Ago(now - sampled)
				: host ? "来源：本机主机网卡（非 P2P）· " + Ago(now - sampled)
				: "来源：本机 P2P 计数未确认 · " + Ago(now - sampled)
				: reported == null ? target.Expires > 0 && now > target.Expires ? "来源：队友报告已过期（无新鲜报告）" : "来源：无新鲜的队友报告" : "来源：队友大厅报告 · " + Ago(now - target.ReportAt));
			if (self && peers.Count == 0) lines.Add("同大厅其他真人：无");
			if (!self && reported != null) lines.Add($"该端接收 {Rate(reported.InRate)}　发送 {Rate(reported.OutRate)}");
			var edges = self ? peers.Values.Select(LocalEdge).ToArray() : reported?.Edges ?? Array.Empty<NetworkEdge>();
			// The local player is listed first, and the selected player never appears in their own
			// link list.
			foreach (var id in peers.Keys.Prepend(scope.Self).Where(id => id != selected)) {
				var edge = Array.Find(edges, x => x.Peer == id);
				// Edges taken from a teammate's report expire by the report's age plus the edge's
				// own age.
				if (!self && edge.Peer != 0 && now - target.ReportAt + edge.Age > NetworkWire.Ttl) edge = default;
				bool probed = edge.Route is >= 1 and <= 4;
				string state = edge.Route switch {
					1 => "直连探针", 2 => "中继探针",
					3 => "直连探针·游戏缓存", 4 => "中继探针·游戏缓存",
					5 => "消息会话", 6 => "游戏缓存",
					_ => "不可观测",
				};
				if (edge.Route is 3 or 4 or 6) state += "·采样时间未知";
				string note = self ? ProbeNote(peers[id], edge) : "";
				if (note.Length > 0) state += "·" + note;
				lines.Add($"→ {Who(id)}（{state}） {RoundTrip(edge)}");
				if (probed || edge.Route == 5) lines.Add($"{(probed ? "应用波动" : "抖动")} {(edge.Jitter < 0 ? "待采样" : Ms(edge.Jitter))}　缺收 {Pct(edge.Rx)} / 缺发 {Pct(edge.Tx)}");
			}
			lines.Add("探针往返显示上限，应用波动包含轮询；探针缺号不等于游戏丢包。");
			return lines.ToArray();
		}

		/// <summary>槽位文本：本机、队友或 BOT 的网络摘要。</summary>
		internal string SlotText(ulong id, bool local, bool bot) {
			string loss(NetworkEdge edge) => edge.Rx >= 0 || edge.Tx >= 0 ? $"缺收 {Pct(edge.Rx)}　缺发 {Pct(edge.Tx)}" : "缺收/缺发 未知";
			// Rates below 1024 B/s are shown in bytes. At 1 MiB/s and above, KiB is shown without
			// decimals.
			string flow(int rate) => rate < 0 ? "未知" : rate == 0 ? "0 KiB/s" : rate >= 1024 ? Num(rate / 1024d, rate < 1048576 ? "0.#" : "0") + " KiB/s" : $"{rate} B/s";
			if (bot) return "BOT · 网络\n无独立网络连接";
			var lines = new List<string>();
			bool self = local || (id != 0 && id == scope.Self);
			var session = scope.Self != 0 && now - sampled <= 15;
			if (self) {
				lines.Add(host ? "整机网卡 · 非 P2P" : source == NetworkSource.Game ? "本机 · 游戏载荷" : "本机 · P2P");
				lines.Add("收 " + flow(host ? hostRx : rx));
				lines.Add("发 " + flow(host ? hostTx : tx));
				lines.Add(scope.Self == 0 ? "大厅名单未就绪" : session ? $"采样 #{sampleSeq} · {Ago(now - sampled)}" : "采样 " + Ago(now - sampled) + "（过期）");
				var notes = new List<string>();
				if (host) notes.Add(hostRx < 0 || hostTx < 0 ? "网卡待采样" : "游戏计数未确认");
				else if (!observable) notes.Add("计数未确认");
				else if (rx < 0 || tx < 0) notes.Add("等待读数");
				// The extra note is added only if the joined notes still fit in 24 display
				// columns.
				if (session && peers.Count == 0 && Fits(notes, "无共享真人")) notes.Add("无共享真人");
				if (notes.Count > 0) lines.Add(string.Join("·", notes));
				return Join(lines);
			}
			lines.Add("队友");
			if (!session) { lines.Add("大厅名单未就绪"); lines.Add("无链路测量"); lines.Add("Steam 路由估值 未知"); return Join(lines); }
			if (!peers.TryGetValue(id, out var peer)) { lines.Add("网络名单未确认"); lines.Add("无链路数据"); lines.Add("Steam 路由估值 未知"); return Join(lines); }
			var e = LocalEdge(peer);
			lines.Add(e.Route switch {
				1 => "本机: 直连探针", 2 => "本机: 中继探针",
				3 => "直连探针·缓存时间未知", 4 => "中继探针·缓存时间未知",
				5 => "本机: 消息会话", 6 => "游戏缓存·采样时间未知",
				_ => "本机: 未测得",
			});
			lines.Add(RoundTrip(e));
			lines.Add("Steam 路由估值 " + Ms(peer.SteamRouteMs >= 0 && peer.SteamRouteMs <= 10000 ? peer.SteamRouteMs : -1));
			if (e.Route is >= 1 and <= 5) { lines.Add(e.Jitter < 0 ? "波动 待采样" : "波动 " + Ms(e.Jitter)); lines.Add(loss(e)); }
			else lines.Add("波动/探针缺号 未知");
			string note = ProbeNote(peer, e);
			if (note.Length > 0) lines.Add(note);
			return Join(lines);
		}

		/// <summary>
		/// Characters from U+2E80 upward count as two columns and all others as one.
		/// </summary>
		private static int Columns(string s) { int c = 0; foreach (char ch in s) c += (ch >= 0x2E80 || (ch >= 0x3000 && ch <= 0x303F) || (ch >= 0xFF00 && ch <= 0xFFEF)) ? 2 : 1; return c; }
		private static bool Fits(List<string> notes, string extra) => Columns(string.Join("·", notes.Append(extra))) <= 3 * 8;
		private static string Join(List<string> lines) => string.Join("\n", lines);

		// ---- 流量换算 ----
		private int Rate(long before, long after, double since) {
			double dt = now - since;
			// The result is -1 when there is no baseline, no elapsed time, a counter that went
			// backwards or a rate above MaxRate. A nonzero delta rounds to at least 1, so for
			// example 10240 bytes over 2 seconds gives 5120.
			if (since <= 0 || !(dt > 0) || before < 0 || after < before || !((after - before) / dt <= NetworkWire.MaxRate)) return -1;
			return after == before ? 0 : Math.Max(1, (int)Math.Round((after - before) / dt));
		}
		private sealed class Peer { internal uint Watermark; internal string Accepted; internal NetworkReport Report; internal double ReportAt, Expires;
			internal ulong Epoch; internal NetworkLink Link = new(); internal NetworkEdge Edge; internal double GapsAt; internal int SteamRouteMs = -1; internal int PreviousNative = -1; }
	}

	// What NetworkService needs from Steam and the game: the roster, lobby member data, probe
	// packets and byte counters.
	internal interface INetworkIO {
		NetworkRoster Roster();
		(int Transport, int Estimate) Inspect(ulong peer, bool compatible);
		int RouteEstimate(ulong peer);
		string Read(NetworkScope scope, ulong author);
		void Write(NetworkScope scope, string text);
		ulong NewEpoch();
		bool Send(ulong peer, byte[] bytes);
		bool Receive(out ulong peer, out byte[] bytes);
		NetworkTotal PayloadTotals();
		NetworkTotal HostTotals();
	}}
