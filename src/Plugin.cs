using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;            // ManualLogSource
using BepInEx.Unity.IL2CPP;       // BasePlugin
using HarmonyLib;

namespace RFFPlus
{
    [BepInPlugin("RFFPlus", "ReverseFriendlyFire Plus (Standalone)", "1.0.3")]
    public class Plugin : BasePlugin
    {
        // ===== 配置项 =====
        internal static ConfigEntry<bool>  Cfg_IgnoreFriendlyBullets;   // 启用玩家子弹免伤
        internal static ConfigEntry<bool>  Cfg_ReflectEnabled;          // 启用友伤反伤
        internal static ConfigEntry<float> Cfg_FFMulti;                 // 友伤倍率
        internal static ConfigEntry<float> Cfg_ReflectMulti;            // 反伤倍率
        internal static ConfigEntry<bool>  Cfg_ReflectToDeath;          // 反伤致死
        internal static ConfigEntry<bool>  Cfg_Verbose;                 // 诊断日志
        internal static ConfigEntry<bool>  Cfg_ClientSelfSuppress;      // 客户端自拦截

        // 重载闸门：命中读取配置与热重载互斥
        internal static ConfigReloadGate Reload;

        // 热重载时间锁
        private static DateTime _lastReloadAt = DateTime.MinValue;
        /// <summary>
        /// Guards _lastReloadAt because watcher events arrive on thread-pool threads, possibly
        /// several at once.
        /// </summary>
        private static readonly object _reloadLock = new();

        // 配置文件监听器
        private static FileSystemWatcher? _cfgWatcher;

        internal static ManualLogSource Logger;
        private Harmony? _harmony;

        public override void Load()
        {
            // Published statically so the Harmony patches and Diag can log without a plugin
            // instance.
            Logger = Log;

            // ===== 配置绑定 =====
            Cfg_IgnoreFriendlyBullets = Config.Bind("免伤模式 (任何端生效)",
                "启用玩家子弹免伤",
                true,
                "玩家（含哨戒炮）的子弹不再对玩家造成伤害。任何端装了本插件都对自己的开火生效，主机安装则对全队生效。");

            Cfg_ClientSelfSuppress = Config.Bind("免伤模式 (任何端生效)",
                "客户端自拦截",
                true,
                "非主机时，自己打中队友的子弹在发出前就把伤害清零；关闭则改为在扣血时清零。");

            Cfg_ReflectEnabled = Config.Bind("反伤模式 (主机生效)",
                "启用友伤反伤",
                true,
                "主机权威：友方子弹伤害先按友伤倍率缩放，再按反伤倍率反噬开枪者。");

            Cfg_FFMulti = Config.Bind("反伤模式 (主机生效)", "友伤倍率",
                0f, new ConfigDescription("被队友打到的实际承伤倍率，0 = 队友不掉血", new AcceptableValueRange<float>(0f, 10f)));

            Cfg_ReflectMulti = Config.Bind("反伤模式 (主机生效)", "反伤倍率",
                1f, new ConfigDescription("按原始伤害值反噬开枪者的倍率", new AcceptableValueRange<float>(0f, 10f)));

            Cfg_ReflectToDeath = Config.Bind("反伤模式 (主机生效)", "反伤致死",
                true, "反伤足以耗尽开枪者血量时，直接将其击杀");

            Cfg_Verbose = Config.Bind("诊断 (排查用)",
                "输出诊断日志",
                false, "记录每次子弹伤害命中的拦截点与处理结论，标记 [RFFPlus][diag]。默认关闭；排查「队友还是掉血」时临时打开。");

            Reload = new ConfigReloadGate(Config);

            // Started before patching so a config edit made during startup is not missed.
            StartConfigWatcher();

            // ===== 打补丁 =====
            _harmony = new Harmony("RFFPlus");
            // Patches every HarmonyPatch class in this assembly, including the limb, receive and
            // sentry hooks.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo($"[RFFPlus] 加载完成：免伤={Cfg_IgnoreFriendlyBullets.Value} 反伤={Cfg_ReflectEnabled.Value} (友伤倍率={Cfg_FFMulti.Value} 反伤倍率={Cfg_ReflectMulti.Value} 反伤致死={Cfg_ReflectToDeath.Value})");
            Log.LogInfo($"[RFFPlus] 诊断日志={Cfg_Verbose.Value}");
        }

