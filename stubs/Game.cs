// Stand-in for the game (its menu pages, lobby bars, network layer and GUI manager): a loadout
// page with four lobby bars built from the Steam stand-in's lobby members and any bots, each bar
// with a player root, nick text, headers, a cosmetics button, three gear slots, a booster holder
// and an invite button (the compare button's clone template); a watermark text; an orthographic
// menu camera. The game's own per-frame work (seats, intro, presses, a little traffic) is in
// Modules.LoadoutLobby, which the example runs.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public enum GuiAnchor { MiddleCenter }

public sealed class MenuCamera
{
    public Camera m_camera;
}

public sealed class GuiLayer
{
    public MenuCamera m_menuCamera;

    // Clones a prefab as a UI element under parent and returns its rect component.
    public CellMenu.RectTransformComp AddRectComp(GameObject prefab, GuiAnchor anchor, Vector2 position, Transform parent)
    {
        var clone = (GameObject)UnityEngine.Object.Instantiate(prefab, parent, false);
        var rect = (RectTransform)clone.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.localPosition = position;
        return clone.GetComponent<CellMenu.RectTransformComp>();
    }
}

public sealed class GuiWatermark
{
    public TextMeshPro m_watermarkText;
}

public sealed class GuiWatermarkLayer
{
    public GuiWatermark m_watermark;
}

public static class GuiManager
{
    public static GuiWatermarkLayer WatermarkLayer { get; internal set; }
}

namespace CellMenu
{
    public class RectTransformComp : MonoBehaviour
    {
        public RectTransformComp(IntPtr pointer) : base(pointer) { }

        public RectTransform RectTrans => (RectTransform)transform;
    }

    public class CM_Item : RectTransformComp
    {
        public CM_Item(IntPtr pointer) : base(pointer) { }

        public int ID { get => Get(0); set => Set(value); }
        public Il2CppSystem.Action<int> OnBtnPressCallback { get => Get<Il2CppSystem.Action<int>>(); set => Set(value); }
        public Il2CppSystem.Action<bool> OnBtnHoverChanged { get => Get<Il2CppSystem.Action<bool>>(); set => Set(value); }
        public UnityEvent m_onBtnPress { get => Get<UnityEvent>(); set => Set(value); }
        public GameObject m_showOnHover { get => Get<GameObject>(); set => Set(value); }
        public bool m_alphaTextOnHover { get => Get(false); set => Set(value); }
        public bool m_alphaSpriteOnHover { get => Get(false); set => Set(value); }
        public bool m_clickBlink { get => Get(false); set => Set(value); }
        public BoxCollider2D m_collider { get => Get<BoxCollider2D>(); set => Set(value); }

        public void SetText(string text) => GetComponentInChildren<TextMeshPro>(true).text = text;
    }

    public sealed class CM_LobbyScrollItem : CM_Item
    {
        public CM_LobbyScrollItem(IntPtr pointer) : base(pointer) { }

        public Collider2D m_slotCollider { get => Get<Collider2D>(); set => Set(value); }
    }

    public sealed class CM_InventorySlotItem : CM_Item
    {
        public CM_InventorySlotItem(IntPtr pointer) : base(pointer) { }

        public bool m_inIntro { get => Get(true); set => Set(value); }
        public SpriteRenderer m_edge { get => Get<SpriteRenderer>(); set => Set(value); }
        public Collider2D m_slotCollider { get => Get<Collider2D>(); set => Set(value); }
    }

    public sealed class CM_PlayerLobbyBar : MonoBehaviour
    {
        public CM_PlayerLobbyBar(IntPtr pointer) : base(pointer) { }

        public SNet_Player m_player { get => Get<SNet_Player>(); set => Set(value); }
        public int m_playerSlotIndex { get => Get(0); set => Set(value); }
        public GameObject m_hasPlayerRoot { get => Get<GameObject>(); set => Set(value); }
        public TextMeshPro m_nickText { get => Get<TextMeshPro>(); set => Set(value); }
        public TextMeshPro m_weaponsHeaderText { get => Get<TextMeshPro>(); set => Set(value); }
        public TextMeshPro m_boosterImplantsHeaderText { get => Get<TextMeshPro>(); set => Set(value); }
        public TextMeshPro m_statusText { get => Get<TextMeshPro>(); set => Set(value); }
        public CM_LobbyScrollItem m_clothesButton { get => Get<CM_LobbyScrollItem>(); set => Set(value); }
        public GameObject m_newClothesIcon { get => Get<GameObject>(); set => Set(value); }
        public GameObject m_boosterImplantSlotHolder { get => Get<GameObject>(); set => Set(value); }
        public CM_Item m_inviteButton { get => Get<CM_Item>(); set => Set(value); }
        public CM_Item m_permissionButton { get => Get<CM_Item>(); set => Set(value); }
        public CM_Item m_matchmakeButton { get => Get<CM_Item>(); set => Set(value); }
        public bool m_loadoutHidden { get => Get(false); set => Set(value); }
        public bool m_introDone { get => Get(false); set => Set(value); }
    }

    public class CM_PageBase : MonoBehaviour
    {
        public CM_PageBase(IntPtr pointer) : base(pointer) { }

        public static Camera Camera { get; internal set; }

