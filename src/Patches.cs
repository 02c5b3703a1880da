/*
 * Harmony patches that stop player and sentry bullets from hurting players and, on the master, can
 * scale friendly damage and reflect it onto the shooter. The limb prefix returns false to skip the
 * game's limb damage for player sources or for sentry fire with an owner. Both ReceiveBulletDamage
 * prefixes pass the packet by reference into HandleIncomingBulletDamage, which rewrites its damage
 * before the game applies it. The sentry prefixes and postfixes wrap each fire call on the master,
 * setting IsSentryFire and SentryOwner as static state that the damage hooks read while that call
 * runs.
 */
using System;
using Agents;
using Il2CppInterop.Runtime.InteropTypes;   // TryCast<T>()
using Player;              // PlayerAgent
using SNetwork;            // SNet

namespace RFFPlus
{
    // ===================================================================
    // 功能 1 :命中肢体时判定(玩家子弹 / 哨戒子弹免伤)
    // ===================================================================
    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageLimb), nameof(Dam_PlayerDamageLimb.BulletDamage))]
    internal static class Patch_LimbBulletDamage
    {
        // 类型检查在方法体内用 TryCast<PlayerAgent>() 做。
        private static bool Prefix(Agent sourceAgent)
        {
            // Immunity off means the game's own limb calculation runs, even for sentry fire.
            if (!Plugin.Cfg_IgnoreFriendlyBullets.Value)
            {
                Diag.Limb("passthrough:immunity-off", sourceAgent);
                return true; // 没开 → 按原版逻辑计算伤害
            }

            // 哨戒炮开火上下文:由哨戒补丁写入 IsSentryFire + SentryOwner。
            if (ReflectPatches.IsSentryFire && ReflectPatches.SentryOwner != null)
            {
                // A sentry hit is blocked whatever sourceAgent is, but only when an owner was
                // recorded; an ownerless sentry falls through to the source checks below.
                Diag.Limb("immunity-blocked:sentry", sourceAgent);
                return false; // 跳过原版伤害计算 → 队友免伤
            }

            // 没有来源 → 留给原版
            if (sourceAgent == null) { Diag.Limb("passthrough:not-player", sourceAgent); return true; }

            // 来源是玩家(本机 或 其他玩家) → 免伤
            if (sourceAgent.TryCast<PlayerAgent>() != null)
            {
                // TryCast gives a non-null result for any PlayerAgent, so bullets from the local
                // player and from remote players are both blocked.
                Diag.Limb("immunity-blocked", sourceAgent);
                return false; // 跳过原版伤害计算 → 玩家子弹不再伤害玩家
            }

            Diag.Limb("passthrough:not-player", sourceAgent);
            return true;
        }
    }

    // ===================================================================
    // 功能 2 :在 ReceiveBulletDamage 入口根据【来源】改写伤害并反伤
    // ===================================================================
    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveBulletDamage))]
    internal static class Patch_BaseReceiveBulletDamage
    {
        /// <summary>
        /// The packet is taken by ref so that the damage.Set call in HandleIncomingBulletDamage
        /// changes what the patched method goes on to apply.
        /// </summary>
        private static void Prefix(ref pBulletDamageData data)
        {
            ReflectPatches.HandleIncomingBulletDamage(ref data, "base");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveBulletDamage))]
    internal static class Patch_LocalReceiveBulletDamage
    {
        private static void Prefix(ref pBulletDamageData data)
        {
            ReflectPatches.HandleIncomingBulletDamage(ref data, "local");
        }
    }

    // ---------------------------------------------------------------
    // 哨戒炮上下文标记
    // 哨戒开火路径 (Patch_Sentry*) 把 ReflectPatches.IsSentryFire 置为 true,
    // 并记下哨戒主人,供免伤与反伤判定使用
    // ---------------------------------------------------------------
    [HarmonyLib.HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), nameof(SentryGunInstance_Firing_Bullets.FireBullet))]
    internal static class Patch_SentryFireBullet
    {
        private static void Prefix(SentryGunInstance_Firing_Bullets __instance)
        {
            // Only the master sets the flags, so on a client IsSentryFire stays false and sentry
            // hits are judged by their source agent alone.
            if (!SNet.IsMaster) return;
            // The previous flag value gates the log, so it is written only when sentry fire was
            // not already marked.
            var wasSentryFire = ReflectPatches.IsSentryFire;
            ReflectPatches.IsSentryFire = true;
            var core = __instance.m_core;
            ReflectPatches.SentryOwner = core != null ? core.Owner : null;
            // 只在「开火边界」打一条(避免连发刷屏)
            if (!wasSentryFire) Diag.Sentry("burst-begin", true, ReflectPatches.SentryOwner);
        }
        private static void Postfix()
        {
            if (!SNet.IsMaster) return;
            // Clearing both fields here keeps later non-sentry hits from being judged as sentry
            // fire.
            ReflectPatches.IsSentryFire = false;
            ReflectPatches.SentryOwner = null;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), nameof(SentryGunInstance_Firing_Bullets.UpdateFireShotgunSemi))]
    internal static class Patch_SentryUpdateFireShotgunSemi
    {
        private static void Prefix(SentryGunInstance_Firing_Bullets __instance)
        {
            if (!SNet.IsMaster) return;
            var wasSentryFire = ReflectPatches.IsSentryFire;
            ReflectPatches.IsSentryFire = true;
            var core = __instance.m_core;
            ReflectPatches.SentryOwner = core != null ? core.Owner : null;
            if (!wasSentryFire) Diag.Sentry("burst-begin-shotgun", true, ReflectPatches.SentryOwner);
        }
        private static void Postfix()
        {
            if (!SNet.IsMaster) return;
            ReflectPatches.IsSentryFire = false;
            ReflectPatches.SentryOwner = null;
        }
    }

    internal static class ReflectPatches
    {
        // 哨戒炮开火上下文标记(见 Patch_SentryFireBullet / UpdateFireShotgunSemi)
        internal static bool IsSentryFire = false;
        // 当前这发哨戒子弹的主人:在开火入口根据 m_core.Owner 写入。
        internal static PlayerAgent SentryOwner = null;

        /// <summary>
        /// point is used only as a label in the diagnostic log.
        /// </summary>
        public static void HandleIncomingBulletDamage(ref pBulletDamageData data, string point)
        {
            var enableIgnore = Plugin.Cfg_IgnoreFriendlyBullets.Value;
            var enableReflect = Plugin.Cfg_ReflectEnabled.Value;

            if (!enableIgnore && !enableReflect)
            {
                Diag.Receive(point, "passthrough:immunity-off", IsSentryFire, null);
                return;
            }

            // 免伤/反伤权威在主机。
            if (!SNet.IsMaster) { Diag.Receive(point, "skip:not-master", IsSentryFire, null); return; }

            // While sentry fire is marked, the recorded owner stands in as the shooter and
            // data.source is never read.
            var sentryFire = IsSentryFire;
            PlayerAgent prePlayerAgent;
            if (sentryFire)
            {
                prePlayerAgent = SentryOwner;
            }
            else
            {
                Agent preAgent = null;
                if (!data.source.TryGet(ref preAgent) || preAgent == null)
                {
                    Diag.Receive(point, "passthrough:not-player", sentryFire, null);
                    return;
                }
                prePlayerAgent = preAgent.TryCast<PlayerAgent>();
            }
            // An ownerless sentry, or a source that is not a PlayerAgent, leaves the packet
            // untouched.
            if (prePlayerAgent == null) { Diag.Receive(point, "passthrough:not-player", sentryFire, null); return; }
            var preDamage = prePlayerAgent.Damage;
            if (preDamage == null) { Diag.Receive(point, "skip:no-damage-comp", sentryFire, prePlayerAgent); return; }
            var preHealthMax = preDamage.HealthMax;
            // The damage is decoded against the shooter's HealthMax, and the Set below re-encodes
            // it with the same value, so the scale stays consistent.
            var preOriginal = data.damage.Get(preHealthMax);
            if (preOriginal <= 0f) { Diag.Receive(point, "skip:zero-original", sentryFire, prePlayerAgent); return; }

            float newDamage;
            string verdict;
            // With reflect on, the victim takes original × FFMulti, for example 20 × 0.5 = 10, or
            // 0 at the default multiplier; with reflect off but immunity on, the damage becomes 0.
            if (enableReflect)
            {
                // 队友被打者的实受伤倍率: 0 = 完全免伤
                newDamage = preOriginal * Plugin.Cfg_FFMulti.Value;
                verdict = "reflect-applied";
            }
            else { newDamage = 0f; verdict = sentryFire ? "immunity-blocked:sentry" : "immunity-blocked"; }

            // 回写本次实受伤
            data.damage.Set(newDamage, preHealthMax);

            if (!enableReflect)
            {
                Diag.Receive(point, verdict, sentryFire, prePlayerAgent, preOriginal, newDamage);
                return;
            }

            // 按原始伤害反噬开枪者
            float reflected = Math.Clamp(preOriginal * Plugin.Cfg_ReflectMulti.Value, 0f, preHealthMax);
            // The lower bound is 0.001 when ReflectToDeath is off, so reflection can bring the
            // shooter down to almost nothing but never kill them; for example, health 20 minus 25
            // gives 0.001.
            float newHealth = Math.Clamp(preDamage.Health - reflected, Plugin.Cfg_ReflectToDeath.Value ? 0f : 0.001f, preHealthMax);
            preDamage.SendSetHealth(newHealth);
            // newHealth can only be exactly 0 when the clamp's lower bound was 0, so the death
            // message is sent only when ReflectToDeath is on.
            if (newHealth == 0f && Plugin.Cfg_ReflectToDeath.Value)
            {
                preDamage.SendSetDead(true);
            }

            Diag.Receive(point, verdict, sentryFire, prePlayerAgent, preOriginal, newDamage, reflected, newHealth);
        }
    }
}
