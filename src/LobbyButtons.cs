/*
 * Keeps one extra button beside each occupied lobby seat on the loadout page. Each button is
 * cloned from a native seat button, placed near that seat's cosmetics or gear controls without
 * overlapping them, and passes the seat's player ID to the chosen callback when pressed. Update
 * must be called repeatedly with the current page. Each call rebuilds a per-seat snapshot, reuses
 * buttons whose bar, root and player are unchanged, rebuilds the others and retires buttons for
 * seats that no longer qualify. Clear drops everything and also runs when the page changes or
 * reconciliation throws, and CompareRect reads back where a button ended up.
 */
using System.Runtime.InteropServices;
using CellMenu;
using Il2CppInterop.Runtime;
using SNetwork;
using Steamworks;
using TMPro;
using UnityEngine;

namespace TeamModVersions;

internal sealed class LobbyButtons
{
    /// <summary>
    /// Buttons keyed by bar index in the page's m_playerLobbyBars array.
    /// </summary>
    private readonly Dictionary<int, Entry> entries = new();
    /// <summary>
    /// Last live cosmetics anchor per native bar pointer, used while that bar's cosmetics button is
    /// hidden; bars absent from a Reconcile pass lose their entry.
    /// </summary>
    private readonly Dictionary<nint, Memory> remembered = new();
    private CM_PageLoadout? owner;
    private Action<ulong>? select;
    /// <summary>
    /// Shared one-unit white sprite behind every plate; Build creates it lazily and only Clear
    /// destroys it.
    /// </summary>
    private Sprite? square;
    /// <summary>
    /// The button placed for the local player's seat in the last Reconcile, or null.
    /// </summary>
    private Entry? localChip;

    /// <summary>
    /// Returns false, with null owner, default bounds and zero z, when no active button exists.
    /// With bot false it reports the button for column in the button's own local space, and only if
    /// that button was built for the given bar. With bot true it reports the local player's button,
    /// adding the button's local position so the rect and z are in its parent's space, and names
    /// the given bar's player root as owner.
    /// </summary>
    internal bool CompareRect(int column, CM_PlayerLobbyBar bar, bool bot,
        out Transform? owner, out Rect bounds, out float z)
    {
        owner = null;
        bounds = default;
        z = 0;
        var entry = bot ? localChip : entries.GetValueOrDefault(column);
        if (entry == null || entry.Rect == null || !entry.Rect.gameObject.activeInHierarchy)
            return false;
        bounds = entry.Rect.rect;
        if (!bot)
        {
            if (entry.Bar != bar) return false;
            owner = entry.Rect;
            return true;
        }
        var root = bar.m_hasPlayerRoot;
        if (root == null || !root.activeInHierarchy) return false;
        var local = entry.Rect.localPosition;
        owner = root.transform;
        bounds = new(bounds.x + local.x, bounds.y + local.y,
            bounds.width, bounds.height);
        z = local.z;
        return true;
    }

    internal void Update(CM_PageLoadout page, Action<ulong> choose)
    {
        // A different page means the existing buttons live in another page's hierarchy, so they
        // are discarded first.
        if (owner != page) Clear();
        if (page == null || !page.m_isActive || !page.gameObject.activeInHierarchy ||
            page.m_playerLobbyBars == null)
        {
            Clear();
            return;
        }
        owner = page;
        select = choose;
        // On any exception every button is cleared before rethrowing, so no half-updated set
        // remains.
        try { Reconcile(page); }
        catch { Clear(); throw; }
    }

    internal void Clear()
    {
        select = null;
        owner = null;
        localChip = null;
        foreach (var entry in entries.Values) Retire(entry.Item);
        entries.Clear();
        remembered.Clear();
        // The sprite is shared by every plate, so it is destroyed only here, after all items are
        // retired.
        if (square != null) UnityEngine.Object.Destroy(square);
        square = null;
    }

    // Deactivate and unhook before destroying so no press reaches a retired button.
    private static void Retire(CM_Item item)
    {
        if (item == null) return;
        item.gameObject.SetActive(false);
        item.OnBtnPressCallback = null;
        UnityEngine.Object.Destroy(item.gameObject);
    }

    // The local seat prefers the Steam ID; every other seat uses its lookup.
    private static ulong Player(CM_PlayerLobbyBar bar)
    {
        SNet_Player? seat = bar.m_player;
        if (seat == null || seat.IsBot) return 0;
        if (seat.IsLocal)
        {
            var steam = SteamUser.GetSteamID().m_SteamID;
            if (steam != 0) return steam;
        }
        return seat.Lookup;
    }

