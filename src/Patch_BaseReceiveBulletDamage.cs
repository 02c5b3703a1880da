using System;
using HarmonyLib;
using Player;

namespace RFFPlus
{
    // ============================================================
    //  RECEIVE chokepoints: decide the incoming bullet damage and open an
    //  HP-rewrite scope bound to the receiving victim, consumed by
    //  OnIncomingDamage.
    // ============================================================

    /// <summary>Base receive path.</summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), "ReceiveBulletDamage")]
    internal static class Patch_BaseReceiveBulletDamage
    {
        // __state = depth before our possible HP-rewrite scope so the
        // finalizer drops stale authority if native throws.
        private static void Prefix(Dam_PlayerDamageBase __instance,
                                   ref pBulletDamageData data,
                                   out int __state)
        {
            // Depth before the push below. The finalizer returns to it, so a throw inside native
            // receive cannot leave this victim's frame open for a later hit.
            __state = HpRewriteScope.Depth;

            HpRewritePlan plan = ReflectPatches.HandleIncomingBulletDamage(
                __instance, ref data, DamagePoint.Base);

            // Pushed even when the plan is not armed. An unarmed frame is stored as already
            // consumed, so this victim's OnIncomingDamage reports "nearest-unarmed" and skips both
            // the rewrite and the failsafe.
            HpRewriteScope.EnterReceive(__instance, plan.Armed, plan.Multiplier);
        }

        private static void Finalizer(int __state)
        {
            HpRewriteScope.RestoreDepth(__state);
        }
    }

    /// <summary>Local receive path.</summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), "ReceiveBulletDamage")]
    internal static class Patch_LocalReceiveBulletDamage
    {
        private static void Prefix(Dam_PlayerDamageLocal __instance,
                                   ref pBulletDamageData data,
                                   out int __state)
        {
            // Same depth bookkeeping as the base receive prefix, tagged with the local damage
            // point.
            __state = HpRewriteScope.Depth;

            HpRewritePlan plan = ReflectPatches.HandleIncomingBulletDamage(
                __instance, ref data, DamagePoint.Local);

            // Each receive frame is bound to this instance. OnIncomingDamage on any other player's
            // damage object cannot consume it.
            HpRewriteScope.EnterReceive(__instance, plan.Armed, plan.Multiplier);
        }

        private static void Finalizer(int __state)
        {
            HpRewriteScope.RestoreDepth(__state);
        }
    }

    // ============================================================
    //  FINAL-RECEIVE HP CHOKEPOINT.
    //
    //  OnIncomingDamage(float damage) is the common HP write for incoming
    //  damage. This prefix consumes the nearest open HpRewriteScope frame
    //  (scaling 'damage' by its multiplier) and reports identity evidence.
    //  When nothing was consumed and no scope is open, a failsafe zeroes
    //  friendly damage if ignoring friendly bullets is enabled.
    // ============================================================
    /// <summary>Final HP write — consumes the latch scope.</summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), "OnIncomingDamage")]
    internal static class Patch_PlayerOnIncomingDamage
    {
        private static void Prefix(Dam_PlayerDamageBase __instance, ref float damage, Agents.Agent sourceAgent)
        {
            try
            {
                // Damage before any rewrite, kept for the diagnostics. Example: 30 in and a
                // multiplier of 0.5 gives 15 out.
                float preHp = damage;
                HpRewriteScope.ApplyResult ar = HpRewriteScope.TryApply(__instance, ref damage);
                if (ar.Applied)
                    Diag.Hp(preHp, damage, sourceAgent);

                // Identity evidence is emitted independently of Applied so a
                // victim-mismatch leaves a trace too.
                if (ar.NeedsReport)
                {
                    if (ar.Applied)
                        Diag.HpIdentity(ar.Reason, ar.Depth, ar.VictimPointer, ar.InstancePointer,
                                        ar.VictimBound, ar.Armed);
                    else
                        Diag.HpSkip(ar.Reason, ar.Depth, ar.VictimPointer, ar.InstancePointer,
                                    ar.VictimBound, ar.Armed);
                }

                // Failsafe: ONLY when nothing above consumed and no scope is open.
                // No Master/Remote guard — the final client HP write is vetoed
                // locally too.
                if (!ar.Applied && HpRewriteScope.Depth == 0 && damage != 0f)
                {
                    // Reached only for damage arriving outside every patched detour (Depth 0) that
                    // is still nonzero. Suppression here goes by source type alone.
                    string fs = ReflectPatches.TryFailsafeSuppress(sourceAgent, ref damage);
                    if (fs != null)
                        Diag.HpFailsafe(preHp, damage, sourceAgent, fs);
                }
            }
            catch (Exception e)
            {
                // Swallowed so that no exception reaches the native caller. The damage stays at
                // whatever it held when the fault happened.
                Diag.Fault("hp", e);
            }
        }
    }
}
