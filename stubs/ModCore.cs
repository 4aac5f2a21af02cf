// Stand-in for the maker's helper library (ModCore), a small working replacement: the match's
// players and events, texts.json loading, rebindable hot keys, the plug-in's on/off switch, method
// patches (through Lib.Harmony) and raw memory reads.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using BepInEx.Configuration;
using BepInEx.Logging;
using DiceKingdoms.Game;
using HarmonyLib;

namespace MelsaNex.ModCore
{
    /// <summary>One player of the match, read from the game now.</summary>
    public sealed record MatchPlayer(string Name, bool IsLocal, Player Game, PlayerIsland Island);

    /// <summary>Texts of one plug-in, in the game's language with English as fallback.</summary>
    public sealed class TextSet(Dictionary<string, Dictionary<string, string>> byLanguage)
    {
        /// <summary>The text for a key; null when neither the language nor English has it.</summary>
        public string? Get(string key)
        {
            if (byLanguage.TryGetValue(Localization.Language, out var texts) && texts.TryGetValue(key, out var s)) return s;
            return byLanguage.TryGetValue("en", out var en) && en.TryGetValue(key, out s) ? s : null;
        }

        public string? Get(string key, params object[] values) => Get(key) is { } s ? string.Format(s, values) : null;
    }

    public static class ModCore
    {
        public static class Players
        {
            public static IReadOnlyList<MatchPlayer> All =>
                Match.Players.Select(p => new MatchPlayer(p.name, p.isLocal, p, p.island)).ToList();
            public static MatchPlayer? Local => All.FirstOrDefault(p => p.IsLocal);
        }

        public static class Match
        {
            public static bool InMatch => DiceKingdoms.Game.Match.Running;
            public static IReadOnlyList<Player> Players => DiceKingdoms.Game.Match.Players;
            public static event Action? Started, Ended, Reset;

            static Match()
            {
                DiceKingdoms.Game.Match.Started += () => Started?.Invoke();
                DiceKingdoms.Game.Match.Ended += () => Ended?.Invoke();
                DiceKingdoms.Game.Match.WasReset += () => Reset?.Invoke();
            }
        }

        public static class Texts
        {
            public static event Action? LanguageChanged;

            static Texts() => Localization.Changed += () => LanguageChanged?.Invoke();

            /// <summary>Reads <paramref name="file"/> ({ "en": { key: text }, ... }) from the folder, or beside the calling plug-in when none is given.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static TextSet Load(string file, string? folder)
            {
                folder ??= Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) ?? ".";
                var texts = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(Path.Combine(folder, file)));
                return new TextSet(texts ?? new());
            }
        }

        public static class Hotkeys
        {
            private static readonly List<(ConfigEntry<string> key, Action action, Func<bool> when)> _keys = new();

            /// <summary>Binds the key as a config entry (so it can be rebound) and runs the action on its press while the condition holds.</summary>
            public static void Add(ConfigFile config, string id, string label, string defaultKey, Action action, Func<bool> condition) =>
                _keys.Add((config.Bind("Hotkeys", id, defaultKey, label), action, condition));

            /// <summary>A key press from the host, such as "R" or "Ctrl+Z". Returns how many actions ran.</summary>
            public static int Press(string keys)
            {
                int ran = 0;
                foreach (var (key, action, when) in _keys.ToList())
                    if (string.Equals(key.Value.Replace(" ", ""), keys.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) && when())
                    {
                        action();
                        ran++;
                    }
                return ran;
            }
        }

        public static class Mods
        {
            /// <summary>The plug-in's on/off entry (section "Mod", key "Enabled").</summary>
            public static ModSwitch Switch(ConfigFile config, bool defaultOn, bool restartNeeded, string description) =>
                new(config.Bind("Mod", "Enabled", defaultOn, description));
        }
    }

    public sealed class ModSwitch(ConfigEntry<bool> entry)
    {
        /// <summary>Calls <paramref name="on"/> or <paramref name="off"/> at each change, and on at once when the switch is already on.</summary>
        public ModSwitch WhenOn(Action on, Action off)
        {
            entry.SettingChanged += (_, _) => (entry.Value ? on : off)();
            if (entry.Value) on();
            return this;
        }
    }
}

namespace MelsaNex.ModCore.Tools
{
    /// <summary>Registers patches that can be switched on and off, applied with Lib.Harmony.</summary>
    public sealed class Patcher(string id, ManualLogSource log)
    {
        private readonly Harmony _harmony = new(id);
        private readonly List<PatchSwitch> _switches = new();

        public PatchSwitch Switch(Type type, string method, Type patchType, string? prefix, string? postfix)
        {
            MethodInfo target = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method);
            HarmonyMethod? Hook(string? name) => name == null ? null : new HarmonyMethod(AccessTools.Method(patchType, name) ?? throw new MissingMethodException(patchType.Name, name));
            var s = new PatchSwitch(_harmony, target, Hook(prefix), Hook(postfix));
            _switches.Add(s);
            return s;
        }

        /// <summary>Logs what was registered.</summary>
        public void Summary()
        {
            foreach (var s in _switches)
                log.LogInfo($"patch {s.Target.DeclaringType?.Name}.{s.Target.Name}" + (s.Prefix != null ? " prefix " + s.Prefix.method.Name : "") +
                    (s.Postfix != null ? " postfix " + s.Postfix.method.Name : "") + (s.On ? " (on)" : " (off)"));
            log.LogInfo($"{_switches.Count} patch(es) registered");
        }
    }

    /// <summary>A patch that is in the method only while On.</summary>
    public sealed class PatchSwitch(Harmony harmony, MethodInfo target, HarmonyMethod? prefix, HarmonyMethod? postfix)
    {
        private bool _on;
        public MethodInfo Target => target;
        public HarmonyMethod? Prefix => prefix;
        public HarmonyMethod? Postfix => postfix;

        public bool On
        {
            get => _on;
            set
            {
                if (value == _on) return;
                _on = value;
                if (value) harmony.Patch(target, prefix, postfix);
                else harmony.Unpatch(target, HarmonyPatchType.All, harmony.Id);
            }
        }
    }

    public static class Mem
    {
        public static int ReadInt(IntPtr ptr, int offset) => Marshal.ReadInt32(ptr, offset);
    }
}
