using System;
using Agents;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;

namespace RFFPlus
{
    /// <summary>
    /// 诊断日志,由配置开关控制。
    ///
    /// 锚点:
    ///   1. 玩家受击 —— Dam_PlayerDamageBase / Dam_PlayerDamageLocal.ReceiveBulletDamage(pBulletDamageData)。
    ///   2. 命中肢体 —— Dam_PlayerDamageLimb.BulletDamage。
    ///   3. 哨戒开火 —— SentryGunInstance_Firing_Bullets.FireBullet / UpdateFireShotgunSemi。
    ///
    /// 每个点记录: 点位 / 结论 / 来源(玩家/非玩家/无) / 哨戒 / 免伤反伤开关 /
    /// Master / 原伤 / 被打者实受伤 / 反伤值 / 新血量。排查后关掉即可 (Cfg_Verbose = false)。
    /// </summary>
    internal static class Diag
    {
        /// <summary>运行时开关(可热重载)。读不到时按关闭处理。</summary>
        internal static bool Enabled
        {
            get
            {
                // Any failure reading the config entry, such as before binding or during a reload,
                // counts as off, so diagnostics never throw into a damage hook.
                try { return Plugin.Cfg_Verbose != null && Plugin.Cfg_Verbose.Value; }
                catch { return false; }
            }
        }

        internal static string Master
        {
            get
            {
                // "?" marks that the network state could not be read; the log line is still
                // written rather than aborting.
                try { return SNet.IsMaster ? "True" : "False"; }
                catch { return "?"; }
            }
        }

        /// <summary>来源角色: player / non-player / none=查不到。</summary>
        internal static string SourceKind(Agent agent)
        {
            if (agent == null) return "none";
            try
            {
                // "unknown" is returned only when the cast itself throws; a null agent was already
                // reported as "none".
                return agent.TryCast<PlayerAgent>() != null ? "player" : "non-player";
            }
            catch { return "unknown"; }
        }

        /// <summary>命中肢体判定点。</summary>
        internal static void Limb(string verdict, Agent sourceAgent)
        {
            if (!Enabled) return;
            // Reads Cfg_IgnoreFriendlyBullets.Value directly, so this must only be called after
            // the plugin has bound its config.
            Plugin.Logger.LogInfo($"[RFFPlus][diag] limb verdict={verdict} source={SourceKind(sourceAgent)} sentry={B(ReflectPatches.IsSentryFire)} immunity={B(Plugin.Cfg_IgnoreFriendlyBullets.Value)} master={Master}");
        }

        /// <summary>The limb hook's decision, logged as the limb verdict.</summary>
        internal static void Limb(in DamageInput input, in DamageDecision decision, Agent sourceAgent, float dam)
        {
            Limb(decision.Verdict, sourceAgent);
        }

        /// <summary>受击钩子 / 最终伤害点。</summary>
        internal static void Receive(string point, string verdict, bool sentry, Agent attacker, float original = 0f, float victim = 0f, float reflected = 0f, float newHealth = 0f, string source = null)
        {
            if (!Enabled) return;
            Plugin.Logger.LogInfo($"[RFFPlus][diag] receive point={point} verdict={verdict} source={source ?? SourceKind(attacker)} sentry={B(sentry)} master={Master} immunity={B(Plugin.Cfg_IgnoreFriendlyBullets.Value)} reflect={B(Plugin.Cfg_ReflectEnabled.Value)} original={original:0.###} victim={victim:0.###} reflected={reflected:0.###} newHealth={newHealth:0.###}");
        }

        /// <summary>A receive hook letting the hit through, before or by the decision.</summary>
        internal static void ReceivePass(DamagePoint point, string verdict, bool sentry, bool okHit, bool selfHit)
        {
            // okHit is false when no player's damage object stands behind the source: a source
            // that is neither a player nor a sentry, or a sentry with no owner.
            Receive(Name(point), verdict, sentry, null, source: okHit ? "player" : "non-player");
        }

        /// <summary>A receive hook's decision and figures.</summary>
        internal static void Receive(in DamageInput input, in DamageDecision decision, DamagePoint point, float incoming, bool victimResolved, bool victimDowned, float after)
        {
            float victim = decision.HpWrite.HasValue ? incoming * decision.HpWrite.Value : after;
            float reflected = decision.ReflectAttacker ? input.SourceHealth - decision.NewAttackerHealth : 0f;
            Receive(Name(point), decision.Verdict, input.SentryFire, null, incoming, victim, reflected,
                decision.NewAttackerHealth, source: input.SourceIsSentry ? "non-player" : "player");
        }

        /// <summary>The final HP write, rewritten by an open frame.</summary>
        internal static void Hp(float before, float after, Agent source, string failsafe = null)
        {
            if (!Enabled) return;
            Plugin.Logger.LogInfo($"[RFFPlus][diag] hp before={before:0.###} after={after:0.###} source={SourceKind(source)} master={Master}" + (failsafe == null ? "" : $" failsafe={failsafe}"));
        }

        /// <summary>The final HP write zeroed by the failsafe: friendly damage outside every hook.</summary>
        internal static void HpFailsafe(float before, float after, Agent source, string reason) => Hp(before, after, source, reason);

        /// <summary>A frame applied although the victim's identity was not proven by pointer.</summary>
        internal static void HpIdentity(string reason, int depth, long victimPointer, long instancePointer, bool victimBound, bool armed)
            => HpFrame("hp-identity", reason, depth, victimPointer, instancePointer, victimBound, armed);

        /// <summary>A frame not applied, with the reason.</summary>
        internal static void HpSkip(string reason, int depth, long victimPointer, long instancePointer, bool victimBound, bool armed)
            => HpFrame("hp-skip", reason, depth, victimPointer, instancePointer, victimBound, armed);

        private static void HpFrame(string kind, string reason, int depth, long victimPointer, long instancePointer, bool victimBound, bool armed)
        {
            if (!Enabled) return;
            Plugin.Logger.LogInfo($"[RFFPlus][diag] {kind} reason={reason} depth={depth} victim=0x{victimPointer:X} instance=0x{instancePointer:X} bound={B(victimBound)} armed={B(armed)}");
        }

        /// <summary>A client zeroed its bullet's damage before the packet was sent.</summary>
        internal static void LocalPacketSuppressed(DamagePoint point, bool sourceIsSentry)
        {
            if (!Enabled) return;
            Plugin.Logger.LogInfo($"[RFFPlus][diag] packet-suppressed point={Name(point)} sentry={B(sourceIsSentry)} master={Master}");
        }

        /// <summary>An exception a hook swallowed: written as a warning whatever the switch says.</summary>
        internal static void Fault(string where, Exception e)
        {
            Plugin.Logger?.LogWarning($"[RFFPlus][diag] fault where={where} {e.GetType().Name}: {e.Message}");
        }

        /// <summary>哨戒开火判定边界。</summary>
        internal static void Sentry(string phase, bool fire, Agent owner)
        {
            if (!Enabled) return;
            // A null owner logs as "none" before SourceKind is consulted, matching the sentry path
            // where m_core may be missing.
            Plugin.Logger.LogInfo($"[RFFPlus][diag] sentry phase={phase} active={B(fire)} owner={(owner == null ? "none" : SourceKind(owner))} master={Master}");
        }

        private static string B(bool v) => v ? "True" : "False";

        private static string Name(DamagePoint point) => point.ToString().ToLowerInvariant();
    }
}