    /// <summary>
    /// Runs from a button's press callback, with slot and expected captured by Build. Every check
    /// must pass or the press is ignored. The slot must still hold that same entry object, so an
    /// old callback from a replaced button does nothing. The page must be active, and the bar at
    /// slot must still have the same root and player ID.
    /// </summary>
    private void Press(int slot, Entry expected)
    {
        if (!entries.TryGetValue(slot, out var entry) || !ReferenceEquals(entry, expected) ||
            owner == null || !owner.m_isActive || entry.Item == null ||
            !entry.Item.gameObject.activeInHierarchy)
            return;
        var bars = owner.m_playerLobbyBars;
        if (bars == null || slot >= bars.Length) return;
        var bar = bars[slot];
        if (bar == null || bar != entry.Bar || bar.m_hasPlayerRoot == null ||
            bar.m_hasPlayerRoot.transform != entry.Parent || Player(bar) != entry.Player)
            return;
        // A seat with a hidden loadout still counts while it visibly shows something, mirroring
        // the test Reconcile uses before giving the seat a player.
        if (bar.m_loadoutHidden && !Drawn(bar, bar.m_hasPlayerRoot.transform)) return;
        select?.Invoke(entry.Player);
    }

    /// <summary>
    /// Works in two passes. The first turns each bar into a Seat and collects world-space bounds of
    /// controls to avoid. The second asks ButtonLayout for a box per seat, clips it to neighbouring
    /// seats and the screen, then creates or moves the button. Each placed plate joins the
    /// obstacles, so later seats in bar order avoid earlier buttons.
    /// </summary>
    private void Reconcile(CM_PageLoadout page)
    {
        var bars = page.m_playerLobbyBars;
        var seats = new Seat[bars.Length];
        var obstacles = new List<Bounds>();
        Anchor? self = null;
        var seen = new HashSet<nint>();
        for (var index = 0; index < bars.Length; index++)
        {
            var bar = bars[index];
            if (bar == null || bar.m_hasPlayerRoot == null) continue;
            var parent = bar.m_hasPlayerRoot.transform;
            var clothes = ReadAnchor(parent, bar.m_clothesButton);
            var gear = Gear(parent, bar, obstacles);
            var drawn = clothes != null || gear.Length != 0 || NameDrawn(bar);
            var player = parent.gameObject.activeInHierarchy &&
                (!bar.m_loadoutHidden || drawn) ? Player(bar) : 0;
            var local = player != 0 && bar.m_player.IsLocal;
            var remembered = Remember(bar, parent, clothes, seen);
            seats[index] = new(bar, parent, player, local, clothes, remembered, gear);
            // The local seat's anchor is offered to every seat as a fallback reference box.
            if (local) self = clothes ?? remembered;
            if (bar.m_clothesButton != null) Protect(bar.m_clothesButton.transform, obstacles);
            if (bar.m_boosterImplantSlotHolder != null)
                Protect(bar.m_boosterImplantSlotHolder.transform, obstacles);
            if (bar.m_newClothesIcon != null) Protect(bar.m_newClothesIcon.transform, obstacles);
            // Looked up by name per index; when absent, Protect ignores the null.
            Protect(parent.Find($"UI_ModListButton_{index}"), obstacles);
            AddLabel(bar.m_nickText, obstacles);
            AddLabel(bar.m_weaponsHeaderText, obstacles);
            AddLabel(bar.m_boosterImplantsHeaderText, obstacles);
            AddLabel(bar.m_statusText, obstacles);
        }
        // Drops memory for bars not seen in this pass, so stored anchors never outlive the bars on
        // the page.
        foreach (var key in new List<nint>(remembered.Keys)
            .FindAll(k => !seen.Contains(k)))
            remembered.Remove(key);
        var camera = page.m_guiLayer?.m_menuCamera?.m_camera;
        var keep = new HashSet<int>();
        var owners = new HashSet<ulong>();
        var taken = new List<ButtonBox>(obstacles.Count);
        localChip = null;
        var measured = new List<ButtonBox>(8);
        for (var index = 0; index < seats.Length; index++)
        {
            var seat = seats[index];
            // Skips seats without a player, bars with no native button to clone, and players who
            // already got a button, so each player gets at most one.
            if (seat is not { Player: not 0 } || Template(seat.Bar) == null ||
                owners.Contains(seat.Player)) continue;
            measured.Clear();
            // Gear boxes are offered to the layout only once the bar's intro is done or its
            // loadout is hidden.
            if (seat.Bar.m_loadoutHidden || seat.Bar.m_introDone)
                foreach (var anchor in seat.Gear) measured.Add(anchor.Box);
            var requested = ButtonLayout.Anchor(seat.Local, seat.Clothes?.Box,
                seat.Remembered?.Box, measured, self?.Box);
            if (requested is not { } box) continue;
            // When neither of this seat's own anchors exists and the local seat's box was chosen,
            // its depth is taken from that anchor too.
            var captured = seat.Clothes is null && seat.Remembered is null &&
                self is { } mine && mine.Box == box
                    ? mine.Z
                    : Depth(seat, box);
            var parent = seat.Parent;
            var worldToLocal = parent.worldToLocalMatrix;
            taken.Clear();
            // Obstacles are reprojected for every seat because each seat has its own root space.
            foreach (var bounds in obstacles) taken.Add(Project(bounds, worldToLocal));
            // Distance to the nearest other seat on each side.
            var rightGap = float.PositiveInfinity;
            var leftGap = float.PositiveInfinity;
            foreach (var other in seats)
            {
                if (other is null || other.Parent == parent) continue;
                var sideways = parent.InverseTransformPoint(other.Parent.position).x;
                // The ±1 band ignores seats level with this one.
                if (sideways > 1) rightGap = Math.Min(rightGap, sideways);
                if (sideways < -1) leftGap = Math.Min(leftGap, -sideways);
            }
            // The right limit is the box's left edge plus the gap to the nearest seat on the
            // right, or on the left when none is to the right. Example: Left 10 and a seat 120 to
            // the right give 130 minus ButtonLayout.Gap; with no other seat the limit stays
            // infinite until the screen clips it.
            float right = box.Left + (float.IsFinite(rightGap) ? rightGap : leftGap) - ButtonLayout.Gap;
            if (camera != null)
            {
                // Skip seats off screen and clip to the screen's right edge.
                var screen = camera.WorldToViewportPoint(parent.TransformPoint(
                    new(box.Right, box.Bottom, captured)));
                // A seat behind the camera or outside the viewport vertically is skipped, so its
                // existing button is retired at the end.
                if (screen.z <= 0 || screen.y < 0 || screen.y >= 1) continue;
                var edge = camera.ViewportToWorldPoint(new(1, screen.y, screen.z));
                // The viewport's right edge at the same height and depth is mapped back to the
                // seat's local x.
                right = Math.Min(right, parent.InverseTransformPoint(edge).x - ButtonLayout.Gap);
            }
            var place = ButtonLayout.Place(seat.Player, seat.Local, box, null, right, taken);
            if (place is not { } rect) continue;
            // An existing button is reused only if it still exists and was built for this same
            // bar, root and player; otherwise it is retired and rebuilt.
            if (!entries.TryGetValue(index, out var entry) || entry.Item == null ||
                entry.Bar != seat.Bar || entry.Parent != parent || entry.Player != rect.Player)
            {
                if (entry != null) Retire(entry.Item);
                entries[index] = entry = Build(page, index, seat);
            }
            Apply(entry, rect.Rect, captured);
            if (seat.Local) localChip = entry;
            // The plate's bounds now block seats placed after this one.
            obstacles.Add(entry.Plate.bounds);
            keep.Add(index);
            owners.Add(rect.Player);
        }
        // Every index not placed this pass loses its button; ToArray avoids changing the
        // dictionary while enumerating it.
        foreach (var index in entries.Keys.Where(i => !keep.Contains(i)).ToArray())
        {
            Retire(entries[index].Item);
            entries.Remove(index);
        }
    }

