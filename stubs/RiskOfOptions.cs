// Stand-in for the Risk of Options mod's API: no settings menu; it keeps what each mod (the calling
// assembly) registers, for the host to show.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public class ModSettings
        {
            public readonly List<StepSliderOption> options = new List<StepSliderOption>();
            public string description;
            public Sprite icon;
        }

        public static readonly Dictionary<string, ModSettings> mods = new Dictionary<string, ModSettings>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddOption(StepSliderOption option) => Mod(Assembly.GetCallingAssembly()).options.Add(option);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModDescription(string description) => Mod(Assembly.GetCallingAssembly()).description = description;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModIcon(Sprite iconSprite) => Mod(Assembly.GetCallingAssembly()).icon = iconSprite;

        private static ModSettings Mod(Assembly assembly)
        {
            var modName = assembly.GetName().Name;
            if (!mods.TryGetValue(modName, out var mod)) mods[modName] = mod = new ModSettings();
            return mod;
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class StepSliderConfig
    {
        public float min;
        public float max;
        public float increment;
    }
}

namespace RiskOfOptions.Options
{
    public class StepSliderOption
    {
        public readonly ConfigEntry<float> entry;
        public readonly StepSliderConfig config;

        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config)
        {
            entry = configEntry;
            this.config = config;
        }
    }
}
