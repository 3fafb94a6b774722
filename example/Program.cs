// The start: does the hosts' part for one player. It joins the shared Steam lobby folder, builds
// the game's loadout page, loads the plug-in as BepInEx would, activates the page, then runs
// frames at about 30 a second and takes commands on stdin (see README.md).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using Modules;
using Steamworks;
using TMPro;
using UnityEngine;

// Reads options as flag-value pairs, builds the lobby and its page, joins the lobby folder, loads
// the plug-in, and only then shows the page. A reader thread and the main loop share a queue of
// stdin lines. Between frames the loop drains that queue until a command needs a frame to pass, a
// wait is pending, or the queue is empty. Commands write to the static Input state, which the next
// frame reads; the loop then resets the one-frame inputs. The run ends on quit, or when stdin
// closes with no frame still owed, and it unloads plug-ins before leaving the lobby.
string lobbyFolder = null, name = null, config = null;
ulong id = 0;
int slot = -1;
var plugins = new List<BepInPlugin>();
var bots = new List<int>();
// The loop stops at i + 1 < args.Length, so a trailing flag without a value is dropped silently;
// for example, with five arguments, the fifth is never read.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string value = args[i + 1];
    switch (args[i])
    {
        case "--lobby": lobbyFolder = value; break;
        case "--id": id = ulong.Parse(value, CultureInfo.InvariantCulture); break;
        case "--name": name = value; break;
        case "--slot": slot = int.Parse(value, CultureInfo.InvariantCulture); break;
        case "--bot": bots.Add(int.Parse(value, CultureInfo.InvariantCulture)); break;
        case "--config": config = value; break;
        case "--plugin" when value.Split('=', 2) is [var guid, var rest] && rest.Split('@', 2) is [var plugin, var version]:
            plugins.Add(new BepInPlugin(guid, plugin, version));
            break;
        default: throw new ArgumentException($"unknown or malformed option {args[i]} {value}");
    }
}
// An id of 0 counts as missing because it is the default, and the slot must pick one of the four
// lobby bars.
if (lobbyFolder == null || id == 0 || name == null || slot is < 0 or > 3)
{
    Console.Error.WriteLine("usage: --lobby DIR --id STEAMID --name NICK --slot 0..3 [--plugin GUID=Name@Version]... [--bot SLOT] [--config DIR]");
    return 2;
}

// This must come before Load, because each plug-in's constructor builds its config file path from
// Paths.ConfigPath.
if (config != null) Paths.ConfigPath = config;
var lobby = new LoadoutLobby(id, name, slot, bots);
SteamLobbyFolder.Join(lobbyFolder, id, name, slot);
IL2CPPChainloader.Instance.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TeamModVersions.dll")), plugins);
// Activation comes last, so the plug-in's Load runs while the page is still inactive.
lobby.Page.SetPageActive(true);

var commands = new BlockingCollection<string>();
// The thread is a background thread, so it never keeps the process alive; CompleteAdding at end of
// input lets the main loop finish once the queue is drained.
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) commands.Add(line);
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

