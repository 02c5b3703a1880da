/*
 * Decides incoming bullet damage for the receive prefixes and holds helpers that the limb and
 * HP-write prefixes share. HandleIncomingBulletDamage first resolves the source: the recorded
 * sentry owner during a sentry fire session, otherwise the packet's source agent. It then
 * classifies the victim and a self-hit, and composes a DamageInput from one config snapshot. The
 * resolver's decision becomes an optional reflect write on the attacker plus an HpRewritePlan,
 * whose multiplier the HP-rewrite scope applies later. The sentry session is two static fields
 * that the fire prefixes set through BeginSentryBurst and put back with CaptureSentryState and
 * RestoreSentryState. On a fault, the ignore-friendly-bullets setting alone decides.
 */
using System;
using Agents;
using Player;
using SNetwork;
using UnityEngine;

namespace RFFPlus
{
    // ============================================================
    //  RECEIVE FLOOR: all damage decisions are made before native receive;
    //  the HP write itself is rewritten in OnIncomingDamage.
    // ============================================================
    internal static class ReflectPatches
    {
        // ------------------------------------------------------------
        //  SENTRY FIRE SESSION STATE
        //  A live-session flag set by the sentry fire-path Prefix and
        //  restored by Postfix/Finalizer; it classifies every receive inside
        //  the session as sentry fire owned by SentryOwner.
        // ------------------------------------------------------------
        internal static bool             IsSentryFire;
        /// <summary>
        /// These fields are static rather than per-thread and are set only on the master. The owner
        /// can be null when the sentry core or its owner is missing.
        /// </summary>
        internal static PlayerAgent      SentryOwner;

        /// <summary>ONE coherent cfg + reload read for this event.</summary>
        internal static DamageConfigSnapshot Snapshot()
        {
            // Config is refreshed before reading; when a reload helper exists, the snapshot is
            // built through it rather than directly.
            Plugin.EnsureConfigFresh();
            var reload = Plugin.Reload;
            return reload != null
                ? reload.ReadSnapshot(BuildSnapshot)
                : BuildSnapshot();
        }

        /// <summary>
        /// Every setting except client self-suppress is read directly, and that one defaults to
        /// true when its entry is null.
        /// </summary>
        private static DamageConfigSnapshot BuildSnapshot() => new DamageConfigSnapshot(
            Plugin.Cfg_IgnoreFriendlyBullets.Value,
            Plugin.Cfg_ReflectEnabled.Value,
            Plugin.Cfg_FFMulti.Value,
            Plugin.Cfg_ReflectMulti.Value,
            Plugin.Cfg_ReflectToDeath.Value,
            Plugin.Cfg_ClientSelfSuppress != null ? Plugin.Cfg_ClientSelfSuppress.Value : true);

        /// <summary>
        /// Callers keep this pair so a nested fire call restores the outer session instead of
        /// clearing it.
        /// </summary>
        internal static SentryFireState CaptureSentryState()
        {
            return new SentryFireState(IsSentryFire, SentryOwner);
        }

        internal static void RestoreSentryState(SentryFireState state)
        {
            IsSentryFire = state.WasActive;
            SentryOwner  = state.PreviousOwner;
        }

        internal static void BeginSentryBurst(SentryGunInstance_Firing_Bullets instance, string phase)
        {
            // Clients never open a session, so on them every receive is classified by its packet
            // source.
            if (!SNet.IsMaster) return;
            bool wasActive  = IsSentryFire;
            IsSentryFire    = true;
            iSentrygunInstanceCore core = instance != null ? instance.m_core : null;
            SentryOwner     = core != null ? core.Owner : null;
            // Logs only on the transition into a session; the owner is overwritten on every burst
            // either way.
            if (!wasActive)
                Diag.Sentry(phase, fire: true, SentryOwner);
        }

