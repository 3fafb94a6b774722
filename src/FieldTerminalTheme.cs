/*
 * Format rewrites card text line by line into colour, bold and size tags, and Tint wraps each
 * piece in a hex colour tag.
 */
namespace TeamModVersions;

using System;

// Colours and rich-text formatting for a player's lobby network card.
internal static class FieldTerminalTheme
{
    internal const int Base = 0x212522;
    internal const int Accent = 0xF5DE36;
    internal const int Ink = 0xFFFFFF;
    internal const int Quiet = 0xE1E5E1;

    internal const byte OutlineGray = 12;
    internal const float Opacity = 0f;
    internal const float OutlineWidth = 0.2f;

    internal const float Type = 25f;
    internal const float Pad = 3f;

    internal const float RuleHeight = 0.025f;
    internal const float TabWidth = 0.23f;

    internal static string Format(string source, int seat, bool bot)
    {
        if (string.IsNullOrEmpty(source))
        {
            return "";
        }

        // Swapping '<' for a full-width lookalike keeps source text from opening tags of its own.
        var lines = source.Replace('<', '＜').Split('\n');
        var tone = bot ? Quiet : Accent;
        // The seat is zero-based, so seat 0 shows as "01 /".
        lines[0] = Tint(tone, $"<b>{seat + 1:00} /</b>") + "  " + Tint(Ink, $"<b>{lines[0]}</b>");
        for (var i = 1; i < lines.Length; i++)
        {
            var l = lines[i];
            if (l.StartsWith("收 ", StringComparison.Ordinal) || l.StartsWith("发 ", StringComparison.Ordinal))
            {
                var value = l[2..];
                // An unknown value stays quiet and unbolded.
                var set = value != "未知";
                lines[i] = Tint(Quiet, $"<size=86%>{(l[0] == '收' ? "RX" : "TX")}  {l[0]}</size>") + "   "
                    + Tint(set ? Ink : Quiet, set ? $"<b>{value}</b>" : value);
            }
            else if (bot || l.StartsWith("采样", StringComparison.Ordinal) || l.Contains("--") || i >= 3)
            {
                // Bot cards, sampling lines, lines holding "--" and every line from the fourth on
                // are dimmed and shrunk.
                lines[i] = Tint(Quiet, $"<size=90%>{l}</size>");
            }
            else
            {
                lines[i] = Tint(Ink, l);
            }
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// X6 pads to six hex digits, so a small value like 0xFF becomes "#0000FF".
    /// </summary>
    internal static string Tint(int rgb, string s) => $"<color=#{rgb:X6}>{s}</color>";
}
