/*
 * Turns a player's name into an array of text runs, one color each, built either from per-fragment
 * colored characters (FromRendered) or by parsing rich-text markup (Parse). Both paths collect
 * text in a StringBuilder and call Flush when the color or case transform changes, so every run
 * keeps the style its text was read under. Lone surrogates and control characters are dropped, and
 * run counts are capped at MaxRuns. Resolve picks rendered runs for a member id when present, else
 * parses the fallback name, and gives the local member YouSuffix exactly once. Truncate,
 * SafePrefix and Plain post-process run arrays without splitting a surrogate pair.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TeamModVersions;

/// <summary>One colored fragment of a rendered name.</summary>
readonly record struct NameChar(string Text, Rgb Color);

/// <summary>
/// Converts rendered name characters, or raw names carrying rich-text tags, into
/// internal Rgb runs.
///
/// Keep this pure and Unity-free: it is the testable boundary.
/// </summary>
static class NameMarkup
{
    /// <summary>
    /// Compared ordinally, so only this exact character sequence at the end of a fallback name is
    /// stripped.
    /// </summary>
    internal const string YouSuffix = "（你）";

    /// <summary>
    /// Flush discards any run past this count, so text beyond it is lost rather than merged.
    /// </summary>
    internal const int MaxRuns = 256;
    /// <summary>
    /// Only FromRendered and Truncate's default enforce this character budget; Parse bounds runs
    /// only.
    /// </summary>
    internal const int MaxChars = 512;

    internal static NameRun[] FromRendered(IReadOnlyList<NameChar> chars)
    {
        var runs = new List<NameRun>();
        var buf = new StringBuilder();
        Rgb? curColor = null;
        int count = 0;

        // Stops early once either cap is reached, leaving later fragments unread.
        for (int i = 0; i < chars.Count && runs.Count < MaxRuns && count < MaxChars; i++)
        {
            var c = chars[i];
            var text = c.Text;
            // Dropped fragments neither add text nor break a run, so same-colored neighbours on
            // both sides stay in one run.
            if (string.IsNullOrEmpty(text) || Droppable(text)) continue;

            // The buffer is flushed under the previous color before curColor moves on, so each run
            // carries the color its text arrived with.
            if (curColor is { } cc && !cc.Equals(c.Color)) Flush(runs, buf, cc, false, false);
            curColor = c.Color;

            int budget = MaxChars - count;
            // SafePrefix may return less than budget: with budget 1 and a fragment that is one
            // surrogate pair, it yields an empty string and the loop ends.
            if (text.Length > budget) text = SafePrefix(text, budget);
            if (text.Length == 0) break;

            buf.Append(text);
            count += text.Length;
        }

        // curColor is still null when nothing was appended, but Flush returns early on an empty
        // buffer.
        Flush(runs, buf, curColor, false, false);
        return [.. runs];
    }

    /// <summary>A fragment holding a lone surrogate or a control character is not kept.</summary>
    static bool Droppable(string text)
    {
        // Only a fragment that is exactly one well-formed pair is kept; a longer fragment holding
        // any surrogate, such as "ab" plus an emoji, is dropped whole.
        if (text.Length == 2 && char.IsHighSurrogate(text[0]) && char.IsLowSurrogate(text[1])) return false;
        foreach (var ch in text)
            if (char.IsSurrogate(ch) || (char.IsControl(ch) && ch != ' ')) return true;
        return false;
    }

    // ---- tag grammar (color / case / layout elements) ----

    static readonly HashSet<string> LayoutTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "b", "i", "u", "s", "size", "sprite", "align", "indent", "line", "margin", "mark", "mspace", "pos",
        "space", "voffset", "cspace", "font", "gradient", "link", "material", "page", "br", "nobr", "style", "noparse",
        "sub", "sup", "strikethrough", "underline", "smallcaps",
    };
    static readonly Dictionary<string, Rgb> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["white"] = new(255, 255, 255), ["black"] = new(0, 0, 0), ["red"] = new(255, 0, 0), ["green"] = new(0, 128, 0),
        ["blue"] = new(0, 0, 255), ["yellow"] = new(255, 255, 0), ["cyan"] = new(0, 255, 255), ["aqua"] = new(0, 255, 255),
        ["magenta"] = new(255, 0, 255), ["fuchsia"] = new(255, 0, 255), ["gray"] = new(128, 128, 128), ["grey"] = new(128, 128, 128),
        ["silver"] = new(192, 192, 192), ["maroon"] = new(128, 0, 0), ["olive"] = new(128, 128, 0), ["lime"] = new(0, 255, 0),
        ["teal"] = new(0, 128, 128), ["navy"] = new(0, 0, 128), ["purple"] = new(128, 0, 128), ["orange"] = new(255, 165, 0),
        ["brown"] = new(165, 42, 42), ["pink"] = new(255, 192, 203),
    };

    /// <summary>Parse a raw name that may still contain rich-text tags.</summary>
    internal static NameRun[] Parse(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return [];
        var runs = new List<NameRun>();
        var buf = new StringBuilder();
        // Stack of open color tags; a null entry stands for an unrecognized color so a later
        // </color> still pops the matching level.
        var colors = new List<Rgb?>();
        // Nesting depths of uppercase and lowercase tags.
        int upper = 0, lower = 0;
        Rgb? fragColor = null;
        bool fragUpper = false, fragLower = false, noparse = false;

        for (int i = 0; i < raw.Length && runs.Count < MaxRuns;)
        {
            char ch = raw[i];

            // A '<' that does not start a recognized tag falls through and is kept as literal
            // text, as does every tag inside noparse but its close.
            if (ch == '<' && TryReadTag(raw, i, out int next, out string inner)
                && (!noparse || inner.Trim().Equals("/noparse", StringComparison.OrdinalIgnoreCase)))
            {
                // Only the opening noparse tag sets this; the /noparse close, the one tag allowed
                // through while it is set, clears it.
                noparse = inner.Trim().Equals("noparse", StringComparison.OrdinalIgnoreCase);
                ApplyTag(inner, colors, ref upper, ref lower);
                i = next;
                var cur = Current(colors);
                // A transform applies only when one kind is open and the other is not:
                // <uppercase><lowercase>x leaves x unchanged.
                bool u = upper > 0 && lower == 0, l = lower > 0 && upper == 0;
                // Tags that change nothing here, such as <b>, do not split the current run.
                if (!Equals(cur, fragColor) || u != fragUpper || l != fragLower)
                {
                    // Text read so far is emitted with the old style before the new one takes
                    // effect.
                    Flush(runs, buf, fragColor, fragUpper, fragLower);
                    fragColor = cur;
                    fragUpper = u;
                    fragLower = l;
                }
            }
            else if (char.IsHighSurrogate(ch) && i + 1 < raw.Length && char.IsLowSurrogate(raw[i + 1]))
            {
                // A well-formed pair is copied as a unit, so it is never mistaken for two lone
                // surrogates.
                buf.Append(ch).Append(raw[i + 1]); i += 2;
            }
            else if (char.IsSurrogate(ch) || (char.IsControl(ch) && ch != ' '))
            {
                i++; // lone surrogate / control char — drop
            }
            else
            {
                buf.Append(ch); i++;
            }
        }
        Flush(runs, buf, fragColor, fragUpper, fragLower);
        return [.. runs];
    }

    /// <summary>Interpret one tag's inner text. Unknown color values push an uncolored entry;
    /// case tags push the appropriate transform.</summary>
    static void ApplyTag(string inner, List<Rgb?> colors, ref int upper, ref int lower)
    {
        if (inner.Length == 0) return;

        // A leading '/' marks a close; the name and value are then read from the rest.
        bool isClose = inner[0] == '/';
        string body = isClose ? inner[1..] : inner;
        int eq = body.IndexOf('=');
        string name = (eq < 0 ? body : body[..eq]).Trim();
        string value = eq >= 0 ? body[(eq + 1)..].Trim() : string.Empty;

        // <#RRGGBB>
        if (!isClose && name.Length > 1 && name[0] == '#')
        {
            // An invalid hex code pushes nothing. A close such as </#fff> matches no branch and
            // changes nothing.
            if (TryHex(name[1..], out var rgb)) colors.Add(rgb);
            return;
        }

        if (name.Equals("color", StringComparison.OrdinalIgnoreCase))
        {
            // Both </color> and a bare <color> pop one level; with an empty stack they do nothing.
            if (isClose || eq < 0) { if (colors.Count > 0) colors.RemoveAt(colors.Count - 1); return; }
            if (value.Length > 1 && value[0] == '#' && TryHex(value[1..], out var rgb)) { colors.Add(rgb); return; }
            // Pushing null keeps the stack depth in step with the tags, so text inside an unknown
            // color is uncolored.
            colors.Add(Named.TryGetValue(value, out var named) ? named : (Rgb?)null); // unknown ⇒ not a color
            return;
        }

        // Close tags never drive a counter below zero, so stray closes are harmless.
        if (name.Equals("uppercase", StringComparison.OrdinalIgnoreCase))
            upper = isClose ? Math.Max(0, upper - 1) : upper + 1;
        else if (name.Equals("lowercase", StringComparison.OrdinalIgnoreCase))
            lower = isClose ? Math.Max(0, lower - 1) : lower + 1;
    }

    static bool TryHex(string hex, out Rgb rgb)
    {
        rgb = default;
        // Accepts 3, 4, 6 or 8 hex digits; anything else leaves rgb at default and returns false.
        if (hex.Length != 3 && hex.Length != 4 && hex.Length != 6 && hex.Length != 8) return false;
        foreach (var ch in hex) if (!Uri.IsHexDigit(ch)) return false;

        if (hex.Length == 3 || hex.Length == 4)
        {
            // shorthand RGB: the alpha digit is ignored
            int r = Convert.ToInt32(hex[0].ToString(), 16), g = Convert.ToInt32(hex[1].ToString(), 16);
            int b = Convert.ToInt32(hex[2].ToString(), 16);
            // Each shorthand digit is scaled by 17, so "f" gives 255 and "8" gives 136.
            rgb = new Rgb((byte)(r * 17), (byte)(g * 17), (byte)(b * 17));
        }
        else
        {
            // Only the first six digits are read; in the 8-digit form the last two are ignored.
            // "FF8000" gives (255, 128, 0).
            rgb = new Rgb(
                (byte)Convert.ToInt32(hex[..2], 16),
                (byte)Convert.ToInt32(hex.Substring(2, 2), 16),
                (byte)Convert.ToInt32(hex.Substring(4, 2), 16));
        }
        return true;
    }

    /// <summary>Locate the next closed tag. Only color, case and layout tags are recognized.</summary>
    static bool TryReadTag(string raw, int start, out int next, out string inner)
    {
        next = start;
        inner = string.Empty;

        int end = raw.IndexOf('>', start + 1);
        // A '>' more than 64 characters after '<', or none at all, means this '<' is kept as
        // literal text.
        if (end < 0 || end - start > 64) return false;

        string body = raw[(start + 1)..end];
        if (body.Length == 0) return false;

        var lit = body[0] == '/' ? body[1..] : body;
        int eq = lit.IndexOf('=');
        string name = (eq < 0 ? lit : lit[..eq]).Trim();
        if (name.Length == 0) return false;

        // An unrecognized name makes the whole bracket literal: "<3 hearts>" has name "3 hearts"
        // and stays in the text.
        if (!(name.Length > 1 && name[0] == '#'
                || name.Equals("color", StringComparison.OrdinalIgnoreCase)
                || name.Equals("uppercase", StringComparison.OrdinalIgnoreCase)
                || name.Equals("lowercase", StringComparison.OrdinalIgnoreCase)
                || LayoutTags.Contains(name))) return false;

        next = end + 1;
        inner = body;
        return true;
    }

    /// <summary>
    /// The top entry may itself be null, meaning an unknown color is open.
    /// </summary>
    static Rgb? Current(List<Rgb?> colors)
        => colors.Count == 0 ? null : colors[^1];

    static void Flush(List<NameRun> runs, StringBuilder buffer, Rgb? color,
        bool upper = false, bool lower = false)
    {
        // An empty buffer makes this a no-op, so callers may flush freely on every style change.
        if (buffer.Length == 0) return;
        var text = buffer.ToString();
        buffer.Clear();
        // Case is applied at flush time to the whole run; when both flags are set the text is left
        // unchanged.
        if (upper && !lower) text = text.ToUpperInvariant();
        else if (lower && !upper) text = text.ToLowerInvariant();
        if (text.Length == 0 || runs.Count >= MaxRuns) return;
        runs.Add(new NameRun(text, color));
    }

    /// <summary>Resolve one member's name runs. Rendered runs are preferred; otherwise the
    /// fallback name is parsed.
    ///
    /// For the local member, YouSuffix is stripped from the fallback name before parsing,
    /// and then appended once to whichever runs were chosen.</summary>
    internal static NameRun[] Resolve(ulong id, ulong localId, IReadOnlyDictionary<ulong, NameRun[]>? rendered, string? fallbackName)
    {
        // A localId of 0 means there is no local member, so no id matches it.
        bool isLocal = localId != 0 && id == localId;
        NameRun[]? source = null;
        // An empty rendered array counts as missing, and the fallback name is used instead.
        if (rendered != null && rendered.TryGetValue(id, out var r) && r.Length > 0) source = r;

        var nameText = fallbackName;
        // Only the fallback text is stripped: "Alex（你）" becomes "Alex", is parsed, and then gets
        // the suffix back once below.
        if (source == null && isLocal && nameText != null && nameText.EndsWith(YouSuffix, StringComparison.Ordinal))
            nameText = nameText[..^YouSuffix.Length];

        // A null or empty fallback yields no runs; for the local member the result is then just
        // the suffix run.
        var runs = source ?? (string.IsNullOrEmpty(nameText) ? [] : Parse(nameText));
        if (!isLocal) return runs;

        return AppendSuffix(runs, YouSuffix);
    }

    /// <summary>Attach suffix to the runs. Reuses an uncolored tail run instead of
    /// adding a new one.</summary>
    internal static NameRun[] AppendSuffix(NameRun[] runs, string suffix)
    {
        if (string.IsNullOrEmpty(suffix)) return runs;
        var list = new List<NameRun>(runs.Length + 1);
        list.AddRange(runs);
        // An uncolored tail takes the suffix into its own text; a colored tail is followed by a
        // new run built from the suffix alone.
        if (list.Count > 0 && !list[^1].Color.HasValue)
            list[^1] = list[^1] with { Text = list[^1].Text + suffix };
        else
            list.Add(new NameRun(suffix));
        return [.. list];
    }

    /// <summary>Concatenate the text of runs.</summary>
    internal static string Plain(NameRun[] runs)
    {
        var sb = new StringBuilder();
        foreach (var r in runs) sb.Append(r.Text);
        return sb.ToString();
    }

    /// <summary>Truncate a run array to at most <paramref name="maxChars"/> characters total,
    /// cutting mid-run directly.</summary>
    internal static NameRun[] Truncate(NameRun[] runs, int maxChars = MaxChars)
    {
        // A limit of zero or less returns no runs at all.
        if (maxChars <= 0) return [];
        var result = new List<NameRun>(runs.Length);
        int remaining = maxChars;
        foreach (var run in runs)
        {
            if (remaining <= 0) break;
            var text = run.Text.Length > remaining ? SafePrefix(run.Text, remaining) : run.Text;
            // SafePrefix can return empty when the only fitting character is the first half of a
            // pair, so the cut stops there.
            if (text.Length == 0) break;
            // Runs "abc" and "de" with maxChars 4 become "abc" and "d".
            result.Add(run with { Text = text });
            remaining -= text.Length;
        }
        return [.. result];
    }

    internal static string SafePrefix(string text, int maxChars)
    {
        if (maxChars <= 0) return string.Empty;
        if (text.Length <= maxChars) return text;
        int n = maxChars;
        // Dropping a trailing high surrogate keeps pairs whole: "a" plus an emoji cut at 2 gives
        // "a".
        if (char.IsHighSurrogate(text[n - 1])) n--;
        return text[..n];
    }
}
