// Stand-in for the game's classes, which can't be had here: players, their damage objects and limbs,
// and sentries, with just enough behaviour for a bullet to travel from a shooter to a victim's health.
using System;
using System.Runtime.CompilerServices;
using Agents;
using Il2CppInterop.Runtime.InteropTypes;
using Player;

namespace Agents
{
    /// <summary>
    /// Damage travels from a sentry's fire or a limb hit to a victim's health: the limb packs the
    /// amount as a 16-bit fraction of HealthMax, the damage object unpacks it with the source
    /// agent, and OnIncomingDamage subtracts it from Health, never below zero. A shotgun volley
    /// repeats this once per pellet.
    /// </summary>
    public enum AgentType
    {
        Player,
        Enemy,
        Sentry
    }

    public class Agent : UnityEngine.Object
    {
        public AgentType m_type;
    }
}

namespace Player
{
    public class PlayerAgent : Agent
    {
        public Dam_PlayerDamageLocal Damage;
        public SNetwork.SNet_Player Owner;
        public PlayerLocomotion Locomotion;
    }

    public class PlayerLocomotion : UnityEngine.Object
    {
        public enum PLOC_State
        {
            Stand,
            Downed
        }

        public PLOC_State m_currentStateEnum;
    }
}

namespace SNetwork
{
    public static class SNet
    {
        /// <summary>True on the host; the host sets it.</summary>
        public static bool IsMaster { get; set; }
    }

    public class SNet_Player : Il2CppObjectBase
    {
        public ulong Lookup;
    }
}

/// <summary>The packet's source agent.</summary>
public struct pAgent
{
    private Agent _agent;

    public void Set(Agent agent) => _agent = agent;

    public bool TryGet(out Agent agent)
    {
        agent = _agent;
        return agent != null;
    }
}

/// <summary>A value kept as a 16-bit fraction of a maximum.</summary>
public struct UFloat16
{
    private ushort _fraction;

    public void Set(float value, float max) => _fraction = (ushort)Math.Round(Math.Clamp(value / max, 0f, 1f) * ushort.MaxValue);

    public float Get(float max) => _fraction * max / ushort.MaxValue;
}

public struct pBulletDamageData
{
    public pAgent source;
    public UFloat16 damage;
}

public class Dam_PlayerDamageBase : UnityEngine.Object
{
    public float Health = 100f;
    public float HealthMax = 100f;
    public PlayerAgent Owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveBulletDamage(pBulletDamageData data)
    {
        data.source.TryGet(out Agent sourceAgent);
        OnIncomingDamage(data.damage.Get(HealthMax), sourceAgent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnIncomingDamage(float damage, Agent sourceAgent)
    {
        Health = Math.Max(0f, Health - damage);
    }
}

public class Dam_PlayerDamageLocal : Dam_PlayerDamageBase
{
    public bool IsDead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveBulletDamage(pBulletDamageData data)
    {
        data.source.TryGet(out Agent sourceAgent);
        OnIncomingDamage(data.damage.Get(HealthMax), sourceAgent);
    }

    public void SendSetHealth(float health) => Health = health;

    public void SendSetDead(bool dead)
    {
        IsDead = dead;
        if (dead)
            Health = 0f;
    }
}

public class Dam_PlayerDamageLimb : UnityEngine.Object
{
    public Dam_PlayerDamageBase m_base;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent)
    {
        var data = new pBulletDamageData();
        data.source.Set(sourceAgent);
        data.damage.Set(dam, m_base.HealthMax);
        m_base.ReceiveBulletDamage(data);
    }
}

public class iSentrygunInstanceCore : Il2CppObjectBase
{
    public PlayerAgent Owner;
}

public class SentryGunInstance_Firing_Bullets : UnityEngine.Object
{
    public iSentrygunInstanceCore m_core;
    /// <summary>The sentry's own agent, of type Sentry: the source of its bullets.</summary>
    public Agent m_sentryAgent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireBullet(Dam_PlayerDamageLimb target, float damage)
    {
        target.BulletDamage(damage, m_sentryAgent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFireShotgunSemi(Dam_PlayerDamageLimb target, float damage, int pellets)
    {
        for (int i = 0; i < pellets; i++)
            target.BulletDamage(damage, m_sentryAgent);
    }
}
