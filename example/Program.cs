// The host's part, acting as BepInEx and the game around the plugin: it starts the plugin, loads the
// Huntress and the game, prints the skins the plugin added, then spawns a Huntress in the Mio skin,
// raises the game events given as arguments and prints what came of each.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MioHuntress;
using MwSkinAdditions;
using R2API;
using RiskOfOptions;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// One frame at 60 per second; RunFrames turns seconds into frames with it, so 0.1 s gives
    /// Math.Round(6.0…) = 6 frames and 1 s gives 60.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    /// <summary>As BepInEx: registers the plugins, then adds MioHuntressPlugin (Awake) and runs a frame (Start).</summary>
    public static MioHuntressPlugin StartPlugin(bool withRiskOfOptions)
    {
        // Cleared first so that a later start without Risk of Options keeps no key from an earlier
        // one; a key with an empty PluginInfo is all that marks a plugin as present.
        Chainloader.PluginInfos.Clear();
        if (withRiskOfOptions) Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
        Chainloader.PluginInfos["com.Jallanor.MioHuntress"] = new PluginInfo();
        // A new availability for each start, which only LoadGame makes available, so the body
        // catalog is not yet available while the plugin's Awake and Start run.
        BodyCatalog.availability = new ResourceAvailability();
        // Adding the component to a new active object that is not an asset wakes it at once, which
        // calls Awake; the frame run next calls Start, then Update and LateUpdate.
        var plugin = new GameObject("BepInEx_Manager").AddComponent<MioHuntressPlugin>();
        MonoBehaviour.RunFrame(FrameTime);
        return plugin;
    }

    /// <summary>The game's Huntress body prefab and lobby display prefab.</summary>
    public static (GameObject body, GameObject display) LoadHuntress()
    {
        // Everything read from this bundle is marked as an asset, so the behaviours on both
        // prefabs are never woken; only spawned copies run.
        var data = AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "HuntressModels.txt"));
        // Each name matches an asset's file name without extension; a name that is not in the
        // bundle gives null.
        return (data.LoadAsset<GameObject>("HuntressBody"), data.LoadAsset<GameObject>("HuntressDisplay"));
    }

    /// <summary>
    /// As the game loading: registers the body and, with a display, its SurvivorDef, makes the body
    /// catalog available and finishes loading.
    /// </summary>
    public static void LoadGame(GameObject body, GameObject display)
    {
        // Emptied first so that only this body is in the catalog; a null body leaves it empty,
        // since the implicit bool is false for null.
        BodyCatalog.bodyPrefabs.Clear();
        if (body) BodyCatalog.bodyPrefabs.Add(body);
        var survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
        survivorDef.bodyPrefab = body;
        survivorDef.displayPrefab = display;
        // Without a display prefab, the SurvivorDef built above is dropped and no survivor is
        // listed; the body stays in the catalog either way.
        ContentManager.survivorDefs = display ? new[] { survivorDef } : new SurvivorDef[0];
        // The catalog is made available before onLoadFinished is raised; the ?. skips the call
        // when nothing has subscribed.
        BodyCatalog.availability.MakeAvailable();
        RoR2Application.onLoadFinished?.Invoke();
    }

    /// <summary>As the game spawning a Huntress in the named skin; the body starts on the next frame.</summary>
    public static GameObject Spawn(GameObject bodyPrefab, string skinName)
    {
        var body = UnityEngine.Object.Instantiate(bodyPrefab);
        var skinController = Model(body).GetComponent<ModelSkinController>();
        // The skin is looked up by exact name in the model's skins array; FindIndex gives -1 when
        // no skin matches.
        skinController.ApplySkin(Array.FindIndex(skinController.skins, skin => skin.name == skinName));
        return body;
    }

    /// <summary>
    /// Works on the prefab and on a spawned copy alike, because Instantiate points the copy's
    /// modelTransform at the copied model.
    /// </summary>
    public static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

    public static void RunFrames(float seconds)
    {
        // Rounding keeps float error in seconds / FrameTime from turning 0.1 s into 5 frames
        // instead of 6.
        for (var frame = 0; frame < Math.Round(seconds / FrameTime); frame++) MonoBehaviour.RunFrame(FrameTime);
    }

    /// <summary>
    /// Raises a game event on the body: hit:(health fraction), combat, death, levelup, mithrix,
    /// holdout, shrinefail, item; or changes the voice volume setting: volume:(value).
    /// </summary>
    public static void Raise(GameObject body, string word)
    {
        // "hit:0.2" splits into "hit" and "0.2"; only hit and volume read the second part, and
        // they need it, as parts[1] is read without a check.
        var parts = word.Split(':');
        var characterBody = body.GetComponent<CharacterBody>();
        // One report, with only the victim set, serves both hit and death.
        var damageReport = new DamageReport { victim = body.GetComponent<HealthComponent>() };
        switch (parts[0])
        {
            case "hit":
                // The victim's health fraction is set before the event is raised, so handlers read
                // the new value; the invariant culture makes "0.2" parse the same under any
                // locale.
                damageReport.victim.combinedHealthFraction = float.Parse(parts[1], CultureInfo.InvariantCulture);
                GlobalEventManager.onServerDamageDealt?.Invoke(damageReport);
                break;
            // No event is raised here; only the flag changes, for whatever reads it on the frames
            // that follow.
            case "combat": characterBody.outOfCombat = false; break;
            case "death": GlobalEventManager.onCharacterDeathGlobal?.Invoke(damageReport); break;
            case "levelup": GlobalEventManager.onCharacterLevelUp?.Invoke(characterBody); break;
            case "mithrix": GlobalEventManager.onMithrixDefeated?.Invoke(characterBody); break;
            case "holdout": GlobalEventManager.onHoldoutZoneCharged?.Invoke(characterBody); break;
            case "shrinefail": GlobalEventManager.onShrineChanceFailure?.Invoke(characterBody); break;
            // Item index 0 is passed for every item word.
            case "item": GlobalEventManager.onItemGiven?.Invoke(characterBody, (ItemIndex)0); break;
            // Assigning the setting raises SettingChanged only when the value differs from the
            // current one, so volume:1.5 given twice in a row notifies only once.
            case "volume": Options.mioVoiceVolume.Value = float.Parse(parts[1], CultureInfo.InvariantCulture); break;
            // An unknown word throws, which ends the whole run in Main.
            default: throw new ArgumentException($"Unknown event \"{word}\"");
        }
    }

    /// <summary>The blend-shape weight of the HuntressMesh renderer on the body.</summary>
    public static float Weight(GameObject body, string blendShape)
    {
        var renderer = HuntressMesh(body);
        // The index comes from the shared mesh's blend-shape names; a weight that was never set
        // reads 0.
        return renderer.GetBlendShapeWeight(renderer.sharedMesh.GetBlendShapeIndex(blendShape));
    }

    /// <summary>
    /// HuntressMesh has to be a direct child of the model, since Find follows the path from there.
    /// </summary>
    public static SkinnedMeshRenderer HuntressMesh(GameObject body) => Model(body).transform.Find("HuntressMesh").GetComponent<SkinnedMeshRenderer>();
}

