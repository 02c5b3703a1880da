using System;
using Agents;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using UnityEngine;

namespace RFFPlus
{
    // ============================================================
    //  LIMB LEVEL (primary FF path).
    //
    //  Prefix     : compute the damage decision for (target, source) and
    //               either zero the incoming 'dam' argument BEFORE native
    //               damage runs, or arm an HP-rewrite scope that
    //               OnIncomingDamage consumes.
    //  Finalizer  : restore the scope depth on every exit path.
    // ============================================================
    [HarmonyPatch(typeof(Dam_PlayerDamageLimb), "BulletDamage")]
    internal static class Patch_LimbBulletDamage
    {
        // IL2CPP managed callers must NEVER let an exception escape into native
        // code. On a fault the ignore-friendly-bullets setting decides alone.
        //
        // __state is the HpRewriteScope depth before this detour. If the game's
        // engine throws INSIDE BulletDamage, the finalizer drops the scope made
        // by the Prefix so stale HP authority cannot survive.
        private static bool Prefix(ref float dam, Agent sourceAgent,
                                   out int __state)
        {
            // Captured before anything is pushed. The finalizer truncates back to this depth,
            // which drops the frame pushed at the end of this prefix even if the native body
            // throws.
            __state = HpRewriteScope.Depth;

            // The original damage goes into the decision. It stays unchanged even after 'dam' is
            // zeroed below.
            float vanilla = dam;
            bool hpValid = false;
            float hp = 0f;

            try
            {
                // ---- one coherent config read ----
                DamageConfigSnapshot cfg = ReflectPatches.Snapshot();

                // SOURCE classification.
                bool sentryFire = ReflectPatches.IsSentryFire;

                bool masterContext = SNetwork.SNet.IsMaster;
                bool playerSource  = sourceAgent != null
                                     && sourceAgent.TryCast<PlayerAgent>() != null;
                bool sentrySource  = sentryFire
                                     || ReflectPatches.IsSentrySource(sourceAgent);

                // COMPOSE: settings × role/context × damage semantics.
                DamageInput input = DamageCompose.Limb(in cfg, masterContext,
                                                       sentrySource,
                                                       sentrySource,
                                                       playerSource,       vanilla);

                // DECIDE.
                DamageDecision d = DamageResolver.Resolve(in input);

                Diag.Limb(in input, in d, sourceAgent, dam);

                // APPLY.
                if (d.PacketSuppress)
                {
                    // Zeroing the argument means the native body applies and sends no damage at
                    // all. The frame pushed below stays unarmed, because hpValid remains false.
                    dam = 0f;                               // delete the packet DAMAGE
                    Diag.LocalPacketSuppressed(DamagePoint.Limb, sentryFire);
                }
                else
                {
                    // When the decision has no HP write, the frame is unarmed. OnIncomingDamage
                    // then leaves the damage as it is.
                    hpValid = d.HpWrite.HasValue;
                    if (hpValid)
                        hp = d.HpWrite.Value;
                }
            }
            catch (Exception e)
            {
                Diag.Fault("limb", e);

                // Cold fallback: friendly-fire suppress — master writes 0 through
                // the HP chokepoint, clients delete the local packet.
                try
                {
                    if (Plugin.Cfg_IgnoreFriendlyBullets != null
                        && Plugin.Cfg_IgnoreFriendlyBullets.Value)
                    {
                        if (SNetwork.SNet.IsMaster)
                        {
                            // master fallback: 0 through the master chokepoint.
                            hpValid = true;
                            // A multiplier of 0 makes OnIncomingDamage write 0 damage, whatever
                            // the incoming amount.
                            hp = 0f;
                        }
                        else
                        {
                            dam = 0f;                       // delete local packet
                        }
                    }
                }
                catch (Exception fe)
                {
                    Diag.Fault("limb-fallback", fe);
                }
            }

            // A frame is always pushed, armed or not. An unarmed frame still keeps Depth above 0,
            // so the OnIncomingDamage failsafe does not fire for this hit.
            HpRewriteScope.EnterLimb(hpValid, hp);
            // The native body always runs. Suppression happens only through the zeroed argument or
            // the HP rewrite.
            return true;
        }

        // Restore on EVERY exit path, including a native exception thrown while
        // BulletDamage's native body runs (which skips any postfix but not a
        // finalizer).
        private static void Finalizer(int __state)
        {
            // RestoreDepth only ever lowers the depth. Running it after a normal exit and after a
            // throw gives the same result.
            HpRewriteScope.RestoreDepth(__state);
        }
    }
}
