/*
 * Sets up what a loader and the game would provide for each test. It sets SNet.IsMaster, deletes
 * the config file, then loads a new plugin, with two players whose lookups are 1 and 2. Shoot
 * sends a bullet through a fresh limb, Edit rewrites one line of the file, and Dispose unloads the
 * plugin.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Agents;
using Player;
using SNetwork;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RFFPlus.Tests
{
    /// <summary>The loader's and the game's part: a loaded plugin, a fresh config file, players A and B.</summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Has to match the file the plugin's config is written to, or Edit and ConfigText would
        /// read a different file.
        /// </summary>
        private static readonly string ConfigPath = Path.GetFullPath("BepInEx/config/RFFPlus.cfg");

        internal readonly Plugin Plugin;
        internal readonly PlayerAgent A = NewPlayer(1);
        internal readonly PlayerAgent B = NewPlayer(2);

        internal Session(bool master = true)
        {
            SNet.IsMaster = master;
            // Deleting first means Load binds every setting at its default and writes a new file.
            if (File.Exists(ConfigPath))
                File.Delete(ConfigPath);
            Plugin = new Plugin();
            Plugin.Load();
        }

        internal static PlayerAgent NewPlayer(ulong lookup)
        {
            var player = new PlayerAgent
            {
                m_type = AgentType.Player,
                Owner = new SNet_Player { Lookup = lookup },
                Locomotion = new PlayerLocomotion(),
            };
            player.Damage = new Dam_PlayerDamageLocal { Owner = player };
            return player;
        }

        internal static void Shoot(Agent shooter, Dam_PlayerDamageBase victim, float dam)
        {
            new Dam_PlayerDamageLimb { m_base = victim }.BulletDamage(dam, shooter);
        }

        /// <summary>Edits one setting in the config file, as a user would.</summary>
        internal static void Edit(string key, string value)
        {
            string text = File.ReadAllText(ConfigPath);
            // Multiline mode replaces the whole "key = value" line, and the key goes into the
            // pattern unescaped.
            File.WriteAllText(ConfigPath, Regex.Replace(text, $"(?m)^{key} = .*$", $"{key} = {value}"));
        }

        internal static string ConfigText => File.ReadAllText(ConfigPath);

        public void Dispose() => Plugin.Unload();
    }
}