        /// <summary>
        /// Receive path shared by the base and local receive prefixes.
        /// Sentry sources are recognised by the fire session or the agent type;
        /// never by casting to a sentry instance.
        /// </summary>
        public static HpRewritePlan HandleIncomingBulletDamage(Dam_PlayerDamageBase victimDamage,
                                                               ref pBulletDamageData data,
                                                               DamagePoint point)
        {
            try
            {
                bool sessionSource    = IsSentryFire;
                // Resolve the source agent; inside a sentry session the owner
                // stands in for the player.
                PlayerAgent playerAgent = null;
                Agent       rawAgent    = null;
                bool agentResolved = false;
                if (sessionSource)
                {
                    // The packet source is not read during a session, so rawAgent stays null and
                    // sentry status comes from the flag alone. The owner may also be null.
                    playerAgent   = SentryOwner;
                    agentResolved = true;
                }
                else
                {
                    // A packet whose source cannot be resolved passes through untouched.
                    agentResolved = data.source.TryGet(out rawAgent) && rawAgent != null;
                    if (!agentResolved)
                    {
                        Diag.ReceivePass(point, "passthrough:not-player", sessionSource,
                            okHit: false, selfHit: false);
                        return HpRewritePlan.None;
                    }
                    // A resolved non-player agent leaves playerAgent null and is kept only if its
                    // agent type is sentry.
                    playerAgent = rawAgent.TryCast<PlayerAgent>();
                }
                // A non-player source counts as sentry only by its agent type.
                bool sentrySource  = sessionSource
                                     || (playerAgent == null && agentResolved && IsSentrySource(rawAgent));
                if (playerAgent == null && !sentrySource)
                {
                    Diag.ReceivePass(point, "passthrough:not-player", sessionSource,
                        okHit: false, selfHit: false);
                    return HpRewritePlan.None;
                }

                Dam_PlayerDamageLocal sourceDamage = playerAgent != null ? playerAgent.Damage : null;
                // okHit means an attacker health component exists; only then is source health read
                // and a reflect write possible.
                bool okHit = sourceDamage != null;

                float healthMax;
                float sourceHealthBeforeRaw;
                if (okHit)
                {
                    healthMax = sourceDamage.HealthMax;
                    sourceHealthBeforeRaw = sourceDamage.Health;
                }
                else
                {
                    // Without an attacker component, the victim's maximum health scales the packet
                    // and source health reads as zero.
                    healthMax = SafeHealthMax(victimDamage);
                    sourceHealthBeforeRaw = 0f;
                }

                // Decodes the packet's damage against healthMax; the same call is repeated after
                // the decision for the log.
                float incomingMult = data.damage.Get(healthMax);

                // Victim classification: resolved and downed state.
                bool victimResolved = false;
                bool victimDowned   = false;
                PlayerAgent victimPlayer = null;
                try
                {
                    victimPlayer = victimDamage != null ? victimDamage.Owner : null;
                    if (victimPlayer != null)
                    {
                        victimResolved = true;
                        victimDowned   = IsDowned(victimPlayer);
                    }
                }
                catch (Exception e)
                {
                    // A failed victim lookup leaves the victim unresolved and not downed instead
                    // of aborting the decision.
                    Diag.Fault("victim-lookup", e);
                    victimResolved = false;
                    victimDowned   = false;
                }

                // Self-hit detection: the same native damage object, or else
                // the same player.
                bool selfHit = false;
                try
                {
                    // A null attacker component against a non-null victim compares as Different,
                    // and unreadable pointers give Unknown. Neither counts as a self-hit, so the
                    // player comparison below decides.
                    selfHit = HpRewriteScope.CompareNativeIdentity(sourceDamage, victimDamage, out _, out _)
                            == HpRewriteScope.IdentityMatch.Same;
                }
                catch { selfHit = false; }
                if (!selfHit && victimResolved)
                {
                    try { selfHit = SamePlayer(playerAgent, victimPlayer); }
                    catch { selfHit = false; }
                }

                // Config is read once, after classification, so the whole decision uses one
                // snapshot.
                DamageConfigSnapshot cfg = Snapshot();
                DamageInput input = DamageCompose.Receive(
                    in cfg,
                    point,
                    SNet.IsMaster,
                    sentrySource,
                    sentrySource,
                    true,
                    okHit,
                    incomingMult,
                    sourceHealthBeforeRaw,
                    healthMax,
                    victimResolved,
                    victimDowned,
                    selfHit);

                DamageDecision d = DamageResolver.Resolve(in input);

                // Pass leaves the packet and HP untouched and only logs the verdict.
                if (d.Action == DamageAction.Pass)
                {
                    Diag.ReceivePass(point, d.Verdict, sentrySource,
                        okHit: okHit, selfHit: selfHit);
                    return HpRewritePlan.None;
                }

                // Reflect: retaliation writes only when policy demanded.
                if (d.ReflectAttacker && okHit)
                {
                    // Reflect writes need an attacker health component, so a sentry session
                    // without a resolved owner cannot reflect.
                    sourceDamage.SendSetHealth(d.NewAttackerHealth);
                    if (d.KillAttacker)
                        sourceDamage.SendSetDead(dead: true);
                }

                Diag.Receive(in input, in d, point, incomingMult, victimResolved,
                    victimDowned, data.damage.Get(healthMax));

                // The decision's HP value becomes the multiplier of an armed plan; no value means
                // no scope is armed.
                if (!d.HpWrite.HasValue)
                    return HpRewritePlan.None;
                return new HpRewritePlan(armed: true, multiplier: d.HpWrite.Value);
            }
            catch (Exception e)
            {
                Diag.Fault("receive", e);
                try
                {
                    // Fault fallback: master writes an authoritative 0 through
                    // the HP scope; clients zero the packet damage.
                    if (Plugin.Cfg_IgnoreFriendlyBullets != null
                        && Plugin.Cfg_IgnoreFriendlyBullets.Value)
                    {
                        // The master arms a zero multiplier so the HP write scales to zero.
                        // Clients instead zero the packet damage and return no plan.
                        if (SNet.IsMaster)
                            return new HpRewritePlan(armed: true, multiplier: 0f);
                        data.damage.Set(0f, SafeHealthMax(victimDamage));
                        Diag.LocalPacketSuppressed(point, sourceIsSentry: false);
                    }
                }
                catch (Exception fe) { Diag.Fault("receive-fallback", fe); }
                // Also reached when the setting is off or the fallback itself throws, leaving
                // native damage as it was.
                return HpRewritePlan.None;
            }
        }

