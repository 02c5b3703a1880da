using System;
using Player;

namespace RFFPlus
{
    // ============================================================
    //  DAMAGE POLICY — the settings, the hit and its context go in;
    //  one decision comes out, which the hooks then apply.
    // ============================================================
    internal enum DamagePoint
    {
        Base,
        Local,
        Limb
    }

    /// <summary>The six settings, read together for one hit.</summary>
    internal readonly struct DamageConfigSnapshot
    {
        internal readonly bool  Immunity;
        internal readonly bool  Reflect;
        internal readonly float FFMulti;
        internal readonly float ReflectMulti;
        internal readonly bool  ReflectToDeath;
        internal readonly bool  ClientSelfSuppress;

        internal DamageConfigSnapshot(bool immunity, bool reflect, float ffMulti, float reflectMulti,
                                      bool reflectToDeath, bool clientSelfSuppress)
        {
            Immunity = immunity;
            Reflect = reflect;
            FFMulti = ffMulti;
            ReflectMulti = reflectMulti;
            ReflectToDeath = reflectToDeath;
            ClientSelfSuppress = clientSelfSuppress;
        }
    }

    internal readonly struct DamageInput
    {
        internal readonly DamageConfigSnapshot Cfg;
        internal readonly DamagePoint Point;
        internal readonly bool  Master;
        /// <summary>The source counts as friendly because it is a sentry.</summary>
        internal readonly bool  SourceIsSentry;
        /// <summary>The hit is tagged as sentry fire in the verdict.</summary>
        internal readonly bool  SentryFire;
        internal readonly bool  PlayerSource;
        /// <summary>The shooter's damage object was found, so it can be reflected.</summary>
        internal readonly bool  OkHit;
        internal readonly float Incoming;
        internal readonly float SourceHealth;
        internal readonly float HealthMax;
        internal readonly bool  VictimResolved;
        internal readonly bool  VictimDowned;
        internal readonly bool  SelfHit;

        internal DamageInput(in DamageConfigSnapshot cfg, DamagePoint point, bool master,
                             bool sourceIsSentry, bool sentryFire, bool playerSource, bool okHit,
                             float incoming, float sourceHealth, float healthMax,
                             bool victimResolved, bool victimDowned, bool selfHit)
        {
            Cfg = cfg;
            Point = point;
            Master = master;
            SourceIsSentry = sourceIsSentry;
            SentryFire = sentryFire;
            PlayerSource = playerSource;
            OkHit = okHit;
            Incoming = incoming;
            SourceHealth = sourceHealth;
            HealthMax = healthMax;
            VictimResolved = victimResolved;
            VictimDowned = victimDowned;
            SelfHit = selfHit;
        }
    }

    internal static class DamageCompose
    {
        internal static DamageInput Limb(in DamageConfigSnapshot cfg, bool master,
                                         bool sourceIsSentry, bool sentryFire, bool playerSource,
                                         float incoming)
        {
            return new DamageInput(in cfg, DamagePoint.Limb, master, sourceIsSentry, sentryFire,
                playerSource, okHit: false, incoming, 0f, 0f, false, false, false);
        }

        internal static DamageInput Receive(in DamageConfigSnapshot cfg, DamagePoint point, bool master,
                                            bool sourceIsSentry, bool sentryFire, bool playerSource,
                                            bool okHit, float incoming, float sourceHealth, float healthMax,
                                            bool victimResolved, bool victimDowned, bool selfHit)
        {
            return new DamageInput(in cfg, point, master, sourceIsSentry, sentryFire, playerSource,
                okHit, incoming, sourceHealth, healthMax, victimResolved, victimDowned, selfHit);
        }
    }

    internal enum DamageAction
    {
        /// <summary>The game's damage runs unchanged.</summary>
        Pass,
        /// <summary>The victim's HP write is zeroed.</summary>
        Block,
        /// <summary>A client zeroes its own bullet's damage before the packet is sent.</summary>
        Suppress,
        /// <summary>The victim's HP write is scaled by the friendly-fire multiplier.</summary>
        Scale,
        /// <summary>Scaled, and the shooter takes the reflected damage.</summary>
        Reflect
    }

