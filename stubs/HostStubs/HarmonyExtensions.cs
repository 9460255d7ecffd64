// Stand-in for the two Harmony calls the plug-in makes that the loader's Harmony build has and
// Lib.Harmony 2.4.3 lacks: patching one class, and removing only this instance's own patches.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
