/*
 * Tracks one lobby loadout page. While that page is active, it places per-player lobby buttons,
 * rebuilds a mod-version table from LobbyInventory at most once a second, and draws that table as
 * a centred IMGUI panel with its own pointer, scroll rail and close button. Outside hooks drive it
 * through SetPage, SetPopupVisible, SuppressLobbyPress and Shutdown. Update samples the mouse and
 * the data, LateUpdate refreshes the network HUD and buttons, and OnGUI handles keys and painting.
 * The fields open, selected, scroll, the next/nextHud deadlines and ownedPress carry state between
 * these callbacks. Most failure paths log a warning once per failure streak, tracked by a bool
 * flag that a later success clears.
 */
using System.Runtime.CompilerServices;
using CellMenu;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using Steamworks;
using TMPro;
using UnityEngine;

namespace TeamModVersions;

public sealed class TeamVersionsDriver : MonoBehaviour
{
	/// <summary>关闭按钮，用局部像素固定。</summary>
	private const float CloseWidth = 64f;
	private const float CloseHeight = 29f;
	/// <summary>
	/// With the 18px right margin and 64px width, the button's left edge sits at panelWidth - 82; a
	/// 1180px panel puts it at x 1098, y 13.
	/// </summary>
	private const float CloseMarginRight = 18f;
	private const float CloseMarginTop = 13f;

	/// <summary>
	/// These helpers are created with the driver and never replaced; Shutdown resets inventory and
	/// network and clears hud and buttons.
	/// </summary>
	private readonly LobbyInventory inventory = new();
	private readonly DriverLifetime lifetime = new();
	private readonly LobbyButtons buttons = new();
	private readonly TeamNetwork network = new();
	private readonly LobbyNetworkHud hud = new();

	/// <summary>
	/// page is the loadout page being tracked; popupPage is the page a popup currently covers, and
	/// LoadoutVisible reports false while the two are the same.
	/// </summary>
	private CM_PageLoadout? page;
	/// <summary>
	/// Filled once by PlaceButton, so buttons.Update receives the same Toggle delegate instance on
	/// every call.
	/// </summary>
	private Action<ulong>? choose;
	private CM_PageLoadout? popupPage;
	/// <summary>
	/// Id of the player whose column is marked in the header; 0 means none, and Toggle ignores 0.
	/// </summary>
	private ulong selected;
	private PlayerColumn[] columns = Array.Empty<PlayerColumn>();
	private PanelModel model = PanelModel.Blank;
	/// <summary>
	/// Coloured name runs read from the lobby bars by ResolveNames; headerRuns is indexed like
	/// columns was at that moment, and Table resolves names itself for any index past its end.
	/// </summary>
	private Dictionary<ulong, NameRun[]> headerNames = new();
	private NameRun[][] headerRuns = Array.Empty<NameRun[]>();
	private bool networkError;
	private Camera? fallbackCamera;
	/// <summary>
	/// Set once Camera.main has been looked up, so the lookup happens once until SetPage clears it.
	/// </summary>
	private bool cameraChecked;
	private PressSource pressSource;
	private readonly ClosePressGate closePress = new();
	private readonly WheelRouter wheel = new();
	private readonly RailDrag railDrag = new();
	private readonly ClosePressGate panelPress = new();
	/// <summary>
	/// A press that began on the panel, its rail or its close button; it stays armed after the
	/// panel closes so the lobby does not receive the rest of that press.
	/// </summary>
	private PressOwnership ownedPress;
	private bool nameError;
	/// <summary>
	/// Deadlines in realtimeSinceStartup seconds; setting either to 0 makes the next Update or
	/// LateUpdate do its throttled work at once.
	/// </summary>
	private float next;
	private float nextHud;
	private bool active;
	private bool open;
	private bool syncError;
	private bool uiError;
	private bool matches;
	private bool confirmed;
	/// <summary>
	/// Null means follow Plugin.ShowMatches; the F key stores an explicit value for the rest of the
	/// session.
	/// </summary>
	private bool? sessionMatches;
	private Vector2 scroll;
	/// <summary>
	/// Last frame handled by HandleMouse and by the wheel step; -1 lets the next call through, so a
	/// second call in the same frame does not process the same input twice.
	/// </summary>
	private int inputFrame = -1;
	private int wheelFrame = -1;
	/// <summary>
	/// Cursor position in IMGUI coordinates; invalid samples carry a reason string that is used
	/// only for display and logging.
	/// </summary>
	private CursorSample cursor = CursorSample.Invalid("未采样");
	private Font? font;
	/// <summary>
	/// Ensures CreateReadableFont is attempted at most once, even when it throws.
	/// </summary>
	private bool fontTried;
	private GUIStyle? text;
	private GUIStyle? heading;
	private GUIStyle? nameRun;
	private GUIStyle? bright;
	private GUIStyle? highlight;
	private GUIStyle? muted;
	private GUIStyle? closeStyle;
	private ulong headerLocalId;
	private bool panelHeld;
	/// <summary>
	/// Button state that was recorded for inputFrame.
	/// </summary>
	private bool frameDown;
	/// <summary>
	/// Time and count of the last LogInput message, used for its rate limit.
	/// </summary>
	private double inputLogAt;
	private int inputLogs;
	private bool cursorError;
	private bool buttonError;
	private bool scrollError;
	private bool inputError;
	/// <summary>按顺序尝试的系统中文字体族。</summary>
	private static readonly string[] ReadableFonts =
	{
		"Microsoft YaHei UI", "Microsoft YaHei",
		"Source Han Sans SC", "Noto Sans CJK SC", "DengXian", "SimHei"
	};
	/// <summary>
	/// Shared yellow for the top strip, selection marker, close text highlight, rail thumb and
	/// pointer.
	/// </summary>
	internal static readonly Color Accent = new(0.98f, 0.80f, 0.25f);

	/// <summary>
	/// Il2CppInterop-registered MonoBehaviours need this IntPtr constructor so the runtime can wrap
	/// the native object.
	/// </summary>
	public TeamVersionsDriver(IntPtr pointer)
		: base(pointer)
	{
	}

	[HideFromIl2Cpp]
	internal void EnableMouseActions()
	{
		// Only forwards to lifetime; TryButton, HandleMouse and Table read lifetime.MouseActions
		// to decide whether clicks count.
		lifetime.EnableMouseActions();
	}

