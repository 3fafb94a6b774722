/*
 * Registers a display setting, attaches a TeamVersionsDriver component and applies Harmony patches
 * that forward loadout page activation and popup visibility to that driver. Lobby button presses
 * go through a prefix attached by hand, which lets the driver swallow a press. Mouse actions are
 * enabled only when that prefix attaches. Unload shuts the driver down, removes the patches and
 * destroys the component, and each later step still runs if an earlier one throws.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using HarmonyLib;

namespace TeamModVersions;

[BepInPlugin(Id, ModName, Version)]
public sealed class Plugin : BasePlugin
{
    internal const string ModName = "conflictmodlist";
    internal const string Id = "selrotra.conflictmodlist";
    internal const string Version = "1.1.15";

    internal static global::BepInEx.Logging.ManualLogSource Logger;
    internal static ConfigEntry<bool> ShowMatches;
    internal static TeamVersionsDriver Driver;

    private Harmony patches;

    public override void Load()
    {
        Logger = Log;
        ShowMatches = Config.Bind(
            "Display",
            "ShowMatchingMods",
            false,
            "默认隐藏全队已加载且版本一致的模组。开启后，在版本差异表末尾单独显示这些模组。此项只影响本机显示。");
        // The driver exists before any patch is applied, so forwarded calls reach it instead of
        // being skipped by the null-conditional checks.
        Driver = AddComponent<TeamVersionsDriver>();
        patches = new Harmony(Id);
        patches.PatchAll(typeof(Plugin).Assembly);
        if (PatchLobbyPress(patches)) Driver.EnableMouseActions();
        Logger.LogInfo($"{ModName} 已加载，通过 Steam 大厅同步模组版本。");
    }

    /// <summary>
    /// This is patched separately from PatchAll, so a missing method or a failed patch only returns
    /// false and leaves keyboard input working.
    /// </summary>
    private bool PatchLobbyPress(Harmony harmony)
    {
        try
        {
            MethodInfo target = AccessTools.Method(
                typeof(CM_PageBase), nameof(CM_PageBase.UpdateButtonPress), Type.EmptyTypes);
            if (target == null)
            {
                Logger.LogWarning("大厅没有 CM_PageBase.UpdateButtonPress：面板按压无法拦截，仍可使用键盘。");
                return false;
            }
            HarmonyMethod pre = new HarmonyMethod(AccessTools.Method(typeof(LobbyPressPatch), nameof(LobbyPressPatch.Prefix)));
            return harmony.Patch(target, prefix: pre) != null;
        }
        catch (Exception exception)
        {
            Logger.LogWarning($"挂大厅按压前缀失败：面板按压无法拦截，仍可使用键盘：{exception.Message}");
            return false;
        }
    }

    public override bool Unload()
    {
        // Driver is cleared first, so patched callbacks that fire during teardown see null and do
        // nothing.
        TeamVersionsDriver driver = Driver;
        Driver = null;
        try
        {
            if (driver != null) driver.Shutdown();
        }
        finally
        {
            try { patches?.UnpatchSelf(); }
            finally
            {
                if (driver != null) UnityEngine.Object.Destroy(driver);
            }
        }
        return true;
    }
}

[HarmonyPatch(typeof(CM_PageLoadout), nameof(CM_PageLoadout.SetPageActive))]
internal static class PageActive
{
    [HarmonyPostfix]
    private static void After(CM_PageLoadout __instance, bool __0)
    {
        // __0 is the active flag passed to SetPageActive.
        Plugin.Driver?.SetPage(__instance, __0);
    }
}

[HarmonyPatch(typeof(CM_PageLoadout), nameof(CM_PageLoadout.SetPopupVisible), typeof(bool))]
internal static class PagePopup
{
    [HarmonyPostfix]
    private static void After(CM_PageLoadout __instance, bool __0)
    {
        Plugin.Driver?.SetPopupVisible(__instance, __0);
    }
}

internal static class LobbyPressPatch
{
    internal static bool Prefix(CM_PageBase __instance)
    {
        try
        {
            bool consumed = Plugin.Driver?.SuppressLobbyPress(__instance) ?? false;
            // Returning false makes Harmony skip the original UpdateButtonPress, so a press the
            // driver consumes never reaches the page.
            return !consumed;
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogDebug(exception.Message);
            // On error the original method runs as usual.
            return true;
        }
    }
}
