// Stand-in for HarmonyX's Harmony.UnpatchSelf: the real Harmony (Lib.Harmony) does the patching,
// and this hands UnpatchSelf on to its UnpatchAll for the instance's own id.
namespace HarmonyLib;

public static class HarmonyUnpatchSelf
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
