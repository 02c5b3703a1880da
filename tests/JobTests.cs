/*
 * Runs whole hits through a freshly loaded plugin and checks health afterwards. The tests cover
 * immunity with reflection onto the shooter, unloading, host and client handling, scaling, death
 * by reflection, sentry shots, the direct health-write check, live config edits and diagnostic
 * output. Each test opens a Session, which deletes the config file before loading, so every
 * setting starts at its bound default. Settings are then changed through the static Plugin.Cfg_
 * entries or by editing the file.
 */
using System;
using System.IO;
using Agents;
using Xunit;

namespace RFFPlus.Tests
{
    // ============================================================
    //  JOBS — each through the loaded plugin and the game stand-in.
    // ============================================================
    public class JobTests
    {
        /// <summary>
        /// A shared source of type Enemy, used where a hit must not count as friendly.
        /// </summary>
        private static readonly Agent Enemy = new Agent { m_type = AgentType.Enemy };

        /// <summary>A victim that records the packet damage the limb sent.</summary>
        private sealed class PacketProbe : Dam_PlayerDamageLocal
        {
            /// <summary>
            /// -1 marks that no packet has arrived yet.
            /// </summary>
            internal float Packet = -1f;

            public override void ReceiveBulletDamage(pBulletDamageData data)
            {
                // Read before the base call, so this is the damage the limb put into the packet,
                // ahead of any rewrite of health.
                Packet = data.damage.Get(HealthMax);
                base.ReceiveBulletDamage(data);
            }
        }

        [Fact]
        public void Load_BindsEverySetting_AndChangesAFriendlyHit()
        {
            using var s = new Session();
            foreach (var key in new[] { "启用玩家子弹免伤", "客户端自拦截", "启用友伤反伤", "友伤倍率", "反伤倍率", "反伤致死", "输出诊断日志" })
                Assert.Contains(key + " = ", Session.ConfigText);

            // Under the defaults the friendly victim keeps its 100 and the shooter loses the 10.
            Session.Shoot(s.A, s.B.Damage, 10);
            Assert.Equal(100, s.B.Damage.Health, 2);
            Assert.Equal(90, s.A.Damage.Health, 2);
        }

        [Fact]
        public void Unload_LeavesTheSameHitUnchanged()
        {
            // Disposed at once, so the shot below runs with the plugin unloaded: B takes the plain
            // 10 and A is untouched.
            var s = new Session();
            s.Dispose();
            Session.Shoot(s.A, s.B.Damage, 10);
            Assert.Equal(90, s.B.Damage.Health, 2);
            Assert.Equal(100, s.A.Damage.Health, 2);
        }

        [Fact]
        public void Limb_BlocksAFriendlyBulletOnMasterAndClient_AndPassesAnEnemys()
        {
            foreach (bool master in new[] { true, false })
            {
                // Each pass of the loop opens and disposes its own session, once as host and once
                // as client.
                using var s = new Session(master);
                var probe = new PacketProbe { Owner = s.B };
                Session.Shoot(s.A, probe, 10);
                Assert.Equal(100, probe.Health, 2);
                // A client zeroes its own bullet before it is sent; the master rewrites the HP write.
                Assert.Equal(master ? 10 : 0, probe.Packet, 2);

                Session.Shoot(Enemy, probe, 10);
                Assert.Equal(90, probe.Health, 2);
            }
        }

        [Fact]
        public void Receive_ScalesTheVictimAndReflectsTheShooter_OnBaseAndLocal()
        {
            using var s = new Session();
            // With the victim's share at 0.5, a 10-point hit costs B 5 while A still loses the
            // full 10, so the reflection follows the unscaled damage.
            Plugin.Cfg_FFMulti.Value = 0.5f;

            Session.Shoot(s.A, s.B.Damage, 10);
            Assert.Equal(95, s.B.Damage.Health, 2);
            Assert.Equal(90, s.A.Damage.Health, 2);

            // A plain Dam_PlayerDamageBase victim is handled the same way: it drops to 95 and A
            // loses another 10, down to 80.
            var baseVictim = new Dam_PlayerDamageBase { Owner = s.B };
            Session.Shoot(s.A, baseVictim, 10);
            Assert.Equal(95, baseVictim.Health, 2);
            Assert.Equal(80, s.A.Damage.Health, 2);
        }