    /// <summary>
    /// A live cosmetics anchor is stored and returned. Without one, the stored anchor is returned
    /// only if it was recorded under the same root and screen size, since either change would make
    /// a stored local box stale. A zero pointer gives no memory at all.
    /// </summary>
    private Anchor? Remember(CM_PlayerLobbyBar bar, Transform parent, Anchor? clothes,
        HashSet<nint> seen)
    {
        nint key = bar.Pointer;
        if (key == nint.Zero) return clothes;
        seen.Add(key);
        if (clothes is { } live)
        {
            remembered[key] = new(parent.Pointer, Screen.width, Screen.height, live);
            return live;
        }
        return remembered.TryGetValue(key, out var kept) &&
            kept.Root == parent.Pointer &&
            kept.ScreenW == Screen.width && kept.ScreenH == Screen.height
                ? kept.Box : null;
    }

    /// <summary>
    /// Every slot is recorded as an obstacle, but only slots out of their intro are returned as
    /// anchors, and only when Measure succeeds.
    /// </summary>
    private static Anchor[] Gear(Transform parent, CM_PlayerLobbyBar bar,
        List<Bounds> obstacles)
    {
        var slots = bar.GetComponentsInChildren<CM_InventorySlotItem>();
        var gear = new List<Anchor>(slots.Length);
        foreach (var slot in slots)
        {
            if (slot == null) continue;
            // The slot occupies room even while its gear is still in the intro.
            Protect(slot.transform, obstacles);
            if (!slot.m_inIntro && Measure(parent, slot) is { } anchor) gear.Add(anchor);
        }
        return gear.ToArray();
    }