        internal static bool IsSentrySource(Agent agent)
        {
            if (agent == null)
                return false;
            try
            {
                // Any exception while reading the agent type counts as not sentry.
                return agent.m_type == AgentType.Sentry;
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsFriendlyFireSource(Agent agent)
        {
            if (agent == null)
                return false;
            try
            {
                // A throwing player cast falls through to the sentry check instead of returning
                // false.
                if (agent.TryCast<PlayerAgent>() != null)
                    return true;
            }
            catch
            {
            }
            return IsSentrySource(agent);
        }

        /// <summary>
        /// Failsafe: zero friendly damage by source only when ignoring friendly
        /// bullets is on. Never uses victim instance identity.
        /// </summary>
        internal static string TryFailsafeSuppress(Agent sourceAgent, ref float damage)
        {
            try
            {
                // A null source, an off or missing setting, or a source that is neither player nor
                // sentry leaves damage unchanged and returns null, which the caller reads as no
                // suppression.
                if (Plugin.Cfg_IgnoreFriendlyBullets == null || !Plugin.Cfg_IgnoreFriendlyBullets.Value)
                    return null;
                if (!IsFriendlyFireSource(sourceAgent))
                    return null;
                damage = 0f;
                return IsSentrySource(sourceAgent) ? "on-incoming-failsafe:sentry" : "on-incoming-failsafe:player";
            }
            catch (Exception e)
            {
                Diag.Fault("hp-failsafe", e);
                return null;
            }
        }

        internal static float SafeHealthMax(Dam_PlayerDamageBase victim)
        {
            try
            {
                if (victim != null)
                {
                    float m = victim.HealthMax;
                    // Rejects zero, negative, infinite and NaN maxima. For example, a HealthMax of
                    // 0 or an unreadable victim both yield 1.
                    if (m > 0f && !float.IsInfinity(m) && !float.IsNaN(m))
                        return m;
                }
            }
            catch { }
            return 1f; // defensive default when victim unreadable
        }

        /// <summary>
        /// True when both agents are the same player: by network lookup when
        /// both are readable, otherwise by native pointer.
        /// </summary>
        internal static bool SamePlayer(PlayerAgent a, PlayerAgent b)
        {
            if (a == null || b == null) return false;
            // Reference equality short-circuits; otherwise network lookups decide when both are
            // non-zero.
            if ((object)a == (object)b) return true;
            // Prefer the owner's network lookup — unique per peer and survives
            // wrapper drift.
            try
            {
                ulong lookupA = PlayerLookup(a);
                ulong lookupB = PlayerLookup(b);
                // If either lookup is zero, the comparison falls through to native pointers.
                if (lookupA != 0UL && lookupB != 0UL)
                    return lookupA == lookupB;
            }
            catch { /* fall through to pointer identity */ }
            try
            {
                long pa = (long)a.Pointer;
                long pb = (long)b.Pointer;
                if (pa != 0L && pb != 0L)
                    return pa == pb;
            }
            catch
            {
            }
            // Unreadable identity never counts as the same player, so self-hit detection leans
            // toward not self.
            return false;
        }

        internal static ulong PlayerLookup(PlayerAgent player)
        {
            if (player == null)
                return 0UL;
            try
            {
                SNet_Player owner = player.Owner;
                if (owner == null)
                    return 0UL;
                // Zero doubles as the unavailable marker that SamePlayer checks for.
                return owner.Lookup;
            }
            catch
            {
                // torn-down PlayerAgent / unready SNet_Player.
                return 0UL;
            }
        }

        /// <summary>
        /// True when the player's locomotion is in the downed state.
        /// </summary>
        internal static bool IsDowned(PlayerAgent agent)
        {
            if (agent == null) return false;
            try
            {
                PlayerLocomotion loco = agent.Locomotion;
                if (loco == null) return false;
                // Only the Downed locomotion state counts. A missing locomotion or a thrown read
                // counts as not downed, and a thrown read is also logged.
                return loco.m_currentStateEnum == PlayerLocomotion.PLOC_State.Downed;
            }
            catch (Exception e)
            {
                Diag.Fault("downed-probe", e);
                return false;
            }
        }
    }
}
