using BepInEx;
using HarmonyLib;

namespace DynamicBoneBurst.BepInExExample
{
    /// <summary>
    /// The class BepInEx loads. It creates the driver and patches DynamicBone, so every bone in the
    /// game is handed to the driver and simulated by the jobs instead of by itself.
    /// </summary>
    [BepInPlugin(Guid, "DynamicBoneBurst", "1.0.0")]
    public sealed class DynamicBoneBurstPlugin : BaseUnityPlugin
    {
        public const string Guid = "dynamicboneburst.bepinexexample";

        private void Awake()
        {
            DynamicBoneJobDriver.EnsureCreated();
            new Harmony(Guid).PatchAll(typeof(DynamicBoneBurstPlugin).Assembly);
        }
    }

    /// <summary>
    /// The hooks read DynamicBoneJobDriver.Instance on each call, so after the driver is destroyed
    /// they do nothing.
    /// </summary>
    [HarmonyPatch(typeof(DynamicBone))]
    internal static class DynamicBoneHooks
    {
        // Skipping the bone's own Start keeps its own simulation from ever being set up.
        [HarmonyPrefix]
        [HarmonyPatch("Start")]
        private static bool Start(DynamicBone __instance)
        {
            DynamicBoneJobDriver.Instance?.OnDynamicBoneStart(__instance);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnEnable")]
        private static bool OnEnable(DynamicBone __instance)
        {
            DynamicBoneJobDriver.Instance?.OnDynamicBoneEnable(__instance);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnDisable")]
        private static bool OnDisable(DynamicBone __instance)
        {
            DynamicBoneJobDriver.Instance?.OnDynamicBoneDisable(__instance);
            return false;
        }

        // The bone keeps the weight too, which it answers while the driver does not track it.
        [HarmonyPostfix]
        [HarmonyPatch("SetWeight")]
        private static void SetWeight(DynamicBone __instance, float weight)
        {
            DynamicBoneJobDriver.Instance?.OnDynamicBoneSetWeight(__instance, weight);
        }

        [HarmonyPostfix]
        [HarmonyPatch("GetWeight")]
        private static void GetWeight(DynamicBone __instance, ref float __result)
        {
            DynamicBoneJobDriver driver = DynamicBoneJobDriver.Instance;
            if (driver != null && driver.TryGetDynamicBoneWeight(__instance, out float weight))
            {
                __result = weight;
            }
        }
    }
}