    /// <summary>
    /// Prefers the visible edge renderer's world bounds, taking depth from its world centre.
    /// Otherwise it uses a box collider with positive size, then the slot's rect. Fallback boxes
    /// are built in the owning transform's space and mapped through parent.worldToLocal times
    /// owner.localToWorld, so every result is in parent space.
    /// </summary>
    private static Anchor? Measure(Transform parent, CM_InventorySlotItem slot)
    {
        Transform? owned = null;
        Bounds local = default;
        var frame = slot.m_edge;
        if (frame != null && frame.enabled && frame.gameObject.activeInHierarchy)
        {
            var world = frame.bounds;
            var bounds = Project(world, parent.worldToLocalMatrix);
            if (bounds.Valid)
                return new(bounds,
                    parent.InverseTransformPoint(world.center).z);
        }
        // Unlike ReadAnchor, this accepts a collider even when it is disabled.
        var collider = slot.m_slotCollider?.TryCast<BoxCollider2D>() ?? slot.m_collider;
        if (collider != null && collider.size.x > 0 && collider.size.y > 0)
        {
            owned = collider.transform;
            local = new(collider.offset, collider.size);
        }
        else
        {
            var rect = slot.RectTrans;
            if (rect == null) return null;
            owned = rect;
            local = new(rect.rect.center, rect.rect.size);
        }
        if (owned == null) return null;
        var worldToLocal = parent.worldToLocalMatrix;
        var matrix = worldToLocal * owned.localToWorldMatrix;
        var box = Project(local, matrix);
        return box.Valid ? new(box, matrix.MultiplyPoint3x4(local.center).z) : null;
    }

    /// <summary>
    /// True when the root is active and the seat has a measurable cosmetics button, a visible name
    /// or any gear out of its intro.
    /// </summary>
    private static bool Drawn(CM_PlayerLobbyBar bar, Transform parent)
    {
        return parent.gameObject.activeInHierarchy && (
            ReadAnchor(parent, bar.m_clothesButton) != null ||
            NameDrawn(bar) || AnyGear(bar));
    }

    private static bool AnyGear(CM_PlayerLobbyBar bar)
    {
        foreach (var slot in bar.GetComponentsInChildren<CM_InventorySlotItem>())
            if (slot != null && !slot.m_inIntro) return true;
        return false;
    }

    private static bool NameDrawn(CM_PlayerLobbyBar bar) =>
        bar.m_nickText != null && bar.m_nickText.isActiveAndEnabled;

    // Depth of whichever measured anchor produced the box; zero if none did.
    private static float Depth(Seat seat, ButtonBox anchor)
    {
        if (seat.Clothes is { } clothes && clothes.Box == anchor) return clothes.Z;
        if (seat.Remembered is { } mark && mark.Box == anchor) return mark.Z;
        // Gear matches on its left and bottom edges only, not the full box.
        foreach (var gear in seat.Gear)
            if (gear.Box.Left == anchor.Left && gear.Box.Bottom == anchor.Bottom) return gear.Z;
        return 0;
    }

    /// <summary>
    /// The first non-null of these native buttons is cloned; with none, the seat gets no button.
    /// </summary>
    private static CM_Item? Template(CM_PlayerLobbyBar bar) =>
        bar.m_inviteButton ?? bar.m_permissionButton ?? bar.m_matchmakeButton;

