/*
 * Builds a per-mod table comparing the mod versions each player reports. Matrix.Build groups every
 * player's mod entries by ordinal id, parses each version string with ModVersion.Parse, and takes
 * the highest parsed version as the winner. Each player's cell is then labelled missing, unknown,
 * top or lower. Rows count as matches only when a confirmed roster agrees on one exact top version
 * string, and matches are returned only on request. All other rows go to differences, and both
 * lists are sorted by player count, then name, then id.
 */
using System.Text.RegularExpressions;

namespace TeamModVersions;

/// <summary>
/// Top is the highest known version (↑) and Lower a lower one (↓).
/// </summary>
internal enum CellKind { NotSynced, NotReported, UnknownVersion, Top, Lower }

internal sealed record VersionCell(string Text, CellKind Kind);

internal sealed record ModRow(string Id, string Name, int Players, VersionCell[] Cells);

internal sealed record ModSections(ModRow[] Differences, ModRow[] Matches);

internal sealed record ModVersion(int Major, int Minor, int Patch, int Revision, string[] Pre) : IComparable<ModVersion> {
    /// <summary>
    /// The pattern accepts two to four numeric parts and optional dot-separated pre-release
    /// identifiers, and it matches build metadata after "+" without capturing it.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^([0-9]+)\.([0-9]+)(?:\.([0-9]+))?(?:\.([0-9]+))?(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$",
        RegexOptions.CultureInvariant);

    internal static ModVersion? Parse(string text) {
        // The length limit is checked before trimming, so surrounding whitespace counts toward the
        // 128 characters.
        if (text.Length > 128 || text.Length == 0) return null;
        var match = Pattern.Match(text.Trim());
        if (!match.Success) return null;
        int[] parts = new int[4];
        // Absent groups leave their part at zero, so "1.2" parses as 1.2.0.0. NumberStyles.None
        // rejects signs, and a part too large for int makes the whole parse return null.
        for (int i = 0; i < 4; i++) if (match.Groups[i + 1].Success
            && !int.TryParse(match.Groups[i + 1].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out parts[i])) return null;
        return new ModVersion(parts[0], parts[1], parts[2], parts[3],
            match.Groups[5].Success ? match.Groups[5].Value.Split('.') : Array.Empty<string>());
    }

    public int CompareTo(ModVersion? other) {
        if (other is null) return 1;
        int result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result == 0) result = Revision.CompareTo(other.Revision);
        if (result != 0) return result;
        // A release outranks a pre-release with the same numbers: 1.0.0 against 1.0.0-beta gives 1
        // - 0 = 1.
        if (Pre.Length == 0 || other.Pre.Length == 0) return (other.Pre.Length != 0 ? 1 : 0) - (Pre.Length != 0 ? 1 : 0);
        for (int i = 0, n = Math.Min(Pre.Length, other.Pre.Length); i < n; i++) {
            string left = Pre[i], right = other.Pre[i];
            bool leftNumber = left.All(ch => ch is >= '0' and <= '9');
            bool rightNumber = right.All(ch => ch is >= '0' and <= '9');
            if (leftNumber && rightNumber) {
                // Stripped numeric identifiers are compared by length first, so no integer parse
                // is needed: "010" becomes "10", which beats "9" on length.
                left = left.TrimStart('0');
                right = right.TrimStart('0');
                result = left.Length.CompareTo(right.Length);
                if (result == 0) result = string.CompareOrdinal(left, right);
            } else if (leftNumber != rightNumber) result = leftNumber ? -1 : 1;
            else result = string.CompareOrdinal(left, right);
            // Numeric identifiers rank below alphanumeric ones.
            if (result != 0) return result;
        }
        // When all shared identifiers are equal, the longer list wins, so "alpha" ranks below
        // "alpha.1".
        return Pre.Length.CompareTo(other.Pre.Length);
    }
}

internal static class Matrix {
    internal static ModSections Build(IReadOnlyList<PlayerColumn> players, bool showMatches = false, bool rosterConfirmed = true) {
        var byId = new Dictionary<string, ModEntry?[]>(StringComparer.Ordinal);
        for (int player = 0; player < players.Count; player++) {
            var mods = players[player].Mods;
            if (mods is null) continue;
            foreach (var mod in mods) {
                if (string.IsNullOrWhiteSpace(mod.Id)) continue;
                // Each row array is indexed by player position. If one player lists the same id
                // twice, the later entry overwrites the earlier.
                if (!byId.TryGetValue(mod.Id, out var row)) byId.Add(mod.Id, row = new ModEntry?[players.Count]);
                row[player] = mod;
            }
        }
        var rows = byId.Select(entry => {
            var (id, entries) = entry;
            var parsed = entries.Select(v => v is null ? null : ModVersion.Parse(v.Version)).ToArray();
            ModVersion? winner = null;
            // Only a strictly greater version replaces the winner, and winner is non-null whenever
            // any entry parsed.
            foreach (var version in parsed) if (version is not null && (winner is null || version.CompareTo(winner) > 0)) winner = version;
            var cells = new VersionCell[players.Count];
            // A null Mods list means the player never synced. A present list without this id means
            // not reported.
            for (int player = 0; player < players.Count; player++) cells[player] = entries[player] is null
                ? players[player].Mods is null ? new VersionCell("未同步", CellKind.NotSynced) : new VersionCell("未报告", CellKind.NotReported)
                : parsed[player] is null ? new VersionCell("版本未知", CellKind.UnknownVersion)
                : new VersionCell(entries[player]!.Version, parsed[player]!.CompareTo(winner) == 0 ? CellKind.Top : CellKind.Lower);
            // The name is the ordinally smallest non-blank name any player gave, falling back to
            // the id.
            var name = entries.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Name)).Select(x => x!.Name).OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault() ?? id;
            // Players counts every entry present, including ones with unparsable versions.
            return new ModRow(id, name, entries.Count(x => x is not null), cells);
        }).ToArray();
        static ModRow[] Sort(IEnumerable<ModRow> rows) => rows.OrderByDescending(row => row.Players)
            .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.Id, StringComparer.Ordinal).ToArray();
        // Top compares numerically, so the text check keeps "1.2" and "1.2.0" out of matches.
        bool confirmedUnanimous(ModRow row) => rosterConfirmed && players.Count > 0 && row.Players == players.Count
            && row.Cells.All(cell => cell.Kind == CellKind.Top && string.Equals(cell.Text, row.Cells[0].Text, StringComparison.Ordinal));
        // Differences always include every row that isn't a confirmed unanimous match.
        var differences = Sort(rows.Where(row => !confirmedUnanimous(row)));
        var matches = showMatches ? Sort(rows.Where(confirmedUnanimous)) : Array.Empty<ModRow>();
        return new ModSections(differences, matches);
    }
}