    internal readonly struct DamageDecision
    {
        internal readonly DamageAction Action;
        internal readonly string Verdict;
        internal readonly bool   PacketSuppress;
        /// <summary>The multiplier that OnIncomingDamage applies to the victim's damage; null leaves it.</summary>
        internal readonly float? HpWrite;
        internal readonly bool   ReflectAttacker;
        internal readonly float  NewAttackerHealth;
        internal readonly bool   KillAttacker;

        internal DamageDecision(DamageAction action, string verdict, float? hpWrite = null,
                                bool packetSuppress = false, bool reflectAttacker = false,
                                float newAttackerHealth = 0f, bool killAttacker = false)
        {
            Action = action;
            Verdict = verdict;
            HpWrite = hpWrite;
            PacketSuppress = packetSuppress;
            ReflectAttacker = reflectAttacker;
            NewAttackerHealth = newAttackerHealth;
            KillAttacker = killAttacker;
        }
    }

    internal static class DamageResolver
    {
        internal static DamageDecision Resolve(in DamageInput input)
        {
            DamageConfigSnapshot cfg = input.Cfg;
            string blocked = input.SentryFire ? "immunity-blocked:sentry" : "immunity-blocked";

            if (!input.PlayerSource && !input.SourceIsSentry)
                return new DamageDecision(DamageAction.Pass, "passthrough:not-player");
            if (!cfg.Immunity && !cfg.Reflect)
                return new DamageDecision(DamageAction.Pass, "passthrough:immunity-off");

            // Limb: immunity only; reflection is decided at receive.
            if (input.Point == DamagePoint.Limb)
            {
                if (!cfg.Immunity)
                    return new DamageDecision(DamageAction.Pass, "passthrough:immunity-off");
                if (!input.Master && cfg.ClientSelfSuppress)
                    return new DamageDecision(DamageAction.Suppress, blocked, packetSuppress: true);
                return new DamageDecision(DamageAction.Block, blocked, hpWrite: 0f);
            }

            if (input.Incoming <= 0f)
                return new DamageDecision(DamageAction.Pass, "skip:zero-original");

            if (cfg.Reflect && input.Master)
            {
                if (!input.OkHit || !input.VictimResolved || input.VictimDowned || input.SelfHit)
                    return new DamageDecision(DamageAction.Scale, "reflect-skipped", hpWrite: cfg.FFMulti);

                // Example: 30 incoming at a reflect multiplier of 1 takes a 20-health shooter to 0
                // with ReflectToDeath on, and to 0.001 with it off.
                float reflected = Math.Clamp(input.Incoming * cfg.ReflectMulti, 0f, input.HealthMax);
                float newHealth = Math.Clamp(input.SourceHealth - reflected,
                                             cfg.ReflectToDeath ? 0f : 0.001f, input.HealthMax);
                return new DamageDecision(DamageAction.Reflect, "reflect-applied", hpWrite: cfg.FFMulti,
                    reflectAttacker: true, newAttackerHealth: newHealth,
                    killAttacker: cfg.ReflectToDeath && newHealth == 0f);
            }

            // A client vetoes its own HP write too.
            if (cfg.Immunity)
                return new DamageDecision(DamageAction.Block, blocked, hpWrite: 0f);
            return new DamageDecision(DamageAction.Pass, "skip:not-master");
        }
    }

    /// <summary>What a receive prefix arms for the victim's OnIncomingDamage.</summary>
    internal readonly struct HpRewritePlan
    {
        internal static readonly HpRewritePlan None = default;

        internal readonly bool  Armed;
        internal readonly float Multiplier;

        internal HpRewritePlan(bool armed, float multiplier)
        {
            Armed = armed;
            Multiplier = multiplier;
        }
    }

    /// <summary>The sentry fire session as it stood before a fire call, restored after it.</summary>
    internal readonly struct SentryFireState
    {
        internal readonly bool        WasActive;
        internal readonly PlayerAgent PreviousOwner;

        internal SentryFireState(bool wasActive, PlayerAgent previousOwner)
        {
            WasActive = wasActive;
            PreviousOwner = previousOwner;
        }
    }
}