        public GuiLayer m_guiLayer { get => Get<GuiLayer>(); set => Set(value); }
        public bool m_isActive { get => Get(false); set => Set(value); }
        public bool MainButtonStatus => Input.GetMouseButton(0);
        public float ScrollInput => Input.mouseScrollDelta.y;
        internal bool PopupVisible { get => Get(false); set => Set(value); }
        private bool WasDown { get => Get(false); set => Set(value); }

        // The cursor on the menu plane (z 0), through the menu camera.
        public Vector3 CursorWorldPosition
        {
            get
            {
                var camera = m_guiLayer.m_menuCamera.m_camera;
                var screen = Input.mousePosition;
                return camera.ScreenToWorldPoint(new(screen.x, screen.y, -camera.transform.position.z));
            }
        }

        private void Update() => UpdateButtonPress();

        // A fresh main-button press goes to the item whose collider holds the cursor.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateButtonPress()
        {
            bool fresh = MainButtonStatus && !WasDown;
            WasDown = MainButtonStatus;
            if (!fresh || PopupVisible) return;
            var at = CursorWorldPosition;
            foreach (var item in GetComponentsInChildren<CM_Item>())
            {
                var box = item.m_collider;
                if (box == null || !box.isActiveAndEnabled) continue;
                var b = box.bounds;
                if (Math.Abs(at.x - b.center.x) <= b.extents.x && Math.Abs(at.y - b.center.y) <= b.extents.y)
                {
                    item.OnBtnPressCallback?.Invoke(item.ID);
                    return;
                }
            }
        }
    }

    public sealed class CM_PageLoadout : CM_PageBase
    {
        public CM_PageLoadout(IntPtr pointer) : base(pointer) { }

        public Il2CppReferenceArray<CM_PlayerLobbyBar> m_playerLobbyBars { get => Get<Il2CppReferenceArray<CM_PlayerLobbyBar>>(); set => Set(value); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPageActive(bool active)
        {
            m_isActive = active;
            gameObject.SetActive(active);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPopupVisible(bool visible) => PopupVisible = visible;
    }
}

namespace SNetwork
{
    public enum SNet_CoreType { STEAM }

    public class SNet_PlatformData : Il2CppObjectBase
    {
        public SNet_PlatformData(IntPtr pointer) : base(pointer) { }
        internal SNet_PlatformData() { }
    }

    // No ping location has arrived yet (update time 0), as for a teammate Steam has not measured.
    public sealed class SNet_SteamPlayerData : SNet_PlatformData
    {
        public SNet_SteamPlayerData(IntPtr pointer) : base(pointer) { }
        internal SNet_SteamPlayerData(CSteamID id) => SteamID = id;

        public CSteamID SteamID { get; }
        public double pingLocationUpdateTime => 0;
        public SteamNetworkPingLocation_t pingLocation => null;
    }

    public sealed class SNet_Player
    {
        private readonly int slot;

        internal SNet_Player(ulong lookup, string nick, int slot, bool local, bool bot)
        {
            Lookup = lookup;
            NickName = nick;
            this.slot = slot;
            IsLocal = local;
            IsBot = bot;
            PlatformData = bot ? null : new SNet_SteamPlayerData(new CSteamID(lookup));
        }

        public ulong Lookup { get; }
        public string NickName { get; }
        public bool IsLocal { get; }
        public bool IsBot { get; }
        public SNet_PlatformData PlatformData { get; }

        // The game has no round trip for this player yet.
        public int Ping => 0;

        public int PlayerSlotIndex() => slot;
    }

    public sealed class SNet_LobbyIdentifier
    {
        public ulong ID { get; internal init; }
    }

    public sealed class SNet_Lobby
    {
        public SNet_LobbyIdentifier Identifier { get; internal init; }
    }

    public sealed class SNet_SessionHub
    {
        public uint SessionID { get; internal init; }
    }

    public sealed class SNet_PlayerSlotManager
    {
        public SNet_Player GetPlayerInSlot(int slot) => SNet.LobbyPlayers.FirstOrDefault(p => p.PlayerSlotIndex() == slot);
    }

    public static class SNet
    {
        public static SNet_Player LocalPlayer { get; internal set; }
        public static SNet_CoreType CoreType => SNet_CoreType.STEAM;
        public static bool IsInLobby => SteamLobbyFolder.LobbyId != 0;
        public static SNet_Lobby Lobby => IsInLobby ? new() { Identifier = new() { ID = SteamLobbyFolder.LobbyId } } : null;
        public static SNet_SessionHub SessionHub => IsInLobby ? new() { SessionID = SteamLobbyFolder.SessionId } : null;
        public static List<SNet_Player> LobbyPlayers { get; internal set; } = new();
        public static SNet_PlayerSlotManager Slots { get; } = new();
    }

    public static class SNet_Core_STEAM
    {
        // The game's own messages go to a member over Steam P2P on channel 0.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SendBytes(Il2CppStructArray<byte> bytes, SNet_Player target) =>
            SteamNetworking.SendP2PPacket(new CSteamID(target.Lookup), bytes, (uint)bytes.Length, EP2PSend.k_EP2PSendUnreliableNoDelay, 0);
    }

    public static class SNet_Replication
    {
        // Where the game's replication takes an arrived message; the stand-in game has no state to
        // replicate, so the message ends here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RecieveBytes(Il2CppStructArray<byte> bytes, uint size, ulong messagerID) { }
    }
}