var keys = new List<KeyCode>();
var clock = Stopwatch.StartNew();
double waitUntil = 0;
bool release = false;
while (true)
{
    // Commands run between frames; wait, click, wheel and key each need frames to pass first.
    bool frameDue = false;
    // TryTake never blocks, so frames keep running while no input arrives; a pending wait also
    // holds back later commands.
    while (!frameDue && clock.Elapsed.TotalSeconds >= waitUntil && commands.TryTake(out var line))
    {
        string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing word raises IndexOutOfRangeException and bad text raises FormatException; the
        // catch below reports both.
        float Number(int at) => float.Parse(word[at], CultureInfo.InvariantCulture);
        try
        {
            switch (word.FirstOrDefault())
            {
                case null: break;
                // Jumping out skips any queued commands and the pending frame.
                case "quit": goto quit;
                // For example, "wait 0.5" takes no further commands for half a second, about 15
                // frames.
                case "wait": waitUntil = clock.Elapsed.TotalSeconds + Number(1); frameDue = true; break;
                // Commands use a top-left origin and Input.mousePosition uses bottom-left; on a
                // 720-high screen, "move 100 20" gives (100, 700).
                case "move": Input.mousePosition = new Vector3(Number(1), Screen.height - Number(2), 0); break;
                case "down": Input.Button = true; break;
                case "up": Input.Button = false; break;
                case "click":
                    Input.mousePosition = new Vector3(Number(1), Screen.height - Number(2), 0);
                    // release makes the loop lift the button after exactly one frame, so that
                    // frame sees a fresh press.
                    Input.Button = release = frameDue = true;
                    break;
                // The loop resets the wheel to 0 after the frame, so one frame scrolls.
                case "wheel": Input.Wheel = Number(1); frameDue = true; break;
                // An unknown key name makes Enum.Parse throw ArgumentException, which the catch
                // reports.
                case "key": keys.Add(Enum.Parse<KeyCode>(word[1])); frameDue = true; break;
                case "popup": lobby.Page.SetPopupVisible(word[1] == "on"); break;
                case "page": lobby.Page.SetPageActive(word[1] == "on"); break;
                case "show": Show(lobby.Page); break;
                default: Console.Error.WriteLine($"unknown command: {line}"); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException)
        {
            Console.Error.WriteLine($"bad command: {line} ({e.Message})");
        }
    }
    // The !frameDue test gives a final click, key or wheel its frame before the loop exits.
    if (commands.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil && !frameDue) break;
    double started = clock.Elapsed.TotalMilliseconds;
    lobby.Update();
    PlayerLoop.Frame(keys);
    keys.Clear();
    Input.Wheel = 0;
    // This clears only a button that click pressed; a button set by down stays held until up.
    if (release) Input.Button = release = false;
    // The sleep pads each frame to 33 ms; a 10 ms frame sleeps 23 ms, and a frame over 33 ms
    // sleeps 0.
    Thread.Sleep(Math.Max(0, 33 - (int)(clock.Elapsed.TotalMilliseconds - started)));
}
quit:
IL2CPPChainloader.Instance.Unload();
SteamLobbyFolder.Leave();
return 0;

// What a player sees: the compare buttons, each seat's network card and the panel's labels.
static void Show(CM_PageLoadout page)
{
    var camera = Camera.main;
    string Gui(Bounds b)
    {
        // This takes the bounds' lower-left corner at the box's depth; the size below is used as
        // pixels unchanged, which holds for a camera showing one unit per pixel.
        var low = camera.WorldToScreenPoint(new Vector3(b.center.x - b.extents.x, b.center.y - b.extents.y, b.center.z));
        // This flips to a top-left origin; if low lands at (570, 142) on a 720-high screen, a
        // 140x36 box prints as (570, 542, 140x36).
        return Box(low.x, Screen.height - low.y - b.size.y, b.size.x, b.size.y);
    }
    static string Box(float x, float y, float w, float h) => string.Create(CultureInfo.InvariantCulture, $"({x:0.#}, {y:0.#}, {w:0.#}x{h:0.#})");
    Console.WriteLine("== buttons");
    // Passing false skips inactive text, so only items with a visible label are listed.
    foreach (var item in page.GetComponentsInChildren<CM_Item>().Where(i => i.GetComponentInChildren<TextMeshPro>(false) != null))
        Console.WriteLine($"{item.name} \"{item.GetComponentInChildren<TextMeshPro>(false).text}\" {Gui(item.m_collider.bounds)}");
    Console.WriteLine("== seat cards");
    for (int i = 0; i < page.m_playerLobbyBars.Length; i++)
    {
        var bar = page.m_playerLobbyBars[i];
        var own = new[] { bar.m_nickText, bar.m_weaponsHeaderText, bar.m_boosterImplantsHeaderText, bar.m_statusText };
        // This excludes the bar's four named texts and any label whose parent is a button, so
        // every text the lobby builds is skipped and only texts added by other code print.
        foreach (var card in bar.GetComponentsInChildren<TextMeshPro>().Where(t => !own.Contains(t) && t.transform.parent.GetComponent<CM_Item>() == null))
            Console.WriteLine($"seat {bar.m_playerSlotIndex + 1}:\n  " + card.GetParsedText().Replace("\n", "\n  "));
    }
    Console.WriteLine("== panel");
    foreach (var label in GUI.LastRepaint.Where(d => d.Text != null))
        Console.WriteLine($"{label.Text} {Box(label.Rect.x, label.Rect.y, label.Rect.width, label.Rect.height)} #{Hex(label.Color.r)}{Hex(label.Color.g)}{Hex(label.Color.b)}");
    // This maps 0..1 to two uppercase hex digits; for example, 0.5 becomes 128, which prints as
    // "80".
    static string Hex(float v) => ((int)Math.Round(v * 255)).ToString("X2", CultureInfo.InvariantCulture);
}
