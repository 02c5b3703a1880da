using HarmonyLib;

namespace RFFPlus
{
    // ============================================================
    //  SENTRY FIRE SESSION — entered around the native bullet fire so every
    //  receive inside it classifies as sentry-owned; ALWAYS restored.
    // ============================================================

    [HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), "FireBullet")]
    internal static class Patch_SentryFireBullet
    {
        private static void Prefix(SentryGunInstance_Firing_Bullets __instance, out SentryFireState __state)
        {
            // The previous flag and owner are captured, so a nested fire call restores the outer
            // session instead of clearing it.
            __state = ReflectPatches.CaptureSentryState();
            ReflectPatches.BeginSentryBurst(__instance, "burst-begin");
        }
        /// <summary>
        /// Both Postfix and Finalizer restore the same captured values, so running both is
        /// harmless. The finalizer also covers a throw, which skips the postfix.
        /// </summary>
        private static void Postfix(SentryFireState __state) => ReflectPatches.RestoreSentryState(__state);
        private static void Finalizer(SentryFireState __state) => ReflectPatches.RestoreSentryState(__state);
    }

    // Shotgun sentries fire through a second path — cover it so their
    // hits are classified as sentry fire too.
    [HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), "UpdateFireShotgunSemi")]
    internal static class Patch_SentryUpdateFireShotgunSemi
    {
        /// <summary>
        /// Same session handling as FireBullet, with its own diagnostic phase.
        /// </summary>
        private static void Prefix(SentryGunInstance_Firing_Bullets __instance, out SentryFireState __state)
        {
            __state = ReflectPatches.CaptureSentryState();
            ReflectPatches.BeginSentryBurst(__instance, "burst-begin-shotgun");
        }
        private static void Postfix(SentryFireState __state) => ReflectPatches.RestoreSentryState(__state);
        private static void Finalizer(SentryFireState __state) => ReflectPatches.RestoreSentryState(__state);
    }
}