    // Measure the cosmetics button from its collider, or its rect when it has none.
    private static Anchor? ReadAnchor(Transform parent, CM_LobbyScrollItem? clothes)
    {
        if (clothes == null || !clothes.gameObject.activeInHierarchy) return null;
        var collider = clothes.m_slotCollider?.TryCast<BoxCollider2D>() ?? clothes.m_collider;
        Transform owned;
        Bounds local;
        // The collider must be active and enabled with positive size; otherwise the rect is
        // measured.
        if (collider != null && collider.isActiveAndEnabled &&
            collider.size.x > 0 && collider.size.y > 0)
        {
            owned = collider.transform;
            local = new(collider.offset, collider.size);
        }
        else
        {
            var rect = clothes.RectTrans;
            if (rect == null) return null;
            owned = rect;
            local = new(rect.rect.center, rect.rect.size);
        }
        var matrix = parent.worldToLocalMatrix * owned.localToWorldMatrix;
        var box = Project(local, matrix);
        return box.Valid ? new(box, matrix.MultiplyPoint3x4(local.center).z) : null;
    }

    // Transform the bounds' centre and radii, giving the axis-aligned box that
    // encloses them in the target space.
    private static ButtonBox Project(Bounds b, Matrix4x4 m)
    {
        var center = m.MultiplyPoint3x4(b.center);
        var radius = b.extents;
        // Each half-extent of the result is the absolute matrix row applied to the source radii.
        // Example: radii (2, 1, 0) under a 90° rotation (m00 0, m01 −1, m10 1, m11 0) give
        // half-width 1 and half-height 2, a 2 by 4 box around the moved centre.
        var width = Math.Abs(m.m00 * radius.x) + Math.Abs(m.m01 * radius.y) +
            Math.Abs(m.m02 * radius.z);
        var height = Math.Abs(m.m10 * radius.x) + Math.Abs(m.m11 * radius.y) +
            Math.Abs(m.m12 * radius.z);
        return new(center.x - width, center.y - height,
            center.x + width, center.y + height);
    }

    // Record every enabled collider and renderer under an active control.
    private static void Protect(Transform? control, List<Bounds> obstacles)
    {
        // Inactive controls add nothing, and disabled components under an active one are skipped
        // one by one.
        if (control == null || !control.gameObject.activeInHierarchy) return;
        foreach (var collider in control.GetComponentsInChildren<Collider2D>())
            if (collider.enabled) obstacles.Add(collider.bounds);
        foreach (var renderer in control.GetComponentsInChildren<Renderer>())
            if (renderer.enabled) obstacles.Add(renderer.bounds);
    }

    private static void AddLabel(TextMeshPro? label, List<Bounds> obstacles)
    {
        // A label counts as an obstacle only while its renderer is drawing.
        if (label != null && label.isActiveAndEnabled && label.renderer.enabled)
            obstacles.Add(label.renderer.bounds);
    }

