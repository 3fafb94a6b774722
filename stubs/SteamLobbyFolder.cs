// Stand-in for the Steam lobby service behind Steamworks: one lobby shared by separate processes
// (one process a player) through a folder. Only the example, the tests and the other stand-ins
// see it; the plug-in reaches it through the Steamworks classes.
//
// <folder>/lobby, <folder>/session        lobby ID and session ID, made once by the first joiner
// <folder>/members/<steamid>/name, slot   a member: persona name and seat
// <folder>/members/<steamid>/data/<key>   member data (key escaped to a file name)
// <folder>/members/<steamid>/inbox/<channel>/<ticks>-<sequence>-<sender>   P2P packets
// <folder>/.tmp/                          files and folders built here, then renamed into place
//
// Everything appears by rename, so a reader never sees half a value, half a packet or a member
// without its name and slot; nothing inside a member folder is made by creating a path, so a
// member that left is never brought back.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Steamworks;

internal static class SteamLobbyFolder
{
    private sealed record Joined(string Folder, ulong Id, ulong Lobby, uint Session);

    private static volatile Joined joined;
    private static long sequence;
    private static readonly HashSet<ulong> sessions = new();

    internal static ulong LobbyId => joined?.Lobby ?? 0;
    internal static uint SessionId => joined?.Session ?? 0;
    internal static ulong SelfId => joined?.Id ?? 0;

    internal static void Join(string folder, ulong id, string name, int slot)
    {
        if (id == 0) throw new ArgumentException("A Steam ID is never 0.", nameof(id));
        Leave();
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(Path.Combine(folder, "members"));
        Directory.CreateDirectory(Path.Combine(folder, ".tmp"));
        // Shaped like a Steam lobby ID (public universe, chat account type).
        ulong lobby = Once(folder, "lobby", () => 0x0186_0000_0000_0000UL | NonZero32());
        uint session = (uint)Once(folder, "session", () => NonZero32());
        string build = TempPath(folder);
        Directory.CreateDirectory(Path.Combine(build, "data"));
        Directory.CreateDirectory(Path.Combine(build, "inbox"));
        File.WriteAllText(Path.Combine(build, "name"), name ?? "");
        File.WriteAllText(Path.Combine(build, "slot"), slot.ToString(CultureInfo.InvariantCulture));
        string member = MemberDir(folder, id);
        // Left behind by a process with this ID that died without leaving.
        if (Directory.Exists(member)) Remove(folder, member);
        Directory.Move(build, member);
        joined = new Joined(folder, id, lobby, session);
    }

    internal static void Leave()
    {
        Joined j = Interlocked.Exchange(ref joined, null);
        lock (sessions) sessions.Clear();
        if (j != null) Remove(j.Folder, MemberDir(j.Folder, j.Id));
    }

    internal static int SlotOf(CSteamID member) =>
        int.TryParse(ReadMember(member.m_SteamID, "slot"), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
            out int slot) ? slot : -1;

    internal static string NameOf(ulong member) => ReadMember(member, "name") ?? "";

