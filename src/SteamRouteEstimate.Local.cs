using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace TeamModVersions;

// The local half of the Steam route estimate: the networking utils interface and this host's own
// ping location, published as the tmv.ping marker.
internal static partial class SteamRouteEstimate
{
    /// <summary>
    /// Builds the interface once and asks once for relay network access, without which Steam
    /// measures no ping location. After a fault (Trap) it waits until utilsDue.
    /// </summary>
    private static IntPtr Interface()
    {
        long now = Environment.TickCount64;
        if (utils == IntPtr.Zero)
        {
            if (unavailable || now < utilsDue) return IntPtr.Zero;
            Resolve();
            utils = SteamNetworkingUtils();
            if (utils == IntPtr.Zero)
            {
                utilsDue = now + LocalRetryMs;
                Once("utils/null", "Steam 网络工具接口尚未就绪，稍后重试。");
                return IntPtr.Zero;
            }
        }
        if (!relayRequested)
        {
            InitRelayNetworkAccess(utils);
            relayRequested = true;
            relaySince = now;
        }
        return utils;
    }

    /// <summary>
    /// This host's ping location as text for the lobby marker, or null while Steam has none yet or
    /// publishing is unavailable. A location is kept for LocalFreshMs; a missing one is retried
    /// after LocalRetryMs, and relay access is asked for again once the request has stalled for
    /// RelayStallMs.
    /// </summary>
    internal static string Local()
    {
        if (unavailable || publishUnavailable) return null;
        long now = Environment.TickCount64;
        if (now < localDue) return localText;
        try
        {
            IntPtr self = Interface();
            localText = null;
            if (self == IntPtr.Zero) return null;
            if (GetLocalPingLocation(self, local) < 0)
            {
                localDue = now + LocalRetryMs;
                if (now - relaySince >= RelayStallMs)
                {
                    InitRelayNetworkAccess(self);
                    relaySince = now;
                    Once("local/stall", "本机 Steam 路由位置迟迟未就绪，已重新请求中继网络。");
                }
                else Once("local/pending", "本机 Steam 路由位置尚未就绪，稍后重试。");
                return null;
            }
            Array.Clear(text);
            ConvertPingLocationToString(self, local, text, TextSize);
            int length = Array.IndexOf(text, (byte)0);
            string value = length > 0 ? Encoding.ASCII.GetString(text, 0, length) : string.Empty;
            // Teammates parse the marker back from lobby text, so only printable ASCII is published.
            if (value.Length == 0 || value.Any(static c => c < ' ' || c > '~'))
            {
                publishUnavailable = true;
                Once("local/unprintable", "本机 Steam 路由位置无法转成可发布的文本，不再发布标记。");
                return null;
            }
            localText = value;
            localDue = now + LocalFreshMs;
            return localText;
        }
        catch (Exception exception)
        {
            Trap(exception);
            return null;
        }
    }

    /// <summary>
    /// The game loads steam_api64 from its own folder, where this assembly does not probe. The
    /// resolver hands back the module the game already loaded; otherwise it returns zero, which
    /// falls back to the default probing.
    /// </summary>
    private static void Resolve()
    {
        if (resolverRegistered) return;
        resolverRegistered = true;
        try
        {
            NativeLibrary.SetDllImportResolver(typeof(SteamRouteEstimate).Assembly, static (name, assembly, path) =>
            {
                if (name != "steam_api64") return IntPtr.Zero;
                if (steamLibrary != IntPtr.Zero) return steamLibrary;
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(module.ModuleName), name, StringComparison.OrdinalIgnoreCase)
                        && NativeLibrary.TryLoad(module.FileName, out steamLibrary))
                        break;
                }
                return steamLibrary;
            });
        }
        catch (InvalidOperationException exception)
        {
            // Another resolver already serves this assembly; default probing still applies.
            Plugin.Logger.LogDebug(exception.Message);
        }
    }
}
