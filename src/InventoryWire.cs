namespace TeamModVersions;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// The plugin inventory as gzip-compressed JSON, Base64-encoded and split into fixed-size parts
// with a header carrying the part count and a SHA-256 digest of the encoded payload.
internal static class InventoryWire
{
    internal const string HeaderKey = "hc.tmv.v1";
    internal const int PartSize = 1800;
    internal const int MaxParts = 16;
    internal const int MaxEntries = 2048;
    private const int MaxJsonBytes = 512 * 1024;

    /// <summary>
    /// Hashes the Base64 text rather than the JSON, so the parts can be checked once joined and
    /// before decoding.
    /// </summary>
    private static string Digest(string s) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(s)));

    internal static string PartKey(int i) => HeaderKey + "." + i.ToString(CultureInfo.InvariantCulture);

    internal static (string Header, string[] Parts) Encode(ModEntry[] entries)
    {
        if (!Valid(entries))
        {
            throw new InvalidDataException("Invalid plugin inventory.");
        }

        var json = JsonSerializer.SerializeToUtf8Bytes(entries);
        if (json.Length > MaxJsonBytes)
        {
            throw new InvalidDataException("Plugin inventory exceeds the sync budget.");
        }

        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable; disposing gz writes the gzip trailer, so ToArray must come
        // after this block.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
        {
            gz.Write(json);
        }

        var b64 = Convert.ToBase64String(ms.ToArray());
        // The cap is 16 × 1800 = 28,800 Base64 characters.
        if (b64.Length > MaxParts * PartSize)
        {
            throw new InvalidDataException("Plugin inventory exceeds the sync budget.");
        }

        // Ceiling division: 3,700 characters give 3 parts of 1800, 1800 and 100.
        var n = (b64.Length + PartSize - 1) / PartSize;
        var parts = new string[n];
        for (var i = 0; i < n; i++)
        {
            parts[i] = b64.Substring(i * PartSize, Math.Min(PartSize, b64.Length - (i * PartSize)));
        }

        // The header is the part count, a colon and 64 uppercase hex digits.
        return (n.ToString(CultureInfo.InvariantCulture) + ":" + Digest(b64), parts);
    }

    internal static bool TryDecode(string header, Func<int, string> readPart, out ModEntry[] mods)
    {
        mods = null;
        // The header must read exactly as Encode writes it: a count of 1 to MaxParts in plain
        // digits with no leading zero, a colon, then the 64-digit digest. "-" and "" fail here.
        var colon = header?.IndexOf(':') ?? -1;
        if (colon < 1 || header.Length != colon + 65 || header[0] == '0'
            || !int.TryParse(header.AsSpan(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            || n > MaxParts)
        {
            return false;
        }

        var b64 = new StringBuilder(n * PartSize);
        for (var i = 0; i < n; i++)
        {
            var part = readPart(i);
            if (string.IsNullOrEmpty(part) || part.Length > PartSize)
            {
                return false;
            }
            b64.Append(part);
        }

        // Digest yields uppercase hex, so an ordinal match also refuses a lowercase header.
        var text = b64.ToString();
        if (!string.Equals(Digest(text), header.Substring(colon + 1), StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var packed = Convert.FromBase64String(text);
            using var gz = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress);
            using var json = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            // Inflates in steps and stops as soon as the output passes the budget.
            while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (json.Length + read > MaxJsonBytes)
                {
                    return false;
                }
                json.Write(buffer, 0, read);
            }

            // GZipStream takes a stream cut short after its data, so the trailer's length field
            // (the last 4 bytes of an 18-byte minimum) must match what was inflated.
            if (packed.Length < 18 || BinaryPrimitives.ReadUInt32LittleEndian(packed.AsSpan(packed.Length - 4)) != json.Length)
            {
                return false;
            }

            var rows = JsonSerializer.Deserialize<ModEntry[]>(json.GetBuffer().AsSpan(0, (int)json.Length));
            mods = rows != null && Valid(rows) ? rows : null;
            return mods != null;
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or JsonException)
        {
            return false;
        }
    }

    private static bool Valid(ModEntry[] rows)
    {
        if (rows.Length > MaxEntries)
        {
            return false;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in rows)
        {
            // Rejects null rows, blank or duplicate ids (ordinal), null fields and fields over
            // their length limits.
            if (m is null || string.IsNullOrWhiteSpace(m.Id) || m.Id.Length > 512 || !ids.Add(m.Id)
                || m.Name is not { Length: <= 512 }
                || m.Version is not { Length: <= 128 })
            {
                return false;
            }
        }

        return true;
    }
}