        // 配置热重载（监听配置文件）
        private void StartConfigWatcher()
        {
            try
            {
                var cfgPath = Config.ConfigFilePath;
                var cfgDir = Path.GetDirectoryName(cfgPath);
                var cfgName = Path.GetFileName(cfgPath);
                // Filters to the single config file name so other files in the BepInEx config
                // folder do not trigger reloads.
                _cfgWatcher = new FileSystemWatcher(cfgDir, cfgName)
                {
                    NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                _cfgWatcher.Changed += OnConfigFileChanged;
                _cfgWatcher.EnableRaisingEvents = true;
                Log.LogInfo($"[RFFPlus] 配置热重载监视已启动: {cfgPath}");
            }
            catch (Exception ex)
            {
                // A watcher failure is only logged; the bound values still work until the next
                // restart.
                Log.LogWarning($"[RFFPlus] 配置监视启动失败（热重载不可用，但不影响功能）: {ex.Message}");
            }
        }

        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            // 防抖：编辑器保存可能触发多次事件
            lock (_reloadLock)
            {
                // Events within 300 ms of the last accepted one are dropped unless the file was
                // written again since the last reload. A save that fires Changed twice for one
                // write reloads once; a save in steps reloads at its final write.
                if ((DateTime.Now - _lastReloadAt).TotalMilliseconds < 300 && !Reload.IsStale) return;
                _lastReloadAt = DateTime.Now;
            }

            try
            {
                // Reload updates the existing ConfigEntry objects in place, so the patches see the
                // new values on their next hit without being re-bound.
                Reload.ReloadNow();
                Log.LogInfo($"[RFFPlus] 配置已热重载: 免伤={Cfg_IgnoreFriendlyBullets.Value} 反伤={Cfg_ReflectEnabled.Value} (友伤倍率={Cfg_FFMulti.Value} 反伤倍率={Cfg_ReflectMulti.Value} 反伤致死={Cfg_ReflectToDeath.Value})");
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[RFFPlus] 配置热重载失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Reloads now when the file was written after the last reload: an edit that the 300 ms
        /// debounce dropped, or one that the watcher has not delivered yet.
        /// </summary>
        internal static void EnsureConfigFresh()
        {
            var reload = Reload;
            if (reload == null || !reload.IsStale)
                return;
            try
            {
                reload.ReloadNow();
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[RFFPlus] 配置热重载失败: {ex.Message}");
            }
        }

        public override bool Unload()
        {
            _cfgWatcher?.Dispose();
            // The watcher is disposed first so a late file event cannot reload config after the
            // patches are gone.
            _harmony?.UnpatchSelf();
            return true;
        }
    }

    // ===== 重载闸门 =====
    /// <summary>
    /// Serialises config reloads against snapshot reads, so that a hit never reads half of a
    /// reload, and remembers the file's write time as of the last reload.
    /// </summary>
    internal sealed class ConfigReloadGate
    {
        private readonly object _lock = new();
        private readonly ConfigFile _config;
        private DateTime _reloadedWriteTime;

        internal ConfigReloadGate(ConfigFile config)
        {
            _config = config;
            _reloadedWriteTime = File.GetLastWriteTimeUtc(config.ConfigFilePath);
        }

        internal bool IsStale => File.GetLastWriteTimeUtc(_config.ConfigFilePath) != _reloadedWriteTime;

        internal void ReloadNow()
        {
            lock (_lock)
            {
                // Taken before reading, so a write during the read leaves the gate stale; recorded
                // only after a reload that succeeded, so a failed one leaves it stale too.
                var writeTime = File.GetLastWriteTimeUtc(_config.ConfigFilePath);
                _config.Reload();
                _reloadedWriteTime = writeTime;
            }
        }

        internal T ReadSnapshot<T>(Func<T> build)
        {
            lock (_lock)
                return build();
        }
    }
}