public static class Program
{
    /// <summary>
    /// Used when no arguments are given: a hit at high health and then at low health, each other
    /// event once, and the volume change last.
    /// </summary>
    private static readonly string[] allEvents = { "hit:0.9", "hit:0.2", "combat", "death", "levelup", "mithrix", "holdout", "shrinefail", "item", "volume:1.5" };

    public static void Main(string[] args)
    {
        // Order matters: the plugin starts first, then the Huntress is loaded and LoadGame raises
        // onLoadFinished, so anything the plugin hooked there runs with the body already in the
        // catalog.
        Host.StartPlugin(withRiskOfOptions: true);
        var (bodyPrefab, displayPrefab) = Host.LoadHuntress();
        Host.LoadGame(bodyPrefab, displayPrefab);

        // Read from the prefabs, not from a spawned copy, to show the skins that were added to the
        // assets themselves.
        PrintSkins("Huntress body model", Host.Model(bodyPrefab));
        // The display's skin controller sits on a child; GetComponentInChildren finds it but skips
        // inactive objects.
        PrintSkins("Huntress lobby display model", displayPrefab.GetComponentInChildren<ModelSkinController>().gameObject);
        var language = new Language();
        // The strings are loaded before the skin name tokens are looked up.
        language.LoadStrings();
        Console.WriteLine($"Skin names: \"{language.GetString("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME")}\", \"{language.GetString("JALLANOR_SKIN_DEFMIOHUNTRESSALT_NAME")}\"");
        Console.WriteLine($"Voice volume setting {Options.mioVoiceVolume.Section} / {Options.mioVoiceVolume.Key} = {Options.mioVoiceVolume.Value}; RTPC MioHuntressVoiceVolume = {AkSoundEngine.rtpcValues["MioHuntressVoiceVolume"]}");
        foreach (var mod in ModSettingsManager.mods)
        {
            Console.WriteLine($"Risk of Options, {mod.Key}: \"{mod.Value.description}\", icon {mod.Value.icon}");
            foreach (var option in mod.Value.options)
                Console.WriteLine($"  slider {option.entry.Section} / {option.entry.Key}: {option.config.min} to {option.config.max}, step {option.config.increment}");
        }

        var huntress = Host.Spawn(bodyPrefab, "DefMioHuntress");
        // 0.1 s is 6 frames, which covers the new body's Start and several Update and LateUpdate
        // calls before it is printed.
        Host.RunFrames(0.1f);
        PrintHuntress(huntress);
        foreach (var word in args.Length > 0 ? args : allEvents)
        {
            // The count is taken before the word is raised, so Skip(posted) below lists only the
            // events posted by this word and the 6 frames after it.
            var posted = AkSoundEngine.postedEvents.Count;
            Host.Raise(huntress, word);
            Host.RunFrames(0.1f);
            var mesh = Host.HuntressMesh(huntress).sharedMesh;
            // Names of the shapes whose weight is not 0; the query is lazy and runs inside
            // string.Join on the next line, reading each weight twice.
            var weights = Enumerable.Range(0, mesh.blendShapeCount).Select(mesh.GetBlendShapeName).Where(shape => Host.Weight(huntress, shape) != 0f);
            Console.WriteLine($"{word}: blend shapes {string.Join(", ", weights.Select(shape => $"{shape} {Host.Weight(huntress, shape):F0}"))}");
            Console.WriteLine($"  Wwise events [{string.Join(", ", AkSoundEngine.postedEvents.Skip(posted).Select(posting => posting.eventName))}], RTPC MioHuntressVoiceVolume = {AkSoundEngine.rtpcValues["MioHuntressVoiceVolume"]}");
            // Another 60 frames pass after the lines are printed, so the next word is raised a
            // second later.
            Host.RunFrames(1f);
        }
    }

