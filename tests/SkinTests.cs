/*
 * Checks plugin startup and how the two added skins reach the game: bundle shaders and icons, skin
 * definitions on the body and lobby display prefabs, the handover to EventSub, language strings,
 * the voice volume option and warnings when a prefab is missing. Game.StartPlugin or Game.Load
 * sets things up, and Game.PluginField reads plugin fields by name. Host.LoadHuntress and
 * Host.LoadGame let a test alter or null a prefab before loading, then capture the log through
 * Game.Console.
 */
using System.Linq;
using MioHuntress;
using MwSkinAdditions;
using R2API;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using Xunit;

public class SkinTests
{
    /// <summary>
    /// Uses the first ModelSkinController found under the prefab, so body and display prefabs are
    /// read the same way.
    /// </summary>
    private static SkinDef[] Skins(GameObject prefab) => prefab.GetComponentInChildren<ModelSkinController>().skins;

    [Fact]
    public void StartLoadsTheBundleReplacesShadersSetsIconsAndTheBowStringController()
    {
        Game.StartPlugin();

        var bundle = (AssetBundle)Game.PluginField("assetBundle");
        // Bundle materials end up with the game's shaders, named by their address path.
        Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", bundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMioAlt.mat").shader.name);
        Assert.Equal("RoR2/Base/Shaders/HGCloudRemap.shader", bundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMioHuntressCharged.mat").shader.name);
        var eventSub = (EventSub)Game.PluginField("eventSub");
        // Four icons, two per skin, in the same body-then-display order as the skinDefs list
        // checked below.
        Assert.Equal(new[] { "texMioIcon", "texMioIcon", "texMioIconAlt", "texMioIconAlt" }, eventSub.options.customIcons.Select(icon => icon.name));
        Assert.True(bundle.LoadAsset<GameObject>("BowStringModifications").TryGetComponent(out BowStringModificationController _));
    }

    [Theory]
    [InlineData(3, "DefMioHuntress", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", "matMio", "DefMioHuntressIcon")]
    [InlineData(4, "DefMioHuntressAlt", "JALLANOR_SKIN_DEFMIOHUNTRESSALT_NAME", "matMioAlt", "DefMioHuntressAltIcon")]
    public void SkinIsAddedToTheBodyAndLobbyModelsWithItemDisplaysOnTheBodyOnly(int index, string name, string nameToken, string material, string icon)
    {
        var (body, display) = Game.Load();

        foreach (var prefab in new[] { body, display })
        {
            var skinController = prefab.GetComponentInChildren<ModelSkinController>();
            // Five skins: the two added ones at indices 3 and 4 after three existing ones, each
            // based on the skin at index 2.
            Assert.Equal(5, skinController.skins.Length);
            var skin = skinController.skins[index];
            Assert.Equal((name, nameToken, icon), (skin.name, skin.nameToken, skin.icon.name));
            Assert.Same(skinController.skins[2], skin.baseSkins.Single());
            var rendererInfos = skin.skinDefParams.rendererInfos;
            // Twelve renderer infos; the first uses the skin's own material with the HGStandard
            // shader, and every renderer is a direct child of the skin controller's object.
            Assert.Equal(12, rendererInfos.Length);
            Assert.Equal((material, "RoR2/Base/Shaders/HGStandard.shader"), (rendererInfos[0].defaultMaterial.name, rendererInfos[0].defaultMaterial.shader.name));
            Assert.All(rendererInfos, info => Assert.Same(skinController.gameObject, info.renderer.transform.parent.gameObject));
            Assert.Equal(new[] { "Body", "JuniperBowMesh" }, skin.skinDefParams.meshReplacements.Select(replacement => replacement.mesh.name));
            var activations = skin.skinDefParams.gameObjectActivations;
            Assert.Equal(new[] { "HeadAdditions", "ChestAdditions", "BowInsert", "BowStringModifications" }, activations.Select(activation => activation.prefab.name));
            // The first two activations insert 27 and 32 bones, the counts the bone order checks
            // in RunTests rely on.
            Assert.Equal(new[] { 27, 32 }, activations.Take(2).Select(activation => activation.prefab.GetComponent<InsertBones>().newBones.Count));
            // The fourth activation, BowStringModifications, is attached under BowString.
            Assert.Equal("BowString", activations[3].gameObject.name);
        }
        // Item display overrides, four of them, exist only for the body skin; the display skin has
        // no entry.
        Assert.Equal(4, SkinIDRS.overrides[Skins(body)[index]].Count);
        Assert.False(SkinIDRS.overrides.ContainsKey(Skins(display)[index]));
    }

    [Fact]
    public void SkinsAreHandedToMwSkinAdditionsInTheirSlots()
    {
        var (body, display) = Game.Load();

        var eventSub = (EventSub)Game.PluginField("eventSub");
        // Order is body then display for skin 3, then the same for skin 4.
        Assert.Equal(new[] { Skins(body)[3], Skins(display)[3], Skins(body)[4], Skins(display)[4] }, eventSub.skinDefs);
        // EventSub must be subscribed to onBodyStartGlobal, or no spawned huntress would be
        // handled.
        Assert.Contains(CharacterBody.onBodyStartGlobal.GetInvocationList(), handler => handler.Target == eventSub);
    }

    [Fact]
    public void LoadingALanguagesStringsNamesBothSkins()
    {
        Game.StartPlugin();
        var language = new Language();
        // The pre-set value must be overwritten when the strings load.
        language.SetStringByToken("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", "left from before");

        language.LoadStrings();

        Assert.Equal("Mio", language.GetString("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME"));
        Assert.Equal("Mio (Alt)", language.GetString("JALLANOR_SKIN_DEFMIOHUNTRESSALT_NAME"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void VoiceVolumeSetsTheRtpcAndRegistersASliderOnlyWithRiskOfOptions(bool withRiskOfOptions)
    {
        // The static mod registry is cleared because it keeps entries between tests.
        ModSettingsManager.mods.Clear();
        Game.Load(withRiskOfOptions);

        var volume = Options.mioVoiceVolume;
        Assert.Equal(("Sound", "Mio Voice Volume", 1f), (volume.Section, volume.Key, volume.Value));
        // The RTPC is the option value times 50: 1 gives 50 and 1.5 gives 75, so the slider's 0 to
        // 2 range maps to 0 to 100.
        Assert.Equal(50f, AkSoundEngine.rtpcValues["MioHuntressVoiceVolume"]);
        volume.Value = 1.5f;
        Assert.Equal(75f, AkSoundEngine.rtpcValues["MioHuntressVoiceVolume"]);
        if (!withRiskOfOptions)
        {
            // Without RiskOfOptions no mod entry is registered, though the config value and RTPC
            // still work.
            Assert.Empty(ModSettingsManager.mods);
            return;
        }
        var mod = ModSettingsManager.mods["MioHuntress"];
        var slider = mod.options.Single();
        Assert.Same(volume, slider.entry);
        Assert.Equal((0f, 2f, 0.01f), (slider.config.min, slider.config.max, slider.config.increment));
        Assert.Equal("Config options relating to the Mio Huntress skin mod.", mod.description);
        Assert.Equal("DefMioHuntressIcon", mod.icon.name);
    }

    [Fact]
    public void BodyModelMissingARendererLogsTheFieldAndElementAndKeepsItsSkins()
    {
        Game.StartPlugin();
        var (body, display) = Host.LoadHuntress();
        // Renaming Flash removes the renderer that the last of the twelve renderer infos, element
        // 11, needs.
        Host.Model(body).transform.Find("Flash").name = "Gone";

        var log = Game.Console(() => Host.LoadGame(body, display));

        Assert.Contains("[Warning:MioHuntress] Failed to add \"DefMioHuntress\" skin to \"HuntressBody\"", log);
        Assert.Contains("[Warning:MioHuntress] Field causing issue: Renderer Infos, element: 11", log);
        Assert.Contains("[Warning:MioHuntress] There is no renderer with the name \"Flash\"", log);
        // The failed body prefab keeps its three skins, while the display prefab still gets both.
        Assert.Equal(3, Skins(body).Length);
        Assert.Equal(5, Skins(display).Length);
    }

    [Fact]
    public void NoBodyPrefabSkipsBothModels()
    {
        Game.StartPlugin();
        var (body, display) = Host.LoadHuntress();

        // With no body prefab, neither skin is added to either prefab, so the display also stays
        // at three.
        var log = Game.Console(() => Host.LoadGame(null, display));

        Assert.Contains("[Warning:MioHuntress] Failed to add \"DefMioHuntress\" skin because \"HuntressBody\" doesn't exist", log);
        Assert.Contains("[Warning:MioHuntress] Failed to add \"DefMioHuntressAlt\" skin because \"HuntressBody\" doesn't exist", log);
        Assert.Equal(3, Skins(display).Length);
    }

    [Fact]
    public void NoSurvivorDefSkipsTheLobbyModelOnly()
    {
        Game.StartPlugin();
        var (body, _) = Host.LoadHuntress();

        // A missing SurvivorDef only skips the lobby model; the body still gets all five skins.
        var log = Game.Console(() => Host.LoadGame(body, null));

        Assert.Contains("[Warning:MioHuntress] Failed to add \"DefMioHuntress\" lobby skin to \"HuntressBody\" because SurvivorDef doesn't exist", log);
        Assert.Equal(5, Skins(body).Length);
    }
}