    // The lobby's members ordered by ID; none for another lobby or when not joined.
    internal static ulong[] Members(ulong lobby)
    {
        Joined j = joined;
        if (j == null || lobby != j.Lobby) return [];
        try
        {
            var ids = new List<ulong>();
            foreach (string dir in Directory.EnumerateDirectories(Path.Combine(j.Folder, "members")))
                if (Parse(Path.GetFileName(dir)) is ulong id and not 0) ids.Add(id);
            ids.Sort();
            return ids.ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    internal static string ReadData(ulong lobby, ulong member, string key)
    {
        Joined j = joined;
        if (j == null || lobby != j.Lobby || string.IsNullOrEmpty(key)) return "";
        return ReadMember(member, Path.Combine("data", FileName(key))) ?? "";
    }

    // Only this process's own member is written; a key not written reads back as "".
    internal static void WriteData(ulong lobby, string key, string value)
    {
        Joined j = joined;
        if (j == null || lobby != j.Lobby || string.IsNullOrEmpty(key)) return;
        string temp = TempPath(j.Folder);
        try
        {
            File.WriteAllText(temp, value ?? "");
            File.Move(temp, Path.Combine(MemberDir(j.Folder, j.Id), "data", FileName(key)), overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
        }
    }

    // Drops the packet into the receiver's inbox for that channel; false when not joined or
    // the receiver is not a member.
    internal static bool Send(ulong remote, int channel, byte[] packet)
    {
        Joined j = joined;
        if (j == null || remote == 0) return false;
        string inbox = Path.Combine(MemberDir(j.Folder, remote), "inbox");
        string box = Path.Combine(inbox, channel.ToString(CultureInfo.InvariantCulture));
        // Ordinal order of the names is arrival order: UTC ticks, then this process's sequence.
        string target = Path.Combine(box,
            $"{DateTime.UtcNow.Ticks:D19}-{Interlocked.Increment(ref sequence):D19}-{j.Id}");
        string temp = TempPath(j.Folder);
        try
        {
            File.WriteAllBytes(temp, packet);
            try
            {
                File.Move(temp, target, overwrite: true);
            }
            catch (IOException) when (!Directory.Exists(box))
            {
                // The channel folder is renamed into place: that fails once the member is gone,
                // where creating the path would bring back a member folder.
                string fresh = TempPath(j.Folder);
                Directory.CreateDirectory(fresh);
                try { Directory.Move(fresh, box); }
                catch (IOException)
                {
                    TryDelete(fresh);
                    if (!Directory.Exists(inbox)) throw;
                }
                File.Move(temp, target, overwrite: true);
            }
            lock (sessions) sessions.Add(remote);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
            return false;
        }
    }

    // Takes (reads and deletes) the oldest packet of this player's inbox on that channel.
    internal static bool Receive(int channel, out ulong sender, out byte[] packet)
    {
        sender = 0;
        packet = null;
        Joined j = joined;
        if (j == null) return false;
        try
        {
            string box = Path.Combine(MemberDir(j.Folder, j.Id), "inbox", channel.ToString(CultureInfo.InvariantCulture));
            string[] files = Directory.GetFiles(box);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                // Claimed by rename, so two readers never take the same packet.
                string taken = TempPath(j.Folder);
                try { File.Move(file, taken, overwrite: true); }
                catch (IOException) { continue; }
                try { packet = File.ReadAllBytes(taken); }
                finally { TryDelete(taken); }
                string name = Path.GetFileName(file);
                sender = Parse(name[(name.LastIndexOf('-') + 1)..]) ?? 0;
                lock (sessions) sessions.Add(sender);
                return true;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return false;
    }

    internal static bool HasSession(ulong member)
    {
        lock (sessions) return member != 0 && sessions.Contains(member);
    }

    private static string ReadMember(ulong member, string file)
    {
        Joined j = joined;
        if (j == null || member == 0) return null;
        try { return File.ReadAllText(Path.Combine(MemberDir(j.Folder, member), file)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // Written to a temp file and moved without overwrite: the first process wins, the others
    // read its value.
    private static ulong Once(string folder, string file, Func<ulong> make)
    {
        string path = Path.Combine(folder, file);
        if (!File.Exists(path))
        {
            string temp = TempPath(folder);
            File.WriteAllText(temp, make().ToString(CultureInfo.InvariantCulture));
            try { File.Move(temp, path); }
            catch (IOException) when (File.Exists(path)) { TryDelete(temp); }
        }
        return ulong.Parse(File.ReadAllText(path), CultureInfo.InvariantCulture);
    }

    // Renamed away first, so the member is gone at once for every process and no packet or
    // value lands in it while it is deleted.
    private static void Remove(string folder, string member)
    {
        string gone = TempPath(folder);
        try { Directory.Move(member, gone); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        TryDelete(gone);
    }

    private static void TryDelete(string path)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else File.Delete(path);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Thread.Sleep(10); }
        }
    }

    private static string MemberDir(string folder, ulong id) =>
        Path.Combine(folder, "members", id.ToString(CultureInfo.InvariantCulture));

    private static string TempPath(string folder) =>
        Path.Combine(folder, ".tmp", $"{Environment.ProcessId}-{Interlocked.Increment(ref sequence)}-{Guid.NewGuid():N}");

    // Only the canonical decimal form is an ID, so temp and stray names are ignored.
    private static ulong? Parse(string text) =>
        ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)
        && id.ToString(CultureInfo.InvariantCulture) == text ? id : null;

    private static uint NonZero32()
    {
        uint value;
        do value = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));
        while (value == 0);
        return value;
    }

    // Letters, digits, '_', '-' and a '.' that is not first stay; anything else becomes %XXXX.
    private static string FileName(string key)
    {
        var name = new StringBuilder(key.Length);
        for (int i = 0; i < key.Length; i++)
        {
            char c = key[i];
            if (char.IsAsciiLetterOrDigit(c) || c is '_' or '-' || c == '.' && i > 0) name.Append(c);
            else name.Append('%').Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
        }
        return name.ToString();
    }
}