    private static void PrintSkins(string title, GameObject model)
    {
        var skins = model.GetComponent<ModelSkinController>().skins;
        Console.WriteLine($"{title}: skins {string.Join(", ", skins.Select(skin => skin.name))}");
        // Only skins with skinDefParams set are shown in detail; the others appear only by name on
        // the line above.
        foreach (var skin in skins.Where(skin => skin.skinDefParams))
        {
            var parameters = skin.skinDefParams;
            // Single throws unless the skin has exactly one base skin.
            Console.WriteLine($"  {skin.name} ({skin.nameToken}), base skin {skin.baseSkins.Single()}, icon {skin.icon}");
            foreach (var info in parameters.rendererInfos)
                Console.WriteLine($"    renderer {info.renderer}: {(info.defaultMaterial ? $"{info.defaultMaterial} ({info.defaultMaterial.shader})" : "no material")}");
            foreach (var replacement in parameters.meshReplacements)
                Console.WriteLine($"    mesh {replacement.renderer}: {replacement.mesh}");
            foreach (var activation in parameters.gameObjectActivations)
            {
                // The InsertBones count is read from the activation prefab, not from a spawned
                // body.
                var insertBones = activation.prefab.GetComponent<InsertBones>();
                Console.WriteLine($"    activation on {activation.gameObject}: {activation.prefab}{(insertBones ? $", InsertBones {insertBones.newBones.Count} bones" : "")}");
            }
            // Skins with no entry in SkinIDRS.overrides print no item display lines.
            if (!SkinIDRS.overrides.TryGetValue(skin, out var groups)) continue;
            foreach (var group in groups)
                Console.WriteLine($"    item display {group.Key}: {string.Join(", ", group.Value.rules.Select(rule => rule.ruleType == ItemDisplayRuleType.LimbMask ? $"mask {rule.limbMask}" : $"{rule.followerPrefab} on {rule.childName}"))}");
        }
    }

    private static void PrintHuntress(GameObject huntress)
    {
        var model = Host.Model(huntress).transform;
        var skinController = model.GetComponent<ModelSkinController>();
        // currentSkinIndex is the skin that Spawn applied, so this line names the skin that was
        // found by name.
        Console.WriteLine($"Spawned {huntress.name} in {skinController.skins[skinController.currentSkinIndex]}, portrait icon {huntress.GetComponent<CharacterBody>().portraitIcon}");
        // The six arm bones under the chest, then the left IK arm target under BowRoot.
        foreach (var bone in new[] { "upper_arm.l", "upper_arm.l/lower_arm.l", "upper_arm.l/lower_arm.l/hand.l", "upper_arm.r", "upper_arm.r/lower_arm.r", "upper_arm.r/lower_arm.r/hand.r" }
            .Select(path => model.Find("HuntressArmature/ROOT/base/stomach/chest/" + path)).Append(model.Find("HuntressArmature/ROOT/base/BowRoot/IKArmTarget.l")))
            Console.WriteLine($"  bone {bone.name}: scale {bone.localScale}, local position {bone.localPosition}");
        var bones = Host.HuntressMesh(huntress).bones;
        Console.WriteLine($"  HuntressMesh bones: {bones.Length}");
        foreach (var insertBones in model.gameObject.GetComponentsInChildren<InsertBones>())
        {
            // The range starts at the InsertBones object's own transform in HuntressMesh's bone
            // array: at index 40 with 3 new bones it prints 40 to 42, after the bone at 39.
            var index = Array.IndexOf(bones, insertBones.transform);
            Console.WriteLine($"    {insertBones.name}: {insertBones.newBones.Count} bones at {index} to {index + insertBones.newBones.Count - 1}, after {bones[index - 1].name}");
        }
        var bowString = model.Find("BowString");
        // BowStringModifications is a child of BowString; its width and first two line positions
        // are printed beside the width of the original string.
        var line = bowString.Find("BowStringModifications").GetComponent<LineRenderer>();
        Console.WriteLine($"  bow string: BowString width {bowString.GetComponent<LineRenderer>().startWidth}, BowStringModifications width {line.startWidth}, line from {line.GetPosition(0)} to {line.GetPosition(1)}");
    }
}
