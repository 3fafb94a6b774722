/*
 * Fill parses card text into one row of cells, in which row 0 holds the source, row 1 the payload
 * rates and rows 2 to 4 the link lines. It returns the next unused row.
 */
namespace TeamModVersions;

using System;

// The five-row network card packing, kept apart from the scene code.
internal static class HudCard
{
    internal const int Rows = 5;

    internal const string Legend = "队伍网络  |  进程 P2P 载荷 KiB/s（不含探针）  |  往返 / 波动 ms：" +
        "探针报往返上限，应用波动含轮询  |  探针缺收 / 缺发 %  |  — 未知";

    internal static int Fill(string[] lines, bool local, string[,] cells, int card)
    {
        // Link rows start at 2, and rows 0 and 1 get defaults first, so they are set even when no
        // matching line appears.
        var i = 2;
        cells[card, 0] = "来源未就绪";
        cells[card, 1] = "载荷  收 —   发 —";
        for (var j = 0; j < lines.Length; j++)
        {
            var l = lines[j];
            if (l.StartsWith("来源：", StringComparison.Ordinal))
            {
                cells[card, 0] = l[3..];
            }
            else if (local && l.StartsWith("接收 ", StringComparison.Ordinal)
                || !local && l.StartsWith("该端接收 ", StringComparison.Ordinal))
            {
                cells[card, 1] = "载荷  " + l
                    .Replace("该端", "").Replace("接收", "收").Replace("发送", "发")
                    .Replace(" KiB/s", "").Replace("未知", "—");
            }
            else if (l.StartsWith("→ ", StringComparison.Ordinal) && i < Rows)
            {
                var rtt = l.Replace("（", " ").Replace("） ", "    ").Replace(" ms", "");
                var probe = "/—    —/—";
                if (j + 1 < lines.Length
                    && (lines[j + 1].StartsWith("抖动 ", StringComparison.Ordinal)
                        || lines[j + 1].StartsWith("应用波动 ", StringComparison.Ordinal)))
                {
                    // The following jitter line is consumed here by advancing j, so the outer loop
                    // does not read it again.
                    probe = lines[++j]
                        .Replace("应用波动 ", "/应用 ").Replace("抖动 ", "/").Replace(" ms", "")
                        .Replace("\u3000缺收 ", "    ").Replace(" / 缺发 ", "/").Replace("%", "").Replace("未知", "—");
                }

                cells[card, i++] = rtt + probe;
            }
        }

        // A local card with no links gets a placeholder row and returns 3, while a remote one
        // returns 2.
        if (local && i == 2)
        {
            cells[card, i++] = "无其他真人链路";
        }

        return i;
    }
}
