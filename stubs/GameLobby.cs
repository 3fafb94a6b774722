// Stand-in for the game's lobby module: builds the loadout page (four lobby bars, a watermark, the
// menu camera) and does the game's own work each frame: seats follow the Steam lobby's members
// and the bots (the intro ends a second after a seat fills), a little game traffic goes to each
// teammate once a second over SNet_Core_STEAM.SendBytes, arrived traffic goes to
// SNet_Replication.RecieveBytes. The page's own Update handles the main button.
using CellMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using Steamworks;
using TMPro;
using UnityEngine;

namespace Modules;

internal sealed class LoadoutLobby
{
    // Bars stand 320 units apart; the menu camera shows one unit a pixel around (0, 0).
    private const float SeatWidth = 320f;

    private readonly float[] filledAt = new float[4];
    private readonly Dictionary<ulong, SNet_Player> members = new();
    private readonly Dictionary<int, SNet_Player> bots;
    private readonly Il2CppStructArray<byte> inbox = new(1200);
    private float nextSeats, nextTraffic;

    internal LoadoutLobby(ulong id, string nick, int slot, IEnumerable<int> botSlots)
    {
        SNet.LocalPlayer = new SNet_Player(id, nick, slot, true, false);
        bots = botSlots.ToDictionary(s => s, s => new SNet_Player((ulong)s + 1, "BOT", s, false, true));
        var camera = new GameObject("MenuCamera").AddComponent<Camera>();
        camera.transform.localPosition = new Vector3(0, 0, -10);
        Camera.Main = CM_PageBase.Camera = camera;
        GuiManager.WatermarkLayer = new()
        {
            m_watermark = new() { m_watermarkText = Text(null, "Watermark", "BUILD 1.0", new(520, -340), new(220, 30)) }
        };
        var page = Child(null, "CM_PageLoadout", Vector2.zero, Vector2.zero);
        page.SetActive(false);
        Page = page.AddComponent<CM_PageLoadout>();
        Page.m_guiLayer = new GuiLayer { m_menuCamera = new MenuCamera { m_camera = camera } };
        Page.m_playerLobbyBars = new(Enumerable.Range(0, 4).Select(Bar).ToArray());
    }

    internal CM_PageLoadout Page { get; }

    internal void Update()
    {
        float now = Time.realtimeSinceStartup;
        if (now >= nextSeats)
        {
            nextSeats = now + 0.25f;
            Seats(now);
        }
        if (now >= nextTraffic && SNet.IsInLobby)
        {
            nextTraffic = now + 1;
            var message = BitConverter.GetBytes(now);
            foreach (var p in SNet.LobbyPlayers.Where(p => !p.IsBot && !p.IsLocal)) SNet_Core_STEAM.SendBytes(message, p);
        }
        uint size = 0;
        var from = default(CSteamID);
        while (SteamNetworking.ReadP2PPacket(inbox, (uint)inbox.Length, ref size, ref from, 0))
            SNet_Replication.RecieveBytes(inbox, size, from.m_SteamID);
    }

    // Seats follow the lobby: members by their slot, bots in free slots.
    private void Seats(float now)
    {
        var players = new List<SNet_Player>();
        if (SNet.IsInLobby)
        {
            var lobby = new CSteamID(SteamLobbyFolder.LobbyId);
            for (int i = 0, n = SteamMatchmaking.GetNumLobbyMembers(lobby); i < n; i++)
            {
                var member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                int slot = SteamLobbyFolder.SlotOf(member);
                if (member.m_SteamID == SNet.LocalPlayer.Lookup) players.Add(SNet.LocalPlayer);
                else if (slot is >= 0 and < 4)
                {
                    if (!members.TryGetValue(member.m_SteamID, out var p) || p.PlayerSlotIndex() != slot)
                        members[member.m_SteamID] = p = new SNet_Player(member.m_SteamID, SteamFriends.GetFriendPersonaName(member), slot, false, false);
                    players.Add(p);
                }
            }
        }
        else players.Add(SNet.LocalPlayer);
        players.AddRange(bots.Values.Where(b => players.All(p => p.PlayerSlotIndex() != b.PlayerSlotIndex())));
        SNet.LobbyPlayers = players;
        for (int i = 0; i < 4; i++)
        {
            var bar = Page.m_playerLobbyBars[i];
            var seated = players.FirstOrDefault(p => p.PlayerSlotIndex() == i);
            if (bar.m_player != seated)
            {
                bar.m_player = seated;
                bar.m_hasPlayerRoot.SetActive(seated != null);
                bar.m_nickText.text = seated?.NickName ?? "";
                bar.m_introDone = false;
                filledAt[i] = now;
            }
            if (seated != null && !bar.m_introDone && now - filledAt[i] >= 1)
            {
                bar.m_introDone = true;
                foreach (var gear in bar.GetComponentsInChildren<CM_InventorySlotItem>()) gear.m_inIntro = false;
            }
        }
    }