	[HideFromIl2Cpp]
	internal void SetPage(CM_PageLoadout target, bool value)
	{
		// Calls after shutdown are ignored.
		if (!lifetime.Running) return;
		// A deactivate for a page other than the tracked one is ignored, so a stale page hiding
		// cannot tear down the current one.
		if (!value && page != target) return;
		// No change in page or activity keeps the open panel and its scroll as they are.
		if (page == target && active == value) return;
		// Switching pages or deactivating drops the panel, buttons, HUD, cached camera and
		// selection. Re-activating the same page skips this block and only sets active: page ==
		// target and value is true.
		if (page != target || !value)
		{
			Close();
			ownedPress.Clear();
			RemoveButton();
			hud.Clear();
			fallbackCamera = null;
			cameraChecked = false;
			selected = 0UL;
		}

		page = target;
		active = value;
		// Input state is cleared and both deadlines zeroed, so the next frame samples data and
		// places buttons immediately.
		ResetInput();
		nextHud = 0f;
		next = 0f;
	}

	[HideFromIl2Cpp]
	internal void SetPopupVisible(CM_PageLoadout target, bool visible)
	{
		if (!lifetime.Running) return;
		// A hide event clears popupPage only when it names the page that showed the popup.
		if (visible)
		{
			popupPage = target;
		}
		else if (popupPage == target)
		{
			popupPage = null;
		}

		// A popup on a different page leaves this driver's UI alone.
		if (page != target) return;
		nextHud = 0f;
		// A popup closes the panel and removes buttons and HUD. LoadoutVisible is false while the
		// popup is up, so LateUpdate does not rebuild them; the zeroed nextHud makes them return
		// at once when it hides.
		if (visible)
		{
			Close();
			ownedPress.Clear();
			RemoveButton();
			hud.Clear();
		}

		next = 0f;
	}

	[HideFromIl2Cpp]
	internal void Shutdown()
	{
		// Teardown runs only when BeginShutdown returns true; disabling the component stops Unity
		// from calling Update, LateUpdate and OnGUI on it.
		if (!lifetime.BeginShutdown()) return;
		enabled = false;
		active = false;
		// Withdraw and network reset are guarded separately, so a failure in either still lets the
		// rest of teardown run.
		try
		{
			inventory.Withdraw();
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogDebug(ex.Message);
		}
		inventory.Reset();
		try
		{
			network.Reset();
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogDebug(ex.Message);
		}
		hud.Clear();
		Close();
		ownedPress.Clear();
		RemoveButton();
		// The font was created by this driver, so it is destroyed here rather than left to the
		// engine.
		if (font != null) Destroy(font);
	}

	[HideFromIl2Cpp]
	private void RemoveButton()
	{
		buttons.Clear();
	}

	[HideFromIl2Cpp]
	private void Close()
	{
		// If the panel or rail still holds a press when the panel closes, ownedPress is armed so
		// the remainder of that press stays away from the lobby.
		if (panelHeld || railDrag.Held)
			ownedPress.Arm(Time.realtimeSinceStartup);
		open = false;
		ResetInput();
	}

	private void Update()
	{
		if (!lifetime.Running) return;
		// Mouse handling runs first, so the cursor and press state are current before anything
		// else this frame.
		if (active && page != null)
		{
			try
			{
				HandleMouse(page);
				inputError = false;
			}
			catch (Exception ex)
			{
				// On failure all press state is dropped; the warning is logged once until a
				// successful call clears inputError.
				ResetInput();
				ownedPress.Clear();
				if (!inputError)
					Plugin.Logger.LogWarning(
						$"读取大厅光标 / 主按键失败，鼠标点「关闭」暂不可用（Esc 仍可关）：{ex}");
				inputError = true;
			}
		}
		float now = Time.realtimeSinceStartup;
		bool visible = LoadoutVisible();
		// The network helper ticks every frame and is told whether the loadout page is visible;
		// the code below runs at most once a second.
		network.Tick(now, visible);
		if (now < next) return;
		next = now + 1f;
		try
		{
			var fresh = inventory.Sample(now);
			// The F-key override wins when set; otherwise the config value is used.
			bool session = sessionMatches ?? Plugin.ShowMatches.Value;
			bool roster = inventory.RosterConfirmed;
			// The model is rebuilt only when something changed. If the new sample matches columns
			// element by element and neither flag changed, the existing model and its scroll
			// extent stay; syncError forces a rebuild after a failure.
			if (syncError || session != matches || roster != confirmed || !columns.SequenceEqual(fresh))
			{
				model = PanelModel.Create(fresh, session, roster, inventory.Notice);
				columns = fresh;
				matches = session;
				confirmed = roster;
			}
			syncError = false;
		}
		catch (Exception ex)
		{
			if (!syncError)
				Plugin.Logger.LogWarning($"刷新大厅模组清单失败：{ex}");
			syncError = true;
			// After a failure the columns are emptied, so the next successful sample differs and
			// rebuilds the model.
			columns = Array.Empty<PlayerColumn>();
			model = PanelModel.Failure();
		}
		// Names are read from the lobby bars only while the panel is open on a visible page, at
		// the same one-second pace.
		if (visible && page != null && open)
		{
			try
			{
				ResolveNames(page);
				nameError = false;
			}
			catch (Exception ex)
			{
				if (!nameError)
					Plugin.Logger.LogWarning($"读取大厅玩家名失败，表头回退到昵称原文：{ex}");
				nameError = true;
				// Empty name tables make Table resolve each header from column.Name instead.
				headerNames = new Dictionary<ulong, NameRun[]>();
				headerRuns = Array.Empty<NameRun[]>();
			}
		}
	}