        [Fact]
        public void Reflect_LeavesTheShooterAlive_UnlessReflectToDeath()
        {
            using var s = new Session();
            Plugin.Cfg_ReflectToDeath.Value = false;
            // A at 5 takes 30 reflected; without ReflectToDeath it is held at 0.001 and not marked
            // dead.
            s.A.Damage.Health = 5;
            Session.Shoot(s.A, s.B.Damage, 30);
            Assert.Equal(0.001, s.A.Damage.Health, 4);
            Assert.False(s.A.Damage.IsDead);

            Plugin.Cfg_ReflectToDeath.Value = true;
            // With ReflectToDeath the same shot drops A to 0 and marks it dead, and B is never
            // hurt.
            Session.Shoot(s.A, s.B.Damage, 30);
            Assert.Equal(0, s.A.Damage.Health);
            Assert.True(s.A.Damage.IsDead);
            Assert.Equal(100, s.B.Damage.Health, 2);
        }

        [Fact]
        public void Sentry_SingleShotAndShotgun_SpareTheTeammate_ReflectTheOwner_AndEndTheSession()
        {
            using var s = new Session();
            var sentry = new SentryGunInstance_Firing_Bullets
            {
                m_core = new iSentrygunInstanceCore { Owner = s.A },
                m_sentryAgent = new Agent { m_type = AgentType.Sentry },
            };
            var limb = new Dam_PlayerDamageLimb { m_base = s.B.Damage };

            // The reflection reaches the sentry's owner, A: 10 for one shot, then 3 pellets of 10
            // take A from 90 down to 60.
            sentry.FireBullet(limb, 10);
            Assert.Equal(90, s.A.Damage.Health, 2);
            sentry.UpdateFireShotgunSemi(limb, 10, 3);
            Assert.Equal(60, s.A.Damage.Health, 2);

            Assert.Equal(100, s.B.Damage.Health, 2);
            // After both fire calls, the static sentry state must be back to empty so it cannot
            // carry into the next hit.
            Assert.False(ReflectPatches.IsSentryFire);
            Assert.Null(ReflectPatches.SentryOwner);
        }

        [Fact]
        public void HpWrite_Failsafe_ZeroesAPlayersDamageOutsideEveryHook_WhileImmunityIsOn()
        {
            using var s = new Session();
            // Calling OnIncomingDamage directly skips the limb and receive methods. A player
            // source still loses all its damage, while an enemy's 10 lands.
            s.B.Damage.OnIncomingDamage(10, s.A);
            Assert.Equal(100, s.B.Damage.Health);
            s.B.Damage.OnIncomingDamage(10, Enemy);
            Assert.Equal(90, s.B.Damage.Health);

            // With immunity off, the same player hit goes through and takes B from 90 to 80.
            Plugin.Cfg_IgnoreFriendlyBullets.Value = false;
            s.B.Damage.OnIncomingDamage(10, s.A);
            Assert.Equal(80, s.B.Damage.Health);
        }

        [Fact]
        public void HotReload_TheNextHitFollowsTheEditedFile()
        {
            using var s = new Session();
            // 0.5 halves the hit, so B drops to 95.
            Session.Edit("友伤倍率", "0.5");
            Session.Shoot(s.A, s.B.Damage, 10);
            Assert.Equal(95, s.B.Damage.Health, 2);

            // Within the watcher's 300 ms debounce: only the freshness check sees this edit.
            Session.Edit("友伤倍率", "0.25");
            // The second edit, read at once, takes a quarter of 10 off: 95 minus 2.5 is 92.5.
            Session.Shoot(s.A, s.B.Damage, 10);
            Assert.Equal(92.5, s.B.Damage.Health, 2);
        }

        [Fact]
        public void Diagnostics_WriteLimbReceiveAndHpLines_OnlyWhileVerbose()
        {
            using var s = new Session();
            string Hit()
            {
                var log = new StringWriter();
                var console = Console.Out;
                // Console output goes to the StringWriter only for the one shot and is restored in
                // finally, even if the shot throws.
                Console.SetOut(log);
                try { Session.Shoot(s.A, s.B.Damage, 10); }
                finally { Console.SetOut(console); }
                return log.ToString();
            }

            Assert.DoesNotContain("[RFFPlus][diag]", Hit());

            Plugin.Cfg_Verbose.Value = true;
            string lines = Hit();
            Assert.Contains("[RFFPlus][diag] limb verdict=immunity-blocked source=player", lines);
            Assert.Contains("[RFFPlus][diag] receive point=local verdict=reflect-applied source=player", lines);
            // before=10.001 is the 10 after the 16-bit packet round trip: 10/100 of 65535 is
            // 6553.5, rounded to 6554 and read back as about 10.00076. after=0 is the immunity
            // rewrite.
            Assert.Contains("[RFFPlus][diag] hp before=10.001 after=0 source=player", lines);
        }
    }
}
