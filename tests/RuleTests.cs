/*
 * Checks DamageResolver's verdicts for the limb and receive stages directly, without a plugin or
 * players. It then checks the static HpRewriteScope stack, which carries a damage factor from a
 * hook to the later health write. The scope tests push frames and must end with RestoreDepth(0),
 * because the stack is static and its frames would otherwise remain for the next test.
 */
using Xunit;

namespace RFFPlus.Tests
{
    // ============================================================
    //  RULES — the resolver's branches and the HP-rewrite scope.
    // ============================================================
    public class RuleTests
    {
        /// <summary>
        /// Every snapshot here uses 0.5 and 2 for the two multipliers, so a kept hit is halved and
        /// a reflection doubled, as the 80 x 2 case below shows.
        /// </summary>
        private static DamageConfigSnapshot Cfg(bool immunity = true, bool reflect = true,
                                                bool clientSuppress = true, bool toDeath = true)
            => new DamageConfigSnapshot(immunity, reflect, 0.5f, 2f, toDeath, clientSuppress);

        /// <summary>
        /// The sentry flag is passed for both sentry parameters, and every limb hit is 10.
        /// </summary>
        private static DamageDecision Limb(DamageConfigSnapshot cfg, bool master, bool sentry = false, bool player = true)
            => DamageResolver.Resolve(DamageCompose.Limb(in cfg, master, sentry, sentry, player, 10f));

        private static DamageDecision Receive(DamageConfigSnapshot cfg, bool master, float incoming = 10f,
                                              float sourceHealth = 100f, bool downed = false, bool sentry = false)
            => DamageResolver.Resolve(DamageCompose.Receive(in cfg, DamagePoint.Base, master, sentry, sentry, true,
                true, incoming, sourceHealth, 100f, true, downed, false));

        [Fact]
        public void Resolver_LimbRules()
        {
            Assert.Equal("passthrough:not-player", Limb(Cfg(), true, player: false).Verdict);
            // With both features off, the limb stage lets the hit through untouched.
            Assert.Equal("passthrough:immunity-off", Limb(Cfg(immunity: false, reflect: false), true).Verdict);
            // Reflection alone is decided at receive.
            Assert.Equal(DamageAction.Pass, Limb(Cfg(immunity: false), true).Action);

            // A client's sentry hit is zeroed in the packet itself and tagged with its source.
            DamageDecision client = Limb(Cfg(), false, sentry: true, player: false);
            Assert.True(client.PacketSuppress);
            Assert.Equal("immunity-blocked:sentry", client.Verdict);

            // With client suppression off the packet is left alone, but an HpWrite of 0 still
            // keeps the victim's health.
            DamageDecision noSuppress = Limb(Cfg(clientSuppress: false), false);
            Assert.False(noSuppress.PacketSuppress);
            Assert.Equal(0f, noSuppress.HpWrite);
            Assert.Equal("immunity-blocked", noSuppress.Verdict);
        }

        [Fact]
        public void Resolver_ReceiveRules()
        {
            Assert.Equal("passthrough:immunity-off", Receive(Cfg(immunity: false, reflect: false), true).Verdict);
            // A hit of 0 is skipped outright.
            Assert.Equal("skip:zero-original", Receive(Cfg(), true, incoming: 0f).Verdict);

            // A downed shooter is not reflected onto, yet the victim's write is still the 0.5
            // factor.
            DamageDecision downed = Receive(Cfg(), true, downed: true);
            Assert.Equal("reflect-skipped", downed.Verdict);
            Assert.Equal(0.5f, downed.HpWrite);
            Assert.False(downed.ReflectAttacker);

            // 80 x 2 takes all of the shooter's 100 health.
            DamageDecision killed = Receive(Cfg(), true, incoming: 80f);
            Assert.Equal(0f, killed.NewAttackerHealth);
            Assert.True(killed.KillAttacker);
            // 15 health against a 20-point reflection is clamped at 0.001 when ReflectToDeath is
            // off.
            DamageDecision spared = Receive(Cfg(toDeath: false), true, sourceHealth: 15f);
            Assert.Equal(0.001f, spared.NewAttackerHealth);
            Assert.False(spared.KillAttacker);

            DamageDecision client = Receive(Cfg(), false, sentry: true);
            Assert.Equal(0f, client.HpWrite);
            Assert.Equal("immunity-blocked:sentry", client.Verdict);
            // A client with immunity off leaves the receive stage to the host.
            Assert.Equal("skip:not-master", Receive(Cfg(immunity: false), false).Verdict);
        }

        [Fact]
        public void HpRewriteScope_AFrameForAnotherVictimIsLeftForItsOwn()
        {
            var x = new Dam_PlayerDamageBase();
            var y = new Dam_PlayerDamageBase();
            // The frame is for x, so a write for y must pass through at its full 10.
            HpRewriteScope.EnterReceive(x, true, 0.5f);
            float damage = 10f;
            HpRewriteScope.ApplyResult r = HpRewriteScope.TryApply(y, ref damage);
            Assert.False(r.Applied);
            Assert.Equal("victim-mismatch", r.Reason);
            Assert.Equal(10f, damage);

            // The same damage then meets x's frame: 10 times 0.5 is 5.
            Assert.True(HpRewriteScope.TryApply(x, ref damage).Applied);
            Assert.Equal(5f, damage);
            HpRewriteScope.RestoreDepth(0);
        }

        [Fact]
        public void HpRewriteScope_NestedFramesAreConsumedOnce()
        {
            var x = new Dam_PlayerDamageBase();
            // The receive frame, pushed last, is the one applied: 10 becomes 5.
            HpRewriteScope.EnterLimb(true, 0f);
            HpRewriteScope.EnterReceive(x, true, 0.5f);
            float first = 10f, second = 10f;
            Assert.True(HpRewriteScope.TryApply(x, ref first).Applied);
            // A second write under the same frames is left at 10 and reported as already consumed.
            HpRewriteScope.ApplyResult again = HpRewriteScope.TryApply(x, ref second);
            Assert.Equal(5f, first);
            Assert.False(again.Applied);
            Assert.Equal("already-consumed", again.Reason);
            Assert.Equal(10f, second);
            HpRewriteScope.RestoreDepth(0);
        }

        [Fact]
        public void HpRewriteScope_PastEightFramesTheEighthIsRead()
        {
            var x = new Dam_PlayerDamageBase();
            // Nine frames are pushed, and only the eighth (i == 7) carries 0.25.
            for (int i = 0; i < 9; i++)
                HpRewriteScope.EnterReceive(x, true, i == 7 ? 0.25f : 1f);
            float damage = 10f;
            HpRewriteScope.ApplyResult r = HpRewriteScope.TryApply(x, ref damage);
            // 10 times 0.25 is 2.5: the write read frame 8 even though the depth counter reached
            // 9.
            Assert.Equal(2.5f, damage);
            Assert.Equal(8, r.Depth);
            Assert.Equal(9, HpRewriteScope.Depth);
            HpRewriteScope.RestoreDepth(0);
            Assert.Equal(0, HpRewriteScope.Depth);
        }
    }
}