    // Clone a native button, then keep only its label, one collider and a plate.
    private Entry Build(CM_PageLoadout page, int slot, Seat seat)
    {
        // Reconcile checks Template before calling Build, so this throw is reached only if that
        // check no longer holds.
        var template = Template(seat.Bar) ??
            throw new InvalidOperationException("Lobby bar without a native button template");
        var item = page.m_guiLayer.AddRectComp(template.gameObject,
            GuiAnchor.MiddleCenter, Vector2.zero, seat.Parent)
            .Cast<CM_Item>();
        try
        {
            // Kept inactive until Apply sizes and places it, so it never shows at the template's
            // geometry.
            item.gameObject.SetActive(false);
            item.name = $"TeamModVersions_Compare_{slot}";
            // Offset by slot so each seat's clone has its own ID.
            item.ID = 23_870_194 + slot;
            item.m_onBtnPress = new();
            // Hover behaviour inherited from the template is removed.
            item.OnBtnHoverChanged = null!;
            item.m_showOnHover = null!;
            item.m_alphaTextOnHover = item.m_alphaSpriteOnHover =
                item.m_clickBlink = false;
            var rect = item.RectTrans;
            rect.anchorMin = rect.anchorMax = rect.pivot = new(.5f, .5f);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;

            var label = item.GetComponent<TextMeshPro>() ??
                item.GetComponentInChildren<TextMeshPro>(true) ??
                throw new InvalidOperationException("Invite template missing TMP label");
            // A label found on a child is moved directly under the button and stretched to fill
            // it, so it follows sizeDelta.
            if (label.transform != rect)
            {
                var moved = label.rectTransform;
                moved.SetParent(rect, false);
                moved.anchorMin = Vector2.zero;
                moved.anchorMax = Vector2.one;
                moved.offsetMin = moved.offsetMax = Vector2.zero;
                moved.localRotation = Quaternion.identity;
                moved.localScale = Vector3.one;
                moved.gameObject.SetActive(true);
            }

            var hit = item.GetComponent<BoxCollider2D>() ?? item.gameObject.AddComponent<BoxCollider2D>();
            // Exactly one collider stays enabled, the one Apply sizes, and only the label's
            // renderer stays on, hiding the template's graphics.
            foreach (var collider in item.GetComponentsInChildren<Collider2D>(true)) collider.enabled = collider == hit;
            foreach (var sprite in item.GetComponentsInChildren<Renderer>(true)) sprite.enabled = sprite == label.renderer;
            item.m_collider = hit;
            hit.autoTiling = false;
            hit.edgeRadius = 0;
            hit.offset = Vector2.zero;
            item.SetText(ButtonLayout.Caption);
            label.text = ButtonLayout.Caption;
            label.color = new Color32(255, 212, 76, 255);
            label.fontStyle = FontStyles.Bold;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Truncate;
            label.enableAutoSizing = true;
            label.fontSizeMin = 1;
            label.fontSizeMax = 240;
            label.margin = new(3, 1, 3, 1);
            label.alignment = TextAlignmentOptions.Center;

            var plateObject = new GameObject("ComparePlate");
            plateObject.transform.SetParent(rect, false);
            plateObject.layer = item.gameObject.layer;
            var plate = plateObject.AddComponent<SpriteRenderer>();
            // One pixel at one pixel per unit makes a one-unit square, so Apply sizes the plate
            // just by scaling it to the box.
            if (square == null)
                square = Sprite.Create(Texture2D.whiteTexture, new(0, 0, 1, 1),
                    new(.5f, .5f), 1, 0, SpriteMeshType.FullRect);
            plate.sprite = square;
            plate.color = new Color32(43, 45, 47, 255);
            plate.sortingLayerID = label.renderer.sortingLayerID;
            plate.sortingOrder = label.renderer.sortingOrder;
            // Same sorting layer and one order higher keeps the text drawn above the plate.
            label.renderer.sortingOrder = plate.sortingOrder + 1;
            var entry = new Entry(seat.Bar, seat.Parent, seat.Player, item, rect, hit, plate);
            // Captures slot and this entry so Press can tell whether the button is still current.
            item.OnBtnPressCallback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>
                ((Action<int>)(_ => Press(slot, entry)));
            return entry;
        }
        catch { Retire(item); throw; }
    }

    /// <summary>
    /// The box is in the seat root's local space, and the button is centred on it at depth z with
    /// matching plate scale and collider size. Example: Left 10, Bottom 4 and a 30 by 8 box give
    /// local position (25, 8, z).
    /// </summary>
    private static void Apply(Entry entry, ButtonBox b, float z)
    {
        var size = new Vector2(b.Width, b.Height);
        entry.Rect.sizeDelta = size;
        entry.Rect.localPosition = new(b.Left + size.x / 2, b.Bottom + size.y / 2, z);
        entry.Plate.transform.localScale = new(size.x, size.y, 1);
        entry.Hit.size = size;
        // The first Apply after Build makes the button visible.
        if (!entry.Item.gameObject.activeSelf)
            entry.Item.gameObject.SetActive(true);
    }

    /// <summary>
    /// What a button was built for; Reconcile and Press compare these against the current bar to
    /// detect stale buttons.
    /// </summary>
    private sealed record Entry(CM_PlayerLobbyBar Bar, Transform Parent, ulong Player,
        CM_Item Item, RectTransform Rect, BoxCollider2D Hit, SpriteRenderer Plate);
    /// <summary>
    /// A box in a seat root's local space plus the local depth of whatever was measured.
    /// </summary>
    private readonly record struct Anchor(ButtonBox Box, float Z);
    /// <summary>
    /// One bar's snapshot for a Reconcile pass; Player is zero for a seat that gets no button.
    /// </summary>
    private sealed record Seat(CM_PlayerLobbyBar Bar, Transform Parent, ulong Player, bool Local,
        Anchor? Clothes, Anchor? Remembered, Anchor[] Gear);
    /// <summary>
    /// Root is the native pointer of the player root at the time the anchor was stored.
    /// </summary>
    private sealed record Memory(nint Root, int ScreenW, int ScreenH, Anchor Box);
}
