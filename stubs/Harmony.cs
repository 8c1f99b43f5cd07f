/*
 * Stand-in for the one member of BepInEx's Harmony fork that the plug-in calls and Lib.Harmony
 * 2.4.3 lacks: UnpatchSelf, handed on to Lib.Harmony's UnpatchAll with the instance's own Id.
 */
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