	private void LateUpdate()
	{
		if (!lifetime.Running || page == null || !LoadoutVisible()) return;
		float now = Time.realtimeSinceStartup;
		// Throttled work (button placement) runs at most every 0.5 s, measured in real time.
		bool throttle = now >= nextHud;
		if (throttle) nextHud = now + 0.5f;
		bool topology;
		try
		{
			// 装备栏拓扑一变就当场重建按钮，不等 0.5s 节流。
			topology = hud.Refresh(page, network, throttle);
			networkError = false;
		}
		catch (Exception ex)
		{
			// On a HUD failure the HUD is cleared, and button placement and Present are skipped
			// for this frame.
			hud.Clear();
			if (!networkError)
				Plugin.Logger.LogWarning($"刷新装备栏网络状态失败：{ex}");
			networkError = true;
			return;
		}
		// Buttons are placed when the throttle has elapsed or hud.Refresh reported a layout
		// change.
		if (throttle || topology)
		{
			try
			{
				PlaceButton(page);
				uiError = false;
			}
			catch (Exception ex)
			{
				RemoveButton();
				if (!uiError)
					Plugin.Logger.LogWarning($"创建大厅按钮失败：{ex}");
				uiError = true;
			}
		}
		// Present runs every frame with the current buttons and whichever camera PointerCamera
		// finds, which may be null.
		hud.Present(buttons, PointerCamera(page));
	}

	[HideFromIl2Cpp]
	private void PlaceButton(CM_PageLoadout page)
	{
		buttons.Update(page, choose ??= Toggle);
	}

	[HideFromIl2Cpp]
	private void ResolveNames(CM_PageLoadout current)
	{
		var names = new Dictionary<ulong, NameRun[]>();
		ulong local = LocalId();
		var bars = current.m_playerLobbyBars;
		if (bars != null)
		{
			// At most 16 named players are collected.
			for (int i = 0; i < bars.Length && names.Count < 16; i++)
			{
				var bar = bars[i];
				if (bar == null) continue;
				SNet_Player? player;
				try { player = bar.m_player; }
				catch (Exception ex) { Plugin.Logger.LogDebug(ex.Message); continue; }
				if (player == null || player.IsBot) continue;
				// The local player is keyed by the id from LocalId and the others by Lookup; an id
				// of 0 is skipped.
				ulong id = player.IsLocal ? local : player.Lookup;
				if (id == 0) continue;
				NameRun[]? runs;
				try { runs = ReadNativeName(bar.m_nickText); }
				catch (Exception ex)
				{
					Plugin.Logger.LogDebug($"读大厅名字失败：{ex.Message}");
					continue;
				}
				// A later bar with the same id overwrites an earlier one; empty or unreadable
				// names are left out.
				if (runs is { Length: > 0 }) names[id] = runs;
			}
		}
		headerNames = names;
		headerLocalId = local;
		// Runs are resolved against columns as they are now, one entry per column in the same
		// order.
		var resolved = new NameRun[columns.Length][];
		for (int i = 0; i < columns.Length; i++)
		{
			var column = columns[i];
			resolved[i] = NameMarkup.Resolve(column.Id, local, names, column.Name);
		}
		headerRuns = resolved;
	}

	/// <summary>
	/// 直接读大厅那格的渲染结果：TMP 已经按自定义颜色的规则写好了每个字符的
	/// 颜色，我们只抄它的结果，不改变游戏自己的排版判断。
	/// 最后用原版文本核对一遍：读取失败或读到的与原版不符时，改为手写解析原文。
	/// </summary>
	private static NameRun[]? ReadNativeName(TMP_Text? label)
	{
		if (label == null) return null;
		string? original = null;
		try
		{
			// The text is read on its own, so a failure here leaves original null and the method
			// returns null at the end.
			original = label.text;
		}
		catch (Exception ex) { Plugin.Logger.LogDebug(ex.Message); }
		try
		{
			if (string.IsNullOrEmpty(original)) return null;
			var text = label.textInfo;
			int count = text?.characterCount ?? 0;
			Il2CppReferenceArray<TMP_CharacterInfo>? chars = text == null ? null : text.characterInfo;
			// When TMP has no character info yet, or reports more characters than its array holds,
			// the raw text is parsed instead.
			if (count <= 0 || chars is null || count > chars.Length) return NameMarkup.Parse(original);
			var seen = new List<NameChar>(count);
			bool trusted = true;
			for (int i = 0; i < count && trusted; i++)
			{
				var c = chars[i];
				// Only visible glyph characters contribute; sprites and invisible characters are
				// skipped.
				if (c.elementType != TMP_TextElementType.Character || !c.isVisible) continue;
				int at = c.index;
				// A stringLength of 0 is treated as one character.
				int len = Math.Max(c.stringLength, 1);
				// Any index outside the raw text rejects the rendered data; for example, with
				// original "ab", index 2 gives 2 + 1 > 2, so the text is parsed instead.
				if (at < 0 || at + len > original.Length) { trusted = false; break; }
				string ch = original.Substring(at, len);
				// 单个字符与 TMP 记录的字符不同时，以 TMP 记录为准；TMP 没记录时用原文。
				if (len == 1 && c.character != '\0' && c.character != ch[0])
					ch = c.character.ToString();
				var k = c.color;
				seen.Add(new NameChar(ch, new Rgb(k.r, k.g, k.b)));
			}
			// Rendered runs are accepted only if their plain text matches GetParsedText, ignoring
			// case; otherwise execution falls through to parsing.
			if (trusted && seen.Count > 0)
			{
				var runs = NameMarkup.FromRendered(seen);
				string parsed = label.GetParsedText() ?? string.Empty;
				// 解析后的文本为空时没有可核对的，只信读到的渲染。
				if (parsed.Length == 0 || string.Equals(NameMarkup.Plain(runs), parsed, StringComparison.OrdinalIgnoreCase))
					return runs;
			}
		}
		catch (Exception ex) { Plugin.Logger.LogDebug($"读大厅名字排版结果失败，改用原文：{ex.Message}"); }
		// 读不到可核对的渲染结果时，手写解析同一份大厅原文（语义与游戏一致）。
		return string.IsNullOrEmpty(original) ? null : NameMarkup.Parse(original);
	}

	private static ulong LocalId()
	{
		try
		{
			// The Steam id is preferred; a 0 result or an exception falls through to the SNet
			// local player's Lookup, and 0 is returned if both fail.
			ulong id = SteamUser.GetSteamID().m_SteamID;
			if (id != 0) return id;
		}
		catch (Exception ex) { Plugin.Logger.LogDebug(ex.Message); }
		try { return SNet.LocalPlayer?.Lookup ?? 0UL; } catch (Exception ex) { Plugin.Logger.LogDebug(ex.Message); return 0UL; }
	}

