/*
 * Drives the plugin from the console: it loads the plugin once and builds four players, A to D,
 * each with its own local damage object. It then turns every line of standard input into one hit,
 * or into a switch of SNet.IsMaster so that later hits run as host or client, and prints every
 * player's health after each line. Hits come straight from a player, from an enemy agent, or
 * through a sentry owned by a player. The plugin is unloaded only when input ends, so every
 * command runs while it is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agents;
using Player;
using RFFPlus;
using SNetwork;

namespace RFFPlus.Example
{
    // ============================================================
    //  EXAMPLE — plays the loader's part (creates the plugin, Load, Unload)
    //  and the game's part (players A-D, bullets read from stdin).
    // ============================================================
    internal static class Program
    {
        private const string Usage = "usage: master on|off | shoot A B 10 | sentry A B 10 | shotgun A B 10 3 | enemy B 10";

        private static readonly Dictionary<string, PlayerAgent> Players = new();

        private static void Main()
        {
            var plugin = new Plugin();
            plugin.Load();

            // Pre-increment gives A to D the lookups 1 to 4, so no two owners share one.
            ulong lookup = 0;
            foreach (var name in new[] { "A", "B", "C", "D" })
            {
                var player = new PlayerAgent
                {
                    m_type = AgentType.Player,
                    Owner = new SNet_Player { Lookup = ++lookup },
                    Locomotion = new PlayerLocomotion(),
                };
                // Set after the initializer because the damage object must point back at the
                // finished player.
                player.Damage = new Dam_PlayerDamageLocal { Owner = player };
                Players[name] = player;
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A rejected line prints the usage, and the health line below is still printed.
                if (!Play(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                    Console.WriteLine(Usage);
                Console.WriteLine(string.Join(" | ", Players.Select(p =>
                    $"{p.Key} {p.Value.Damage.Health:0.##}{(p.Value.Damage.IsDead ? " dead" : "")}")));
            }

            plugin.Unload();
        }

        private static bool Play(string[] w)
        {
            if (w.Length == 2 && w[0] == "master" && (w[1] == "on" || w[1] == "off"))
            {
                SNet.IsMaster = w[1] == "on";
                return true;
            }
            // The enemy command needs only a target and a damage, and its source is a fresh Enemy
            // agent rather than a player.
            if (w.Length == 3 && w[0] == "enemy" && Target(w[1]) is { } hit && float.TryParse(w[2], out float dam))
            {
                hit.BulletDamage(dam, new Agent { m_type = AgentType.Enemy });
                return true;
            }
            // Every other command needs at least a shooter, a target and a damage, so "shoot A B
            // 10" has four words. Here dam is the variable first declared in the enemy test above.
            if (w.Length < 4 || !Players.TryGetValue(w[1], out var shooter) || Target(w[2]) is not { } limb
                || !float.TryParse(w[3], out dam))
                return false;

            // Built for every command but used only by sentry and shotgun. Its core names the
            // shooter as owner, while its bullets come from a separate Sentry agent.
            var sentry = new SentryGunInstance_Firing_Bullets
            {
                m_core = new iSentrygunInstanceCore { Owner = shooter },
                m_sentryAgent = new Agent { m_type = AgentType.Sentry },
            };
            switch (w[0])
            {
                case "shoot" when w.Length == 4:
                    limb.BulletDamage(dam, shooter);
                    return true;
                case "sentry" when w.Length == 4:
                    sentry.FireBullet(limb, dam);
                    return true;
                // "shotgun A B 10 3" lands three separate 10-point bullets on B.
                case "shotgun" when w.Length == 5 && int.TryParse(w[4], out int pellets):
                    sentry.UpdateFireShotgunSemi(limb, dam, pellets);
                    return true;
            }
            // Reached for an unknown verb or a wrong word count.
            return false;
        }

        /// <summary>A limb of the named player, or null.</summary>
        private static Dam_PlayerDamageLimb Target(string name)
        {
            // Each call makes a new limb pointing at the player's one damage object, so every limb
            // of a player hits the same health.
            return Players.TryGetValue(name, out var player) ? new Dam_PlayerDamageLimb { m_base = player.Damage } : null;
        }
    }
}