    private CM_PlayerLobbyBar Bar(int index)
    {
        var bar = Child(Page.transform, $"PlayerLobbyBar_{index}", new(-1.5f * SeatWidth + index * SeatWidth, 0), Vector2.zero)
            .AddComponent<CM_PlayerLobbyBar>();
        bar.m_playerSlotIndex = index;
        var root = Child(bar.transform, "PlayerRoot", Vector2.zero, new(300, 700)).transform;
        root.gameObject.SetActive(false);
        bar.m_hasPlayerRoot = root.gameObject;
        bar.m_statusText = Text(root, "Status", "READY", new(0, 330), new(280, 28));
        bar.m_nickText = Text(root, "Nick", "", new(0, 295), new(280, 32));
        bar.m_weaponsHeaderText = Text(root, "WeaponsHeader", "WEAPONS", new(0, 250), new(280, 28));
        for (int g = 0; g < 3; g++)
        {
            var slot = Child(root, $"GearSlot_{g}", new(-90 + 90 * g, 180), new(80, 80)).AddComponent<CM_InventorySlotItem>();
            slot.m_collider = Box(slot.gameObject, new(80, 80));
            slot.m_slotCollider = slot.m_collider;
            slot.m_edge = Plate(slot.transform, "Edge", new(80, 80));
        }
        bar.m_boosterImplantsHeaderText = Text(root, "BoosterHeader", "BOOSTERS", new(0, 125), new(280, 28));
        bar.m_boosterImplantSlotHolder = Child(root, "BoosterHolder", new(0, 85), new(240, 48));
        Box(bar.m_boosterImplantSlotHolder, new(240, 48));
        var clothes = Child(root, "CosmeticsButton", new(-110, -326), new(60, 32)).AddComponent<CM_LobbyScrollItem>();
        clothes.m_collider = Box(clothes.gameObject, new(60, 32));
        clothes.m_slotCollider = clothes.m_collider;
        bar.m_clothesButton = clothes;
        bar.m_newClothesIcon = Plate(clothes.transform, "NewIcon", new(10, 10)).gameObject;
        bar.m_newClothesIcon.SetActive(false);
        // Invites are not modelled: the button stays hidden and serves as a template.
        var invite = Child(bar.transform, "InviteButton", new(0, -200), new(140, 36)).AddComponent<CM_Item>();
        invite.m_collider = Box(invite.gameObject, new(140, 36));
        Plate(invite.transform, "Plate", new(140, 36));
        Text(invite.transform, "Label", "INVITE", Vector2.zero, new(140, 36));
        invite.gameObject.SetActive(false);
        bar.m_inviteButton = invite;
        return bar;
    }

    private static GameObject Child(Transform parent, string name, Vector2 at, Vector2 size)
    {
        var go = new GameObject(name, true);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        ((RectTransform)go.transform).sizeDelta = size;
        return go;
    }

    private static TextMeshPro Text(Transform parent, string name, string text, Vector2 at, Vector2 size)
    {
        var go = Child(parent, name, at, size);
        go.AddComponent<Renderer>();
        var label = go.AddComponent<TextMeshPro>();
        label.text = text;
        label.fontSize = 20;
        return label;
    }

    private static BoxCollider2D Box(GameObject go, Vector2 size)
    {
        var box = go.AddComponent<BoxCollider2D>();
        box.size = size;
        return box;
    }

    // A unit sprite scaled to its size.
    private static SpriteRenderer Plate(Transform parent, string name, Vector2 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localScale = new Vector3(size.x, size.y, 1);
        var plate = go.AddComponent<SpriteRenderer>();
        plate.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1, 0, SpriteMeshType.FullRect);
        return plate;
    }
}