	[HideFromIl2Cpp]
	private void Toggle(ulong player)
	{
		// Pressing the selected player's button while the panel is open closes it. Another player
		// switches the selection, resets scroll and zeroes next so data refreshes on the next
		// Update.
		if (!LoadoutVisible() || player == 0) return;
		if (open && selected == player)
		{
			Close();
			return;
		}
		selected = player;
		open = true;
		ResetInput();
		scroll = Vector2.zero;
		next = 0f;
	}

	private static Vector2 PanelSize()
	{
		// Keeps a 22px margin per side up to 1180x660; 1920x1080 gives 1180x660, and 1024x600
		// gives 980x556.
		return new Vector2(Mathf.Min(1180f, Screen.width - 44f), Mathf.Min(660f, Screen.height - 44f));
	}

	private static Rect PanelRect(Vector2 size)
	{
		// Centres the panel; 1180x660 on 1920x1080 starts at 370,210.
		return new Rect((Screen.width - size.x) * 0.5f, (Screen.height - size.y) * 0.5f, size.x, size.y);
	}

	private static Rect CloseLocalRect(float panelWidth)
	{
		return new Rect(
			panelWidth - CloseMarginRight - CloseWidth, CloseMarginTop, CloseWidth, CloseHeight);
	}

	private static Rect CloseButtonRect(Rect panel)
	{
		Rect local = CloseLocalRect(panel.width);
		// Local offset plus panel origin; for the panel at 370,210 that is a 64x29 rect at
		// 1468,223, the rect used for both hover and click tests.
		return new Rect(panel.x + local.x, panel.y + local.y, local.width, local.height);
	}

	private static Rect ListLocalRect(Vector2 panel)
	{
		// The list starts under the column header strip (80 + 33), inset 14px per side; a 660px
		// panel gives a 510px list ending at 623, leaving room for the footer at h - 32.
		return new Rect(14f, 113f, panel.x - 28f, ViewportHeight(panel.y));
	}

	private static ScreenRect ListScreenRect(Vector2 panel)
	{
		// The same list rect, moved into screen space through PanelHit.Offset so it can be tested
		// against the cursor.
		Rect panelRect = PanelRect(panel);
		Rect local = ListLocalRect(panel);
		return PanelHit.Offset(
			new ScreenRect(panelRect.x, panelRect.y, panelRect.width, panelRect.height),
			local.x,
			local.y,
			local.width,
			local.height);
	}

	private static ScreenRect ToScreenRect(Rect rect)
	{
		return new ScreenRect(rect.x, rect.y, rect.width, rect.height);
	}

