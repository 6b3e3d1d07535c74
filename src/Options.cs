/*
 * Manages the voice volume setting. Init binds it in the plugin config and forwards every change
 * to the sound engine. It also registers a Risk of Options slider when that plugin is loaded, and
 * applies the stored value once the game finishes loading. Init sets assetBundle first because
 * RoOInit reads it for the icon.
 */
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;

namespace MioHuntress
{
    public class Options
    {
        public static AssetBundle assetBundle;

        private static bool? _rooEnabled;
        public static bool rooEnabled
        {
            get
            {
                // The check runs once and its result is cached in the nullable field, so later
                // reads skip the plugin lookup.
                if (_rooEnabled == null) _rooEnabled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
                return _rooEnabled.Value;
            }
        }

        public static ConfigEntry<float> mioVoiceVolume { get; set; }

        private static void MioVoiceVolumeSettingChanged()
        {
            // Maps the config value onto the RTPC by multiplying by 50. The default of 1 gives 50,
            // and the slider maximum of 2 gives 100.
            AkSoundEngine.SetRTPCValue("MioHuntressVoiceVolume", mioVoiceVolume.Value * 50);
        }


        public static void Init(AssetBundle assetBundle)
        {
            Options.assetBundle = assetBundle;

            mioVoiceVolume = MioHuntressPlugin.Instance.Config.Bind(
                "Sound",
                "Mio Voice Volume",
                1f,
                "How loud Mio's voice is relative to other sound effects.");
            mioVoiceVolume.SettingChanged += (obj, args) => { MioVoiceVolumeSettingChanged(); };

            if (rooEnabled) RoOInit();

            // SettingChanged fires only when the value changes, so the saved value reaches the
            // sound engine through this load hook.
            RoR2Application.onLoadFinished += OnLoadFinished;
        }

        public static void OnLoadFinished()
        {
            MioVoiceVolumeSettingChanged();
        }


        private static void RoOInit()
        {
            // Voice Volume
            // Steps of 0.01 over 0 to 2, so each step moves the RTPC by 0.5.
            var option = new StepSliderConfig()
            {
                min = 0,
                max = 2,
                increment = 0.01f
            };
            ModSettingsManager.AddOption(new StepSliderOption(mioVoiceVolume, option));

            ModSettingsManager.SetModDescription("Config options relating to the Mio Huntress skin mod.");

            ModSettingsManager.SetModIcon(assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MioHuntress\\Icons\\DefMioHuntressIcon.png"));
        }
    }
}