	/// <summary>列表视口高度（与拖拽计算同一处）。</summary>
	private static float ViewportHeight(float panelHeight)
	{
		return panelHeight - 150f;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static Font CreateReadableFont()
	{
		var installed = new Font();
		try
		{
			// Asks for the font families in ReadableFonts at size 18.
			Font.Internal_CreateDynamicFont(installed, new Il2CppStringArray(ReadableFonts), 18);
			return installed;
		}
		catch
		{
			// 已分配的原生对象未就绪；失败后丢弃，调用方改用默认字体。
			try { Destroy(installed); } catch (Exception ex) { Plugin.Logger.LogDebug(ex.Message); }
			// Rethrown so BuildStyles can log the failure and keep the default font.
			throw;
		}
	}

	[HideFromIl2Cpp]
	private bool LoadoutVisible()
	{
		// The page counts as hidden while a popup covers it.
		if (!lifetime.Running || !active || page == null || popupPage == page) return false;
		try
		{
			// Native reads can throw; that is treated as hidden.
			return page.m_isActive && page.gameObject.activeInHierarchy;
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogDebug(ex.Message);
			return false;
		}
	}

	[HideFromIl2Cpp]
	private bool PanelVisible()
	{
		Vector2 size = PanelSize();
		return PanelAnchor.PanelShown(
			open,
			active,
			LoadoutVisible(),
			size.x,
			size.y,
			340f,
			220f);
	}

	private void OnGUI()
	{
		if (!LoadoutVisible()) return;
		Vector2 size = PanelSize();
		// Keys are handled before the Repaint filter because KeyDown arrives as its own event;
		// only Escape returns true, having closed the panel.
		bool shown = open && PanelVisible();
		if (shown && HandleKeys(size))
			return;
		if (Event.current.type != EventType.Repaint) return;
		// Styles are built lazily on the first repaint, since GUI.skin is only usable inside
		// OnGUI.
		if (text is null) BuildStyles();
		int depth = GUI.depth;
		// A depth of -100 draws over OnGUI layers with higher depth; the old value is restored in
		// finally.
		GUI.depth = -100;
		try
		{
			Rect rect = PanelRect(size);
			if (shown)
			{
				GUI.BeginGroup(rect);
				try
				{
					Table(size.x, size.y);
				}
				finally
				{
					GUI.EndGroup();
				}
			}
			// The pointer is drawn only while it is inside the shown panel; a default rect has no
			// area, so nothing is drawn.
			Rect cursorRect = shown &&
				PanelHit.Inside(ToScreenRect(rect), cursor.X, cursor.Y)
				? rect
				: default;
			DrawPanelCursor(cursorRect);
		}
		finally
		{
			GUI.depth = depth;
		}
	}

	/// <summary>键盘只认 KeyDown；Esc 关闭面板并吃掉该事件。</summary>
	[HideFromIl2Cpp]
	private bool HandleKeys(Vector2 size)
	{
		Event e = Event.current;
		if (e.type != EventType.KeyDown) return false;
		float view = ViewportHeight(size.y);
		switch (e.keyCode)
		{
			case KeyCode.Escape:
				Close();
				e.Use();
				return true;
			case KeyCode.F:
				// F flips whatever is currently in effect; with the config true and no override,
				// the first press stores false. Scroll resets and next = 0 rebuilds the model on
				// the next Update.
				sessionMatches = !(sessionMatches ?? Plugin.ShowMatches.Value);
				scroll = Vector2.zero;
				next = 0f;
				e.Use();
				return false;
			case KeyCode.UpArrow:
				// Each scroll key passes a signed delta and the viewport height to the model,
				// which returns the new offset.
				scroll = new Vector2(scroll.x, model.Scroll(scroll.y, -PanelModel.RowHeight, view));
				e.Use();
				return false;
			case KeyCode.DownArrow:
				scroll = new Vector2(scroll.x, model.Scroll(scroll.y, PanelModel.RowHeight, view));
				e.Use();
				return false;
			case KeyCode.PageUp:
				scroll = new Vector2(scroll.x, model.Scroll(scroll.y, -model.PageStep(view), view));
				e.Use();
				return false;
			case KeyCode.PageDown:
				scroll = new Vector2(scroll.x, model.Scroll(scroll.y, model.PageStep(view), view));
				e.Use();
				return false;
			case KeyCode.Home:
				scroll = Vector2.zero;
				e.Use();
				return false;
			case KeyCode.End:
				scroll = new Vector2(scroll.x, model.MaxScroll(view));
				e.Use();
				return false;
		}
		return false;
	}

	[HideFromIl2Cpp]
	private void HandleMouse(CM_PageLoadout current)
	{
		// An unfocused window or a hidden page drops all press state.
		if (!Focused() || !LoadoutVisible())
		{
			ResetInput();
			ownedPress.Clear();
			return;
		}
		// With no panel and no owned press, only the cursor is refreshed; while the system cursor
		// is visible no sample is taken, since the custom pointer is not drawn then.
		if (!open && !ownedPress.Armed)
		{
			// 没有面板也没有待处理的按压：只刷新光标采样。
			cursor = Cursor.visible ? CursorSample.Invalid("系统光标") : SampleCursor(current);
			return;
		}
		// 未开启鼠标操作时不读主键，当作没有读到。
		bool down = false;
		// With mouse actions off, read stays false, which resets the press gates below, so clicks
		// never count.
		bool read = lifetime.MouseActions && TryButton(current, out down);
		// 面板关闭后还没松开的按压继续交给 ownedPress 追踪，直到松开。
		if (ownedPress.Armed)
			ownedPress.Observe(read && down, Time.realtimeSinceStartup);
		int frame = Time.frameCount;
		// A second call in the same frame with the same button state returns here. Update and
		// SuppressLobbyPress can both call in one frame; a changed state is still processed.
		if (read && frame == inputFrame && frameDown == down) return;
		inputFrame = frame;
		frameDown = down && read;
		// Releasing the button ends any owned press and panel hold.
		if (!frameDown)
		{
			ownedPress.Clear();
			panelHeld = false;
		}
		// An unreadable button resets all gates, so no half-seen press carries over.
		if (!read)
		{
			closePress.Reset();
			panelPress.Reset();
			railDrag.Reset();
		}
		if (!open) return;
		if (!PanelVisible())
		{
			ResetInput();
			ownedPress.Clear();
			return;
		}
		Vector2 size = PanelSize();
		// Hit rectangles are recomputed on each call from the current screen size.
		ScreenRect closeRect = ToScreenRect(CloseButtonRect(PanelRect(size)));
		ScreenRect listRect = ListScreenRect(size);
		cursor = SampleCursor(current);
		// 关闭按钮：点「按下那一刻落在它上面」，而不是释放时落点判定。
		if (read)
		{
			bool over = cursor.Valid && PanelHit.Inside(closeRect, cursor.X, cursor.Y);
			// Closing also arms ownedPress, so the same press does not reach the lobby after the
			// panel is gone.
			if (closePress.Sample(down, over))
			{
				LogInput($"关闭命中：光标 {cursor.X:0.#},{cursor.Y:0.#} 落在关闭区 {closeRect.X:0.#},{closeRect.Y:0.#},{closeRect.Width:0.#},{closeRect.Height:0.#}；" +
					$"来源 {cursor.Source} / 按键 {pressSource}，屏幕 {Screen.width}x{Screen.height}");
				ownedPress.Arm(Time.realtimeSinceStartup);
				Close();
				return;
			}
		}
		// 面板本体被点下：记下，直到松开都由面板占有这次按压。
		if (read)
		{
			bool onPanel = cursor.Valid &&
				PanelHit.Inside(ToScreenRect(PanelRect(size)), cursor.X, cursor.Y);
			// panelHeld stays set until release, which makes SuppressLobbyPress keep eating the
			// press.
			if (panelPress.Sample(down, onPanel))
				panelHeld = true;
		}
		ListRail rail = ListRail.Measure(listRect, model.ContentHeight, scroll.y);
		float view = scroll.y;
		// A rail drag takes precedence over the wheel: it claims this frame's wheel slot and
		// suspends the router.
		if (read && railDrag.Sample(rail, cursor, down, ref view))
		{
			scroll = new Vector2(0f, view);
			wheelFrame = frame;
			wheel.Suspend();
			return;
		}
		// The wheel is applied at most once per frame.
		if (wheelFrame == frame) return;
		wheelFrame = frame;
		float height = ViewportHeight(size.y);
		if (cursor.Valid && PanelHit.Inside(listRect, cursor.X, cursor.Y))
		{
			float scale = ReadNativeScroll(current);
			float raw = ReadPhysicalWheel();
			// Both the native scroll and the physical wheel go to the router, along with the row
			// height and a page height of at least one row.
			float delta = wheel.Sample(scale, raw, PanelModel.RowHeight, Mathf.Max(PanelModel.RowHeight, height));
			if (delta != 0)
			{
				float before = scroll.y;
				scroll = new Vector2(0f, model.Scroll(scroll.y, delta, height));
				if (scroll.y != before)
					LogInput($"滚轮：原生 {scale:0.###} / 物理 {raw:0.###} → {delta:0.#} 像素" +
						$"（{wheel.Source}），scrollY {scroll.y:0.#}/{model.MaxScroll(height):0.#}");
			}
		}
		else
		{
			// Leaving the list suspends the wheel router.
			wheel.Suspend();
		}
	}

	/// <summary>读取大厅原生光标位置，经菜单相机投影成 IMGUI 坐标。</summary>
	[HideFromIl2Cpp]
	private CursorSample SampleCursor(CM_PageLoadout current)
	{
		// Without a usable camera the cursor cannot be projected; the warning is logged once until
		// a projection succeeds.
		Camera? camera = PointerCamera(current);
		if (camera == null)
		{
			if (!cursorError)
			{
				cursorError = true;
				Plugin.Logger.LogWarning(
					"拿不到渲染大厅的菜单相机，鼠标点「关闭」暂不可用：面板仍可用 Esc 关闭。");
			}
			return CursorSample.Invalid("没有菜单相机");
		}
		// CursorWorldPosition 是菜单世界坐标，要经菜单相机投影到屏幕。
		Vector3 world;
		try
		{
			world = current.CursorWorldPosition;
		}
		catch (Exception ex)
		{
			if (!cursorError)
			{
				cursorError = true;
				Plugin.Logger.LogWarning($"读大厅光标失败，鼠标点「关闭」暂不可用（Esc 仍可关）：{ex.Message}");
			}
			return CursorSample.Invalid("光标不可用");
		}
		Vector3 projected;
		try
		{
			projected = camera.WorldToScreenPoint(world);
		}
		catch (Exception ex)
		{
			if (!cursorError)
			{
				cursorError = true;
				Plugin.Logger.LogWarning($"大厅光标投影失败，鼠标点「关闭」暂不可用（Esc 仍可关）：{ex.Message}");
			}
			return CursorSample.Invalid("投影失败");
		}
		cursorError = false;
		// Unity screen points have their origin at the bottom-left, while IMGUI has it at the
		// top-left, so the screen height is passed. PointerMath may reject the point and supply a
		// reason.
		if (!PointerMath.TryGui(projected.x, projected.y, projected.z, Screen.height,
			out float x, out float y, out string? reason))
			return CursorSample.Invalid(reason);
		return new CursorSample(true, x, y, "大厅相机投影");
	}

	[HideFromIl2Cpp]
	private Camera? PointerCamera(CM_PageLoadout current)
	{
		try
		{
			// Cameras are tried in order: the page's GUI layer menu camera, the static page
			// camera, then Camera.main looked up once. Each step is guarded, so a throw moves on
			// to the next.
			var camera = current.m_guiLayer?.m_menuCamera?.m_camera;
			if (Usable(camera)) return camera;
		}
		catch (Exception ex) { Plugin.Logger.LogDebug($"取 GuiLayer 菜单相机失败：{ex.Message}"); }
		try
		{
			var camera = CM_PageBase.Camera;
			if (Usable(camera)) return camera;
		}
		catch (Exception ex) { Plugin.Logger.LogDebug($"取页面相机失败：{ex.Message}"); }
		try
		{
			if (!cameraChecked)
			{
				cameraChecked = true;
				fallbackCamera = Camera.main;
			}
			if (Usable(fallbackCamera)) return fallbackCamera;
		}
		catch (Exception ex) { Plugin.Logger.LogDebug(ex.Message); }
		return null;
	}

	[HideFromIl2Cpp]
	private static bool Usable(Camera? camera)
	{
		try
		{
			return camera != null && camera.isActiveAndEnabled;
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogDebug(ex.Message);
			return false;
		}
	}

	[HideFromIl2Cpp]
	private bool TryButton(CM_PageLoadout current, out bool down)
	{
		down = false;
		try
		{
			// The page's main button is preferred; if it throws, the physical left button is used,
			// and pressSource records which one answered.
			down = current.MainButtonStatus;
			buttonError = false;
			pressSource = PressSource.Page;
			return true;
		}
		catch (Exception ex)
		{
			if (!buttonError)
			{
				buttonError = true;
				Plugin.Logger.LogWarning(
					$"读大厅主按键状态失败，改用物理主键（Esc 仍可关）：{ex.Message}");
			}
		}
		if (!ReadPhysicalButton(out down))
		{
			pressSource = PressSource.None;
			return false;
		}
		pressSource = PressSource.Mouse;
		return true;
	}

	/// <summary>大厅主按键读不到时改读物理鼠标左键。</summary>
	[HideFromIl2Cpp]
	private static bool ReadPhysicalButton(out bool down)
	{
		try
		{
			down = Input.GetMouseButton(0);
			return true;
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogDebug(ex.Message);
			down = false;
			return false;
		}
	}

	/// <summary>读大厅原生滚轮量；读不到或不是有限数时返回 0。</summary>
	[HideFromIl2Cpp]
	private float ReadNativeScroll(CM_PageLoadout current)
	{
		try
		{
			float scale = current.ScrollInput;
			// scrollError only limits the debug message to once per failure streak.
			scrollError = false;
			return float.IsFinite(scale) ? scale : 0f;
		}
		catch (Exception ex)
		{
			if (!scrollError)
			{
				scrollError = true;
				Plugin.Logger.LogDebug($"读大厅滚轮失败，改用物理滚轮：{ex.Message}");
			}
			return 0f;
		}
	}

	[HideFromIl2Cpp]
	private static float ReadPhysicalWheel()
	{
		try
		{
			var delta = Input.mouseScrollDelta;
			return float.IsFinite(delta.y) ? delta.y : 0f;
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogDebug(ex.Message);
			return 0f;
		}
	}

	[HideFromIl2Cpp]
	private static bool Focused()
	{
		try { return Application.isFocused; }
		catch (Exception ex) { Plugin.Logger.LogDebug(ex.Message); return true; }
	}

	[HideFromIl2Cpp]
	private void ResetInput()
	{
		closePress.Reset();
		panelPress.Reset();
		railDrag.Reset();
		panelHeld = false;
		// -1 ensures the next HandleMouse call is not skipped as a same-frame duplicate.
		inputFrame = -1;
		wheel.Reset();
		cursor = CursorSample.Invalid("已复位");
	}

	/// <summary>
	/// 面板打开或仍占有按压时，判断是否要替大厅吃掉这次主键。
	/// </summary>
	[HideFromIl2Cpp]
	internal bool SuppressLobbyPress(CM_PageBase candidate)
	{
		// 只认大厅当前这一页的对象。
		try
		{
			// Returns false unless mouse actions are on, the panel is open or a press is owned,
			// and the candidate is the tracked page.
			if (!lifetime.MouseActions || (!open && !ownedPress.Armed) || candidate == null || page == null ||
				!SamePage(candidate, page))
				return false;
			// HandleMouse runs first, so the decision uses this frame's press state; its
			// same-frame check avoids double processing.
			HandleMouse(page);
			// The press is eaten while the open panel or rail holds it, or while ownedPress asks
			// to suppress it.
			return open && (panelHeld || railDrag.Held) ||
				ownedPress.ShouldSuppress(true, active, Time.realtimeSinceStartup);
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogDebug(ex.Message);
			ResetInput();
			ownedPress.Clear();
			return false;
		}
	}

	[HideFromIl2Cpp]
	private static bool SamePage(CM_PageBase a, CM_PageLoadout b)
	{
		if (b == null) return false;
		try
		{
			// Native pointers are compared because two managed wrappers can refer to the same
			// object; reference equality is the fallback.
			return a.Pointer == b.Pointer;
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogDebug(ex.Message);
			return ReferenceEquals(a, b);
		}
	}

	/// <summary>输入调试日志：最多 40 条，每秒至多一条。</summary>
	[HideFromIl2Cpp]
	private void LogInput(string message)
	{
		double now = Time.realtimeSinceStartup;
		if (inputLogs >= 40 || now - inputLogAt < 1d) return;
		inputLogAt = now;
		inputLogs++;
		Plugin.Logger.LogInfo($"[鼠标] {message}");
	}

	[HideFromIl2Cpp]
	private void BuildStyles()
	{
		// richText is off, so names and versions are shown literally and never read as markup.
		var baseStyle = new GUIStyle(GUI.skin.label)
		{
			fontSize = 16,
			richText = false,
			wordWrap = false,
			alignment = TextAnchor.MiddleLeft,
			clipping = TextClipping.Clip
		};
		var bold = new GUIStyle(baseStyle)
		{
			fontStyle = FontStyle.Bold
		};
		var center = new GUIStyle(baseStyle)
		{
			alignment = TextAnchor.MiddleCenter,
			fontStyle = FontStyle.Bold
		};
		if (!fontTried)
		{
			fontTried = true;
			try
			{
				font = CreateReadableFont();
			}
			catch (Exception ex)
			{
				Plugin.Logger.LogWarning(
					$"创建中文字体失败，改用默认字体绘制：{ex.GetType().Name}: {ex.Message}");
			}
		}
		// Without a created font, the skin's default font stays.
		if (font != null)
		{
			baseStyle.font = font;
			bold.font = font;
			center.font = font;
		}
		text = baseStyle;
		heading = bold;
		closeStyle = center;
		// A separate copy of bold, because DrawRuns changes its text colour while drawing.
		nameRun = new GUIStyle(bold)
		{
			richText = false
		};
		bright = Tint(baseStyle, new Color(0.92f, 0.91f, 0.85f));
		highlight = Tint(baseStyle, Accent);
		muted = Tint(baseStyle, new Color(0.78f, 0.78f, 0.74f));
	}

	private static GUIStyle Tint(GUIStyle baseStyle, Color color)
	{
		// Copying keeps the base style's colour unchanged.
		var style = new GUIStyle(baseStyle);
		style.normal.textColor = color;
		return style;
	}

	[HideFromIl2Cpp]
	private void Table(float w, float h)
	{
		Paint(new Rect(0f, 0f, w, h), new Color(0.075f, 0.075f, 0.07f, 1f));
		Paint(new Rect(0f, 0f, w, 2f), Accent);
		// The title depends on whether the model is the solo, local-only list.
		GUI.Label(new Rect(20f, 12f, w - 110f, 31f), model.Solo ? "本机模组清单" : "团队模组版本差异", heading!);
		Rect close = CloseLocalRect(w);
		// Hover uses the same screen rect that HandleMouse uses for the click.
		bool hover = lifetime.MouseActions && cursor.Valid && PanelHit.Inside(
			ToScreenRect(CloseButtonRect(PanelRect(new Vector2(w, h)))), cursor.X, cursor.Y);
		Paint(close, hover
			? new Color(0.42f, 0.34f, 0.11f, 1f)
			: new Color(0.2f, 0.2f, 0.17f, 1f));
		// Shows Esc when mouse actions are off, because clicking would do nothing.
		GUI.Label(close, lifetime.MouseActions ? "关闭" : "Esc", closeStyle!);
		GUI.Label(new Rect(20f, 48f, w - 40f, 28f), model.Status, muted!);

		// 模组名列占 32%，其余宽度由各玩家列等分。
		float name = w * 0.32f;
		// For w = 1180 the name column is 377.6 and three players each get (1180 - 54 - 377.6) / 3
		// ≈ 249.5; zero columns divide by 1.
		float width = (w - 54f - name) / Math.Max(1, model.Columns.Length);
		Paint(new Rect(14f, 80f, w - 28f, 33f), new Color(0.15f, 0.15f, 0.13f, 1f));
		GUI.Label(new Rect(22f, 80f, name - 6f, 33f), "模组名称", heading!);
		for (int i = 0; i < model.Columns.Length; i++)
		{
			PlayerColumn column = model.Columns[i];
			// Falls back to resolving this column directly when headerRuns was built for fewer
			// columns.
			NameRun[] runs = i < headerRuns.Length
				? headerRuns[i]
				: NameMarkup.Resolve(column.Id, headerLocalId, headerNames, column.Name);
			Rect area = new(22f + name + i * width, 80f, Mathf.Max(1f, width - 8f), 33f);
			// The selected player's header gets an underline and a 43px label, narrowing the name
			// area.
			if (column.Id == selected)
			{
				Paint(new Rect(area.x, area.yMax - 2f, area.width, 2f), Accent);
				GUI.Label(new Rect(area.x, area.y, 43f, area.height), "所选", highlight!);
				area.x += 43f;
				area.width = Mathf.Max(1f, area.width - 43f);
			}
			DrawRuns(area, runs, nameRun!);
		}

		Rect list = ListLocalRect(new Vector2(w, h));
		float view = list.height;
		float rowWidth = w - 50f;
		// Re-applies the model's scroll with a zero delta on every repaint, so the offset follows
		// changes in content size.
		scroll = new Vector2(0f, model.Scroll(scroll.y, 0f, view));
		GUI.BeginGroup(list);
		try
		{
			int first = model.FirstVisible(scroll.y);
			// Only rows that can be visible are drawn: the first visible row plus enough rows to
			// fill the list and two extra.
			int last = Math.Min(model.Lines.Length, first + Mathf.CeilToInt(list.height / PanelModel.RowHeight) + 2);
			for (int i = first; i < last; i++)
			{
				PanelLine line = model.Lines[i];
				// Row y is relative to the list group, shifted up by the scroll offset.
				float y = i * PanelModel.RowHeight - scroll.y;
				switch (line.Kind)
				{
					case PanelLineKind.Header:
						Paint(new Rect(0f, y, rowWidth, PanelModel.RowHeight), new Color(0.16f, 0.16f, 0.14f, 1f));
						GUI.Label(new Rect(8f, y, rowWidth - 16f, PanelModel.RowHeight), line.Text, heading!);
						break;
					case PanelLineKind.Hint:
						GUI.Label(new Rect(8f, y, rowWidth - 16f, PanelModel.RowHeight), line.Text, muted!);
						break;
					case PanelLineKind.Row:
					default:
						ModRow row = line.Row!;
						// Even-indexed lines get a darker stripe.
						if ((i & 1) == 0)
							Paint(new Rect(0f, y, rowWidth, PanelModel.RowHeight), new Color(0.105f, 0.105f, 0.095f, 1f));
						GUI.Label(new Rect(8f, y, name - 6f, PanelModel.RowHeight), Clean(row.Name), text!);
						for (int r = 0; r < row.Cells.Length; r++)
						{
							VersionCell cell = row.Cells[r];
							Rect area = new(8f + name + r * width, y, Mathf.Max(1f, width - 8f), PanelModel.RowHeight);
							// Up/down arrows appear only in team mode, for Top and Lower cells,
							// taking 20px from the cell.
							bool pair = !model.Solo && (cell.Kind == CellKind.Top || cell.Kind == CellKind.Lower);
							if (pair)
							{
								GUI.Label(
									new Rect(area.x, y, 20f, PanelModel.RowHeight),
									cell.Kind == CellKind.Top ? "↑" : "↓",
									cell.Kind == CellKind.Top ? bright! : highlight!);
								area.x += 20f;
								area.width = Mathf.Max(1f, area.width - 20f);
							}
							GUI.Label(area, Clean(cell.Text), cell.Kind == CellKind.Top ? bright! :
								cell.Kind == CellKind.Lower ? highlight! : muted!);
						}
						break;
				}
			}
		}
		finally
		{
			GUI.EndGroup();
		}
		// The rail is measured from the panel-local list rect, because painting happens inside the
		// panel group.
		DrawRail(ListRail.Measure(ToScreenRect(list), model.ContentHeight, scroll.y));
		GUI.Label(
			new Rect(20f, h - 32f, w - 40f, 25f),
			model.Solo
				? "Esc 退出 · 滚轮或 ↑↓/PgUp/PgDn/Home/End 滚动 · 只列本机已加载的插件"
				: "↑ 已知最高    ↓ 低于最高    F 全部/差异    滚轮 / 方向键滚动    Esc 关闭",
			muted!);
	}

	[HideFromIl2Cpp]
	private void DrawRail(ListRail rail)
	{
		if (!rail.Visible) return;
		ScreenRect track = rail.Track;
		ScreenRect thumb = rail.Thumb;
		Paint(new Rect(track.X, track.Y, track.Width, track.Height), new Color(0.19f, 0.19f, 0.16f, 1f));
		// The thumb turns white while it is being dragged.
		Paint(new Rect(thumb.X + 2f, thumb.Y, thumb.Width - 4f, thumb.Height),
			railDrag.Held ? Color.white : Accent);
		Paint(new Rect(thumb.X + 5f, thumb.Y + thumb.Height * 0.5f, thumb.Width - 10f, 2f), Color.black);
	}

	/// <summary>系统光标隐藏时绘制面板自己的指针：轮廓先铺底色，中间再铺黄色。</summary>
	[HideFromIl2Cpp]
	private void DrawPanelCursor(Rect panel)
	{
		if (!cursor.Valid || Cursor.visible ||
			!PanelHit.Inside(ToScreenRect(panel), cursor.X, cursor.Y)) return;
		// Offsets are made panel-local because drawing happens inside the panel group.
		float x = cursor.X - panel.x;
		float y = cursor.Y - panel.y;
		GUI.BeginGroup(panel);
		try
		{
			Paint(new Rect(x, y, 4f, 15f), Color.black);
			Paint(new Rect(x, y, 13f, 4f), Color.black);
			Paint(new Rect(x + 1f, y + 1f, 2f, 13f), Accent);
			Paint(new Rect(x + 1f, y + 1f, 11f, 2f), Accent);
		}
		finally
		{
			GUI.EndGroup();
		}
	}

	private static void DrawRuns(Rect rect, NameRun[] runs, GUIStyle style)
	{
		float x = rect.x;
		float right = rect.x + rect.width;
		Color normal = style.normal.textColor;
		try
		{
			foreach (NameRun run in runs)
			{
				// Drawing stops at the right edge; each run's label is clipped to the remaining
				// width.
				if (x >= right) break;
				string valid = Clean(run.Text);
				if (valid.Length == 0) continue;
				// Each run uses its own colour or the style default; the shared style's colour is
				// restored in finally.
				style.normal.textColor = run.Color is { } k
					? new Color32(k.R, k.G, k.B, 255)
					: normal;
				var content = new GUIContent(valid);
				float width = style.CalcSize(content).x;
				GUI.Label(new Rect(x, rect.y, Mathf.Min(width + 2f, right - x), rect.height), content, style);
				// Advances by the measured width; the extra 2px applies only to the label rect.
				x += width;
			}
		}
		finally
		{
			style.normal.textColor = normal;
		}
	}

	/// <summary>
	/// Turns line breaks and tabs into spaces so every label stays on one line.
	/// </summary>
	private static string Clean(string s) => s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');

	/// <summary>用 GUI.color 给白色贴图着色，画完恢复原来的 GUI.color。</summary>
	internal static void Paint(Rect rect, Color color)
	{
		Color previous = GUI.color;
		GUI.color = color;
		GUI.DrawTexture(rect, Texture2D.whiteTexture);
		GUI.color = previous;
	}
}
