/*
 * Adds a default and an alternate Huntress skin to the game, each on both the in-game body model
 * and the lobby display model, and hands the four resulting SkinDefs to a shared EventSub. Awake
 * creates that EventSub and gives it to the voice, bone and expression modules. Start then loads
 * the embedded asset bundle, queues skin building for when the body catalog is ready, hooks
 * language loading, swaps shaders on bundle materials, and prepares icons and the bow-string
 * prefab. Each Create method sets every SkinDef field inside labelled error handling, so its Add
 * method can log which field and array element failed.
 */
using BepInEx;
using MonoMod.RuntimeDetour.HookGen;
using MwSkinAdditions;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace MioHuntress
{
    /// <summary>
    /// The hard dependency makes BepInEx load the plugin with that GUID first and skip loading this
    /// one when it is absent.
    /// </summary>
    [BepInDependency("mwmw.MwSkinAdditions", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("com.Jallanor.MioHuntress", "MioHuntress", "2.0.1")]
    public class MioHuntressPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Start and kept static so the static skin-building methods can reach this
        /// plugin's logger.
        /// </summary>
        internal static MioHuntressPlugin Instance { get; private set; }
        /// <summary>
        /// Yields null until Start has assigned Instance, because the null-conditional
        /// short-circuits. Every warning and error written below goes through this property.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;
        /// <summary>
        /// Loaded once in Start. ReplaceShaders, AfterStart and both Create methods read it, so all
        /// of them depend on Start having loaded it first.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Holds each bundle material whose shader LoadMaterialsWithReplacedShader replaced with
        /// one loaded from the game's addressables. The two calls in ReplaceShaders add three
        /// materials each, six in total.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Created in Awake, which Unity runs before Start, so the modules set up there and the
        /// icon setup in AfterStart share one instance. It receives the skins array only in
        /// AfterBodyCatalogInit.
        /// </summary>
        private static EventSub eventSub;
        /// <summary>
        /// Fixed slots: 0 body default, 1 lobby default, 2 body alternate, 3 lobby alternate. A
        /// skin whose creation fails leaves its slot null, and the array is still passed to
        /// eventSub as it stands.
        /// </summary>
        private static SkinDef[] skins = new SkinDef[4];

        /// <summary>
        /// Assigned by SetupBowStringModifications during Start. AdditionalSkinSetup copies it into
        /// every skin's activations, so it has to be set before the body catalog callback builds
        /// the skins.
        /// </summary>
        private static GameObject bowStringModificationsPrefab;

        /// <summary>
        /// Runs after Awake, so eventSub already exists when AfterStart sets its icons. The bundle
        /// is loaded before anything else here because ReplaceShaders, AfterStart and the deferred
        /// skin build all read from it.
        /// </summary>
        private void Start()
        {
            // Setting Instance first makes InstanceLogger usable by every later step, including
            // the deferred body catalog callback.
            Instance = this;

            // The bundle is stored as a manifest resource inside this assembly and read from the
            // stream, not from a separate file on disk.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MioHuntress.miyowimiohuntress"))
            {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // Defers skin building until BodyCatalog can resolve body prefabs by name.
            // BodyCatalogInit then adds both skins to body and lobby models and passes the filled
            // array to eventSub.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Uses MonoMod's HookEndpointManager to wrap Language.LoadStrings. The delegate's
            // first parameter receives the original method, so LanguageLoadStrings decides when
            // the game's own loading runs.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);

            // Runs before the skins are built. The Create methods later load the same material
            // paths as renderer defaults.
            ReplaceShaders();

            AfterStart();
        }

        /// <summary>
        /// Finishes the setup that needs both the bundle and eventSub: options, the selection
        /// icons, and the bow-string prefab.
        /// </summary>
        private void AfterStart()
        {
            // Options receives the bundle before the icons are set on eventSub's options below.
            Options.Init(assetBundle);

            // Icons are looked up by plain file name, not by the full asset paths used for
            // materials. A name the bundle lacks yields null.
            var miyoHuntressIcon = assetBundle.LoadAsset<Texture>("texMioIcon.png");
            var miyoHuntressAltIcon = assetBundle.LoadAsset<Texture>("texMioIconAlt.png");
            // Icon order follows the skins slots: the regular icon for slots 0 and 1 (body and
            // lobby default) and the alternate icon for slots 2 and 3. Reordering either array
            // without the other puts the wrong icon on a skin.
            eventSub.options.customIcons = new Texture[] { miyoHuntressIcon, miyoHuntressIcon, miyoHuntressAltIcon, miyoHuntressAltIcon };

            // Has to run before the skins are built, because AdditionalSkinSetup reads the prefab
            // it prepares.
            SetupBowStringModifications();
        }

        /// <summary>
        /// Called once both Add methods have finished, so every slot that can be filled already is.
        /// eventSub gets a reference to the same array, and Init is called only after that
        /// assignment.
        /// </summary>
        private static void AfterBodyCatalogInit()
        {
            eventSub.skinDefs = skins;
            eventSub.Init();
        }

        /// <summary>
        /// Works in two batches. The body, bow and alternate body materials get the standard
        /// shader. The invisible, bow-string and charged-flash materials get the cloud-remap
        /// shader.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader(
                "RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Skins/MioHuntress2.0/matMio.mat",
                "Assets/Skins/MioHuntress2.0/matMioBow.mat",
                "Assets/Skins/MioHuntress2.0/matMioAlt.mat"
            );

            LoadMaterialsWithReplacedShader(
                "RoR2/Base/Shaders/HGCloudRemap.shader",
                "Assets/Skins/MioHuntress2.0/matInvisible.mat",
                "Assets/Skins/MioHuntress2.0/matMioHuntressBowString.mat",
                "Assets/Skins/MioHuntress2.0/matMioHuntressCharged.mat"
            );
        }

        /// <summary>
        /// Loads one shader from the game's addressables, then assigns it to each listed bundle
        /// material and records that material. The params array lets each call pass any number of
        /// material paths.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the addressable load finishes, so the shader is ready
            // before the loop. The one shader object is shared by every material in the batch.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var path in materialPaths)
            {
                // If a path is not in the bundle, LoadAsset returns null. The shader assignment on
                // the next line then throws, and later paths in the batch are not processed.
                var material = assetBundle.LoadAsset<Material>(path);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// The hook body. orig is the unhooked LoadStrings, and self is the language being loaded.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // The original loader runs first, so the two tokens below are set after the language's
            // own strings have been read.
            orig.Invoke(self);

            // These tokens must match the nameToken values set in the two Create methods. The text
            // is fixed here, so every language shows the same two names.
            self.SetStringByToken("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", "Mio");
            self.SetStringByToken("JALLANOR_SKIN_DEFMIOHUNTRESSALT_NAME", "Mio (Alt)");
        }

        /// <summary>
        /// The body catalog callback. The default skin is added before the alternate, and each adds
        /// a body version and then a lobby version, so the slots fill in the order 0, 1, 2, 3.
        /// </summary>
        private static void BodyCatalogInit()
        {
            AddHuntressBodyDefMioHuntressSkin();
            AddHuntressBodyDefMioHuntressAltSkin();

            // Runs even when some skins failed, because both Add methods catch and log their own
            // exceptions.
            AfterBodyCatalogInit();
        }

        /// <summary>
        /// Called inside the Add method's try block. An exception from AdditionalSkinSetup or
        /// CustomIDRS.Init is logged there, and slot 0 has already been assigned by then.
        /// </summary>
        private static void HuntressBodyDefMioHuntressSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            skins[0] = skinDef;

            AdditionalSkinSetup(skinDef);

            // Only the two body-skin callbacks pass their skin to CustomIDRS.Init; the lobby
            // callbacks do not.
            CustomIDRS.Init(skinDef);
        }

        /// <summary>
        /// Builds one SkinDef for a given model root and serves both the body model and the lobby
        /// display model. Every field is set inside a Helpers.TryCatchThrow block with a label, and
        /// the caller logs a FieldException's message as the field causing the issue. Renderers are
        /// found by name and bones by armature path under mdl, so both models must share those
        /// names and paths.
        /// </summary>
        private static SkinDef CreateHuntressBodyDefMioHuntressSkin(GameObject mdl, ModelSkinController skinController)
        {
            // Formats the error text for a renderer lookup that found nothing.
            Func<string, string> noRendererMessage = name => $"There is no renderer with the name \"{name}\"";

            // includeInactive is true, so renderers on disabled objects are found as well. Every
            // lookup below searches this array and takes the first renderer whose name matches.
            var renderers = mdl.GetComponentsInChildren<Renderer>(true);

            // Both objects are created at runtime rather than loaded from the bundle.
            // skinDefParams links them, so the renderer, mesh and activation data live on
            // skinParams.
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams = skinParams;
            // name labels the SkinDef object. nameToken is the key that LanguageLoadStrings fills
            // with the display text.
            skin.name = "DefMioHuntress";
            skin.nameToken = "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME";
            // rootObject is the model the skin applies to. AdditionalSkinSetup later searches
            // under it again for the BowString renderer.
            skin.rootObject = mdl;

            // Filled after the mesh replacements are set. The InsertBones setups inside the
            // activations then copy it.
            var skinnedRendererPaths = new List<string>();

            Helpers.TryCatchThrow("Icon", () =>
            {
                // If the icon asset is missing, skin.icon is left null and this block does not
                // fail.
                skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\MioHuntress\Icons\DefMioHuntressIcon.png");
            });

            Helpers.TryCatchThrow("Unlockable Name", () =>
            {
                // With no unlockableDef, nothing has to be unlocked before the skin can be used.
                skin.unlockableDef = null;
            });

            Helpers.TryCatchThrow("Base Skins", () =>
            {
                // Takes the controller's existing skin at index 2 as the only base skin. It is
                // read before the Add method appends this skin. The error message shows that a
                // controller with fewer than three skins fails this block instead of yielding
                // null.
                skin.baseSkins = new SkinDef[]
                {
                    Helpers.ThrowIfOutOfBounds(0, "Index 2 is out of bounds of skins array", skinController.skins, 2)
                };
            });

            Helpers.TryCatchThrow("Renderer Infos", () =>
            {
                // Twelve entries. The leading number passed to ThrowIfNull equals the entry's
                // position in this array, so a missing renderer is reported by element. The body
                // mesh and bow cast shadows, and the bow sets both ignore flags. The scarf keeps a
                // null default material. All other entries use materials from the cloud-remap
                // batch in ReplaceShaders.
                skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // Loaded from the same path whose shader ReplaceShaders set to the
                        // standard shader during Start.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMio.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = Helpers.ThrowIfNull(0, noRendererMessage("HuntressMesh"), renderers.FirstOrDefault(r => r.name == "HuntressMesh")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMioBow.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(1, noRendererMessage("BowMesh"), renderers.FirstOrDefault(r => r.name == "BowMesh")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = true
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = null,
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(2, noRendererMessage("HuntressScarfMesh"), renderers.FirstOrDefault(r => r.name == "HuntressScarfMesh")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(3, noRendererMessage("Quad 1"), renderers.FirstOrDefault(r => r.name == "Quad 1")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(4, noRendererMessage("Quad 2"), renderers.FirstOrDefault(r => r.name == "Quad 2")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(5, noRendererMessage("Quad Cluster 1"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 1")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(6, noRendererMessage("Quad Cluster 2"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 2")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(7, noRendererMessage("Quad Cluster 3"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 3")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(8, noRendererMessage("Quad Cluster 4"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 4")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(9, noRendererMessage("Quad Cluster 5"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 5")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMioHuntressBowString.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(10, noRendererMessage("BowString"), renderers.FirstOrDefault(r => r.name == "BowString")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMioHuntressCharged.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(11, noRendererMessage("Flash"), renderers.FirstOrDefault(r => r.name == "Flash")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    }
                };
            });

            // The label passed here is what a failure in the mesh array is reported under.
            Helpers.TryCatchThrow("MeshReplacements", () =>
            {
                // Replaces the meshes on the body and bow renderers. The element numbers start
                // again at 0 because this array has its own positions.
                skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        // A missing mesh asset yields null here. ThrowIfNull guards only the
                        // renderer, not the mesh.
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\MioHuntress\Meshes\Body.mesh"),
                        renderer = Helpers.ThrowIfNull(0, noRendererMessage("HuntressMesh"), renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\MioHuntress\Meshes\JuniperBowMesh.mesh"),
                        renderer = Helpers.ThrowIfNull(1, noRendererMessage("BowMesh"), renderers.FirstOrDefault(r => r.name == "BowMesh"))
                    }
                };
            });

            // Runs after the block above, so meshReplacements is set. Only replacements whose
            // renderer is a SkinnedMeshRenderer add a path.
            foreach (var meshReplacement in skinParams.meshReplacements)
            {
                if (meshReplacement.renderer is SkinnedMeshRenderer)
                {
                    // Each path is built from mdl's transform down to the renderer's transform, so
                    // it is relative to the model root this skin is built on.
                    skinnedRendererPaths.Add(Util.BuildPrefabTransformPath(mdl.transform, meshReplacement.renderer.transform, false, false));
                }
            }

            // Three activations. Each names an armature transform as gameObject, sets
            // spawnPrefabOnModelObject, gives a local position, rotation and scale, and clones a
            // bundle prefab.
            Helpers.TryCatchThrow("Game Object Activations", () =>
            {
                skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                    new SkinDefParams.GameObjectActivation
                    {
                        // Transform.Find with a slash-separated path walks down from mdl one name
                        // at a time. A missing node is reported as element 0 before .gameObject is
                        // read.
                        gameObject = Helpers.ThrowIfNull(0, "There is no renderer at path \"HuntressArmature/ROOT/base/stomach/chest/head\"", mdl.transform.Find("HuntressArmature/ROOT/base/stomach/chest/head")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(-0.0009427496f, 0.1946448f, -0.06537789f),
                        localRotation = new Vector3(343.7658f, 0.04256714f, 0.3053787f),
                        localScale = new Vector3(1.0f, 0.9999999f, 1.0f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/MioHuntress2.0/Prefabs/HeadAdditions.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                        {
                            // Copies the skinned renderer paths collected above into the
                            // component. The loop over meshReplacements runs before this block, so
                            // the list is complete when it is read.
                            c.rendererPaths.AddRange(skinnedRendererPaths);
                            // Anchors these bones at the head transform. The chest activation
                            // below uses a deeper anchor.
                            c.afterPath = "HuntressArmature/ROOT/base/stomach/chest/head";

                            // root is the cloned prefab's own transform. It is added first, so it
                            // is entry 0 of newBones.
                            var root = c.transform;
                            c.newBones.Add(root);

                            // Each group picks one child of root by index and then follows child 0
                            // down a chain. The groups come in child order 3, 5, 6, 4, 0, 1, 2,
                            // and newBones keeps exactly this order of Add calls.
                            c.newBones.Add(root.GetChild(3, out var child1));
                            c.newBones.Add(child1.GetChild(0, out var child2));
                            c.newBones.Add(child2.GetChild(0, out var child3));
                            c.newBones.Add(child3.GetChild(0, out var child4));
                            c.newBones.Add(child4.GetChild(0, out var child5));

                            // The gap in the out-variable names, from child5 to child10, is naming
                            // only; it does not change which transforms are added.
                            c.newBones.Add(root.GetChild(5, out var child10));
                            c.newBones.Add(child10.GetChild(0, out var child11));
                            c.newBones.Add(child11.GetChild(0, out var child12));
                            c.newBones.Add(child12.GetChild(0, out var child13));
                            c.newBones.Add(child13.GetChild(0, out var child14));

                            c.newBones.Add(root.GetChild(6, out var child15));
                            c.newBones.Add(child15.GetChild(0, out var child16));
                            c.newBones.Add(child16.GetChild(0, out var child17));
                            c.newBones.Add(child17.GetChild(0, out var child18));
                            c.newBones.Add(child18.GetChild(0, out var child19));

                            // This chain has four transforms, one fewer than each of the three
                            // chains before it.
                            c.newBones.Add(root.GetChild(4, out var child25));
                            c.newBones.Add(child25.GetChild(0, out var child26));
                            c.newBones.Add(child26.GetChild(0, out var child27));
                            c.newBones.Add(child27.GetChild(0, out var child28));

                            // Children 0 and 1 each add a three-transform chain.
                            c.newBones.Add(root.GetChild(0, out var child35));
                            c.newBones.Add(child35.GetChild(0, out var child36));
                            c.newBones.Add(child36.GetChild(0, out var child37));

                            c.newBones.Add(root.GetChild(1, out var child40));
                            c.newBones.Add(child40.GetChild(0, out var child41));
                            c.newBones.Add(child41.GetChild(0, out var child42));

                            // Child 2 adds only itself, with no descendants. With root this brings
                            // the list to 27 transforms: 1 + 5 + 5 + 5 + 4 + 3 + 3 + 1.
                            c.newBones.Add(root.GetChild(2, out var child45));
                        })
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(1, "There is no renderer at path \"HuntressArmature/ROOT/base/stomach/chest\"", mdl.transform.Find("HuntressArmature/ROOT/base/stomach/chest")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0.0002261881f, 0.1013495f, -0.00408528f),
                        localRotation = new Vector3(6.11269f, 359.6244f, -1.827997e-07f),
                        localScale = new Vector3(0.9999999f, 1f, 0.9999999f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/MioHuntress2.0/Prefabs/ChestAdditions.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                        {
                            // The chest prefab receives the same renderer path list as the head
                            // prefab.
                            c.rendererPaths.AddRange(skinnedRendererPaths);
                            // The anchor goes past head into a HeadAdditions/FaceDetails node,
                            // while the head activation above anchors at head itself. Apart from
                            // this anchor and the bone list, the two InsertBones setups are alike.
                            c.afterPath = "HuntressArmature/ROOT/base/stomach/chest/head/HeadAdditions/FaceDetails";

                            // As in the head setup, the prefab's root transform is entry 0 of
                            // newBones.
                            var root = c.transform;
                            c.newBones.Add(root);

                            // Children 0 and 1 of root add three transforms each. Child 2 starts a
                            // seven-transform chain, and its children 1, 2 and 3 add six each,
                            // giving 32 transforms with root: 1 + 3 + 3 + 7 + 6 + 6 + 6.
                            c.newBones.Add(root.GetChild(0, out var child1));
                            c.newBones.Add(child1.GetChild(0, out var child2));
                            c.newBones.Add(child2.GetChild(0, out var child3));

                            c.newBones.Add(root.GetChild(1, out var child4));
                            c.newBones.Add(child4.GetChild(0, out var child5));
                            c.newBones.Add(child5.GetChild(0, out var child6));

                            c.newBones.Add(root.GetChild(2, out var child7));
                            c.newBones.Add(child7.GetChild(0, out var child8));
                            c.newBones.Add(child8.GetChild(0, out var child9));
                            c.newBones.Add(child9.GetChild(0, out var child10));
                            c.newBones.Add(child10.GetChild(0, out var child11));
                            c.newBones.Add(child11.GetChild(0, out var child12));
                            c.newBones.Add(child12.GetChild(0, out var child13));

                            // Branches back to child7 instead of continuing down the previous
                            // chain.
                            c.newBones.Add(child7.GetChild(1, out var child14));
                            c.newBones.Add(child14.GetChild(0, out var child15));
                            c.newBones.Add(child15.GetChild(0, out var child16));
                            c.newBones.Add(child16.GetChild(0, out var child17));
                            c.newBones.Add(child17.GetChild(0, out var child18));
                            c.newBones.Add(child18.GetChild(0, out var child19));

                            c.newBones.Add(child7.GetChild(2, out var child24));
                            c.newBones.Add(child24.GetChild(0, out var child25));
                            c.newBones.Add(child25.GetChild(0, out var child26));
                            c.newBones.Add(child26.GetChild(0, out var child27));
                            c.newBones.Add(child27.GetChild(0, out var child28));
                            c.newBones.Add(child28.GetChild(0, out var child29));

                            c.newBones.Add(child7.GetChild(3, out var child30));
                            c.newBones.Add(child30.GetChild(0, out var child31));
                            // The missing name child32 has no effect; only the order of the Add
                            // calls matters.
                            c.newBones.Add(child31.GetChild(0, out var child33));
                            c.newBones.Add(child33.GetChild(0, out var child34));
                            c.newBones.Add(child34.GetChild(0, out var child35));
                            c.newBones.Add(child35.GetChild(0, out var child36));
                        })
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(2, "There is no renderer at path \"HuntressArmature/ROOT/base/BowRoot/BowStringIKTarget/HelperBowString\"", mdl.transform.Find("HuntressArmature/ROOT/base/BowRoot/BowStringIKTarget/HelperBowString")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(-0.05f, -0.1f, -0.05f),
                        localRotation = new Vector3(270.0f, 270.0f, 0.0f),
                        localScale = Vector3.one,
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/MioHuntress2.0/Prefabs/BowInsert.prefab").ClonePrefab(),
                    }
                };
            });

            // The three remaining lists are set to empty arrays, not left null.
            Helpers.TryCatchThrow("Light Infos", () =>
            {
                skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
            });

            Helpers.TryCatchThrow("Minion Skin Replacements", () =>
            {
                skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            });

            Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
            {
                skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            });

            // The skin is returned unattached. The caller appends it to the controller's skins and
            // then runs the matching callback.
            return skin;
        }

        /// <summary>
        /// Slot 1 holds the default lobby skin. It gets the bow-string activation but not
        /// CustomIDRS.
        /// </summary>
        private static void HuntressBodyDefMioHuntressLobbySkinAdded(SkinDef skinDef, GameObject displayPrefab)
        {
            skins[1] = skinDef;

            AdditionalSkinSetup(skinDef);
        }

        /// <summary>
        /// Adds the default skin first to the body model, then to the survivor's lobby display
        /// model. Each half has its own try/catch, so an exception in the body half still lets the
        /// lobby half run. A return inside the first try ends the whole method, so a missing
        /// ModelLocator or body ModelSkinController also skips the lobby half.
        /// </summary>
        private static void AddHuntressBodyDefMioHuntressSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "DefMioHuntress";

            // Looks the prefab up by body name. That is why the call is deferred until BodyCatalog
            // is available.
            var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            // Unity's bool conversion on Object treats both null and destroyed objects as false.
            if (!bodyPrefab)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                return;
            }

            try
            {
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                // The model transform's object is the root under which all renderer and armature
                // path lookups in the Create method search.
                GameObject mdl = modelLocator.modelTransform.gameObject;

                // The conditional avoids calling GetComponent when no model object was found.
                ModelSkinController skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                var skin = CreateHuntressBodyDefMioHuntressSkin(mdl, skinController);

                // Grows the array by one and writes the new skin into the last index. For example,
                // a length of 5 becomes 6 and the skin lands at index 5, leaving index 2 (the base
                // skin) unchanged.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                
                // Reached only when creation and the append both succeed, so slot 0 is filled only
                // then.
                HuntressBodyDefMioHuntressSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                // An ElementException inside the FieldException carries the failing array
                // position. For example, index 3 in Renderer Infos points to the "Quad 1" entry,
                // and that index is logged next to the field label.
                if (e.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    // With no element information, only the field label and the inner exception
                    // are logged.
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch (Exception e)
            {
                // Anything that is not a FieldException ends up here, including failures in the
                // skin-added callback. The method then goes on to the lobby half.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }

            try
            {
                // Finds the survivor whose bodyPrefab is the same prefab object found above. If
                // none matches, FirstOrDefault returns null and the check below stops the method.
                var survivorDef = ContentManager.survivorDefs.FirstOrDefault(d => d.bodyPrefab == bodyPrefab);
                if (!survivorDef)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\" because SurvivorDef doesn't exist");
                    return;
                }

                var displayPrefab = survivorDef.displayPrefab;
                // The lobby controller may sit on a child of the display prefab. That child's
                // object, not displayPrefab, becomes the skin's root and the base for every
                // lookup.
                var skinController = displayPrefab.GetComponentInChildren<ModelSkinController>();
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Uses the same builder as the body skin, so the display model needs the same
                // renderer names and armature paths.
                var skin = CreateHuntressBodyDefMioHuntressSkin(skinController.gameObject, skinController);

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                
                // Runs only after the append succeeds, filling slot 1.
                HuntressBodyDefMioHuntressLobbySkinAdded(skin, displayPrefab);
            }
            catch (FieldException e)
            {
                // Handled like the body half, but the messages say "lobby skin" so the two halves
                // can be told apart in the log.
                if (e.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Slot 2 holds the alternate body skin. Like the default body callback, it also runs
        /// CustomIDRS.Init.
        /// </summary>
        private static void HuntressBodyDefMioHuntressAltSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            skins[2] = skinDef;

            AdditionalSkinSetup(skinDef);

            CustomIDRS.Init(skinDef);
        }

        /// <summary>
        /// Same structure as the default builder. It differs only in name, token, icon path and the
        /// body renderer's default material. The base skin index, renderer order, meshes, anchors
        /// and bone lists are identical, so editing one builder without the other makes the two
        /// skins diverge.
        /// </summary>
        private static SkinDef CreateHuntressBodyDefMioHuntressAltSkin(GameObject mdl, ModelSkinController skinController)
        {
            Func<string, string> noRendererMessage = name => $"There is no renderer with the name \"{name}\"";

            var renderers = mdl.GetComponentsInChildren<Renderer>(true);

            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams = skinParams;
            skin.name = "DefMioHuntressAlt";
            // Must match the second token set in LanguageLoadStrings.
            skin.nameToken = "JALLANOR_SKIN_DEFMIOHUNTRESSALT_NAME";
            skin.rootObject = mdl;

            var skinnedRendererPaths = new List<string>();

            Helpers.TryCatchThrow("Icon", () =>
            {
                // Points to the alternate icon asset. A missing asset leaves the icon null, as in
                // the default builder.
                skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\MioHuntress\Icons\DefMioHuntressAltIcon.png");
            });

            Helpers.TryCatchThrow("Unlockable Name", () =>
            {
                skin.unlockableDef = null;
            });

            Helpers.TryCatchThrow("Base Skins", () =>
            {
                // Index 2 is read before this skin is appended, and it is still the same entry
                // after the default skin was appended. The earlier append only adds a higher
                // index.
                skin.baseSkins = new SkinDef[]
                {
                    Helpers.ThrowIfOutOfBounds(0, "Index 2 is out of bounds of skins array", skinController.skins, 2)
                };
            });

            Helpers.TryCatchThrow("Renderer Infos", () =>
            {
                skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // The only renderer difference from the default skin: the body uses the
                        // alternate material, which ReplaceShaders also moved to the standard
                        // shader.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMioAlt.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = Helpers.ThrowIfNull(0, noRendererMessage("HuntressMesh"), renderers.FirstOrDefault(r => r.name == "HuntressMesh")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMioBow.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(1, noRendererMessage("BowMesh"), renderers.FirstOrDefault(r => r.name == "BowMesh")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = true
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = null,
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(2, noRendererMessage("HuntressScarfMesh"), renderers.FirstOrDefault(r => r.name == "HuntressScarfMesh")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(3, noRendererMessage("Quad 1"), renderers.FirstOrDefault(r => r.name == "Quad 1")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(4, noRendererMessage("Quad 2"), renderers.FirstOrDefault(r => r.name == "Quad 2")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(5, noRendererMessage("Quad Cluster 1"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 1")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(6, noRendererMessage("Quad Cluster 2"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 2")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(7, noRendererMessage("Quad Cluster 3"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 3")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(8, noRendererMessage("Quad Cluster 4"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 4")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matInvisible.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(9, noRendererMessage("Quad Cluster 5"), renderers.FirstOrDefault(r => r.name == "Quad Cluster 5")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMioHuntressBowString.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(10, noRendererMessage("BowString"), renderers.FirstOrDefault(r => r.name == "BowString")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress2.0/matMioHuntressCharged.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = true,
                        renderer = Helpers.ThrowIfNull(11, noRendererMessage("Flash"), renderers.FirstOrDefault(r => r.name == "Flash")),
                        hideOnDeath = false,
                        ignoresMaterialOverrides = false
                    }
                };
            });

            Helpers.TryCatchThrow("MeshReplacements", () =>
            {
                // The same two mesh swaps as the default skin, so both skins share the body and
                // bow meshes and differ only in material.
                skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\MioHuntress\Meshes\Body.mesh"),
                        renderer = Helpers.ThrowIfNull(0, noRendererMessage("HuntressMesh"), renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\MioHuntress\Meshes\JuniperBowMesh.mesh"),
                        renderer = Helpers.ThrowIfNull(1, noRendererMessage("BowMesh"), renderers.FirstOrDefault(r => r.name == "BowMesh"))
                    }
                };
            });

            // Collects the skinned renderer paths relative to this call's mdl. The body and lobby
            // builds therefore each get paths for their own model.
            foreach (var meshReplacement in skinParams.meshReplacements)
            {
                if (meshReplacement.renderer is SkinnedMeshRenderer)
                {
                    skinnedRendererPaths.Add(Util.BuildPrefabTransformPath(mdl.transform, meshReplacement.renderer.transform, false, false));
                }
            }

            Helpers.TryCatchThrow("Game Object Activations", () =>
            {
                // The activations match the default builder entry for entry. The prefabs are
                // cloned again here, so each skin gets its own copies.
                skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
                {
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(0, "There is no renderer at path \"HuntressArmature/ROOT/base/stomach/chest/head\"", mdl.transform.Find("HuntressArmature/ROOT/base/stomach/chest/head")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(-0.0009427496f, 0.1946448f, -0.06537789f),
                        localRotation = new Vector3(343.7658f, 0.04256714f, 0.3053787f),
                        localScale = new Vector3(1.0f, 0.9999999f, 1.0f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/MioHuntress2.0/Prefabs/HeadAdditions.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                        {
                            // The paths come from this skin's own list, built just above for this
                            // model.
                            c.rendererPaths.AddRange(skinnedRendererPaths);
                            c.afterPath = "HuntressArmature/ROOT/base/stomach/chest/head";

                            var root = c.transform;
                            c.newBones.Add(root);

                            c.newBones.Add(root.GetChild(3, out var child1));
                            c.newBones.Add(child1.GetChild(0, out var child2));
                            c.newBones.Add(child2.GetChild(0, out var child3));
                            c.newBones.Add(child3.GetChild(0, out var child4));
                            c.newBones.Add(child4.GetChild(0, out var child5));

                            c.newBones.Add(root.GetChild(5, out var child10));
                            c.newBones.Add(child10.GetChild(0, out var child11));
                            c.newBones.Add(child11.GetChild(0, out var child12));
                            c.newBones.Add(child12.GetChild(0, out var child13));
                            c.newBones.Add(child13.GetChild(0, out var child14));

                            c.newBones.Add(root.GetChild(6, out var child15));
                            c.newBones.Add(child15.GetChild(0, out var child16));
                            c.newBones.Add(child16.GetChild(0, out var child17));
                            c.newBones.Add(child17.GetChild(0, out var child18));
                            c.newBones.Add(child18.GetChild(0, out var child19));

                            c.newBones.Add(root.GetChild(4, out var child25));
                            c.newBones.Add(child25.GetChild(0, out var child26));
                            c.newBones.Add(child26.GetChild(0, out var child27));
                            c.newBones.Add(child27.GetChild(0, out var child28));

                            c.newBones.Add(root.GetChild(0, out var child35));
                            c.newBones.Add(child35.GetChild(0, out var child36));
                            c.newBones.Add(child36.GetChild(0, out var child37));

                            c.newBones.Add(root.GetChild(1, out var child40));
                            c.newBones.Add(child40.GetChild(0, out var child41));
                            c.newBones.Add(child41.GetChild(0, out var child42));

                            c.newBones.Add(root.GetChild(2, out var child45));
                        })
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(1, "There is no renderer at path \"HuntressArmature/ROOT/base/stomach/chest\"", mdl.transform.Find("HuntressArmature/ROOT/base/stomach/chest")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(0.0002261881f, 0.1013495f, -0.00408528f),
                        localRotation = new Vector3(6.11269f, 359.6244f, -1.827997e-07f),
                        localScale = new Vector3(0.9999999f, 1f, 0.9999999f),
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/MioHuntress2.0/Prefabs/ChestAdditions.prefab").ClonePrefab().WithComponent<InsertBones>(c =>
                        {
                            c.rendererPaths.AddRange(skinnedRendererPaths);
                            // Uses the same deeper anchor through HeadAdditions/FaceDetails as the
                            // default skin's chest setup.
                            c.afterPath = "HuntressArmature/ROOT/base/stomach/chest/head/HeadAdditions/FaceDetails";

                            var root = c.transform;
                            c.newBones.Add(root);

                            c.newBones.Add(root.GetChild(0, out var child1));
                            c.newBones.Add(child1.GetChild(0, out var child2));
                            c.newBones.Add(child2.GetChild(0, out var child3));

                            c.newBones.Add(root.GetChild(1, out var child4));
                            c.newBones.Add(child4.GetChild(0, out var child5));
                            c.newBones.Add(child5.GetChild(0, out var child6));

                            c.newBones.Add(root.GetChild(2, out var child7));
                            c.newBones.Add(child7.GetChild(0, out var child8));
                            c.newBones.Add(child8.GetChild(0, out var child9));
                            c.newBones.Add(child9.GetChild(0, out var child10));
                            c.newBones.Add(child10.GetChild(0, out var child11));
                            c.newBones.Add(child11.GetChild(0, out var child12));
                            c.newBones.Add(child12.GetChild(0, out var child13));

                            c.newBones.Add(child7.GetChild(1, out var child14));
                            c.newBones.Add(child14.GetChild(0, out var child15));
                            c.newBones.Add(child15.GetChild(0, out var child16));
                            c.newBones.Add(child16.GetChild(0, out var child17));
                            c.newBones.Add(child17.GetChild(0, out var child18));
                            c.newBones.Add(child18.GetChild(0, out var child19));

                            c.newBones.Add(child7.GetChild(2, out var child24));
                            c.newBones.Add(child24.GetChild(0, out var child25));
                            c.newBones.Add(child25.GetChild(0, out var child26));
                            c.newBones.Add(child26.GetChild(0, out var child27));
                            c.newBones.Add(child27.GetChild(0, out var child28));
                            c.newBones.Add(child28.GetChild(0, out var child29));

                            c.newBones.Add(child7.GetChild(3, out var child30));
                            c.newBones.Add(child30.GetChild(0, out var child31));
                            c.newBones.Add(child31.GetChild(0, out var child33));
                            c.newBones.Add(child33.GetChild(0, out var child34));
                            c.newBones.Add(child34.GetChild(0, out var child35));
                            c.newBones.Add(child35.GetChild(0, out var child36));
                        })
                    },
                    new SkinDefParams.GameObjectActivation
                    {
                        gameObject = Helpers.ThrowIfNull(2, "There is no renderer at path \"HuntressArmature/ROOT/base/BowRoot/BowStringIKTarget/HelperBowString\"", mdl.transform.Find("HuntressArmature/ROOT/base/BowRoot/BowStringIKTarget/HelperBowString")).gameObject,
                        shouldActivate = false,
                        spawnPrefabOnModelObject = true,
                        localPosition = new Vector3(-0.05f, -0.1f, -0.05f),
                        localRotation = new Vector3(270.0f, 270.0f, 0.0f),
                        localScale = Vector3.one,
                        prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/MioHuntress2.0/Prefabs/BowInsert.prefab").ClonePrefab(),
                    }
                };
            });

            Helpers.TryCatchThrow("Light Infos", () =>
            {
                // As in the default builder, the three remaining lists are set to empty arrays.
                skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
            });

            Helpers.TryCatchThrow("Minion Skin Replacements", () =>
            {
                skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            });

            Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
            {
                skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            });

            // Returned unattached for the Add method to append.
            return skin;
        }

        /// <summary>
        /// Slot 3 holds the alternate lobby skin. It gets the bow-string activation but not
        /// CustomIDRS.
        /// </summary>
        private static void HuntressBodyDefMioHuntressAltLobbySkinAdded(SkinDef skinDef, GameObject displayPrefab)
        {
            skins[3] = skinDef;

            AdditionalSkinSetup(skinDef);
        }

        /// <summary>
        /// Runs after the default add, so both controllers already hold the default skin when this
        /// one appends. For example, an original body length of 5 gives the default skin index 5
        /// and the alternate index 6.
        /// </summary>
        private static void AddHuntressBodyDefMioHuntressAltSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "DefMioHuntressAlt";

            // Looks the body up again instead of reusing the result from the default add. A
            // missing body logs and skips both halves.
            var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!bodyPrefab)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                return;
            }

            try
            {
                // A missing ModelLocator returns from the method, so the alternate lobby skin is
                // not attempted either.
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject mdl = modelLocator.modelTransform.gameObject;

                ModelSkinController skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Called with the body model and its controller. The base skin is taken from this
                // controller's index 2.
                var skin = CreateHuntressBodyDefMioHuntressAltSkin(mdl, skinController);

                // Appends after the default skin that the earlier add placed at the end.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                
                // Fills slot 2 only when creation and the append both succeed.
                HuntressBodyDefMioHuntressAltSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                // Logged the same way as in the default add, under the alternate skin's name.
                if (e.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch (Exception e)
            {
                // Also catches failures from HuntressBodyDefMioHuntressAltSkinAdded, after which
                // the lobby half still runs.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }

            try
            {
                // The same survivor lookup as the default add, again matched by prefab reference.
                var survivorDef = ContentManager.survivorDefs.FirstOrDefault(d => d.bodyPrefab == bodyPrefab);
                if (!survivorDef)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\" because SurvivorDef doesn't exist");
                    return;
                }

                var displayPrefab = survivorDef.displayPrefab;
                // Searches children of the display prefab, so the controller can sit below its
                // root.
                var skinController = displayPrefab.GetComponentInChildren<ModelSkinController>();
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // The controller's object is the root for every renderer and armature lookup in
                // the alternate builder.
                var skin = CreateHuntressBodyDefMioHuntressAltSkin(skinController.gameObject, skinController);

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Fills slot 3, the last slot, just before BodyCatalogInit hands the array to
                // eventSub.
                HuntressBodyDefMioHuntressAltLobbySkinAdded(skin, displayPrefab);
            }
            catch (FieldException e)
            {
                // Lobby failures are logged with the same field and element detail as body
                // failures.
                if (e.InnerException is ElementException elementException)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
                    InstanceLogger.LogWarning(elementException.Message);
                    InstanceLogger.LogError(e.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                    InstanceLogger.LogError(e.InnerException);
                }
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" lobby skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Unity runs Awake before Start on the same component. eventSub therefore exists before
        /// VoiceLines, BoneTransformations and Expressions are initialised with it, and before
        /// AfterStart sets its icons; it holds no skins yet at this point.
        /// </summary>
        private void Awake()
        {
            eventSub = new EventSub();

            VoiceLines.Init(eventSub);
            BoneTransformations.Init(eventSub);
            Expressions.Init(eventSub);
        }

        /// <summary>
        /// Appends one more activation to a skin's existing three. It attaches
        /// bowStringModificationsPrefab to the BowString renderer's object with zero offset, zero
        /// rotation and unit scale. All four skins pass through here, so each references the same
        /// prefab asset.
        /// </summary>
        private static void AdditionalSkinSetup(SkinDef skinDef)
        {
            // Searches from rootObject. That is the body model or the display model's controller
            // object, depending on which half of the Add method built the skin.
            var renderers = skinDef.rootObject.GetComponentsInChildren<Renderer>(true);

            // Concat followed by ToArray builds a new array and assigns it back, keeping the three
            // earlier activations first.
            skinDef.skinDefParams.gameObjectActivations = skinDef.skinDefParams.gameObjectActivations.Concat(
            new SkinDefParams.GameObjectActivation[]
            {
                new SkinDefParams.GameObjectActivation
                {
                    // The 3 matches the position this entry takes after the three activations from
                    // the Create method.
                    gameObject = Helpers.ThrowIfNull(3, "There is no renderer with the name \"BowString\"", renderers.FirstOrDefault(r => r.name == "BowString").gameObject),
                    shouldActivate = false,
                    spawnPrefabOnModelObject = true,
                    localPosition = Vector3.zero,
                    localRotation = Vector3.zero,
                    localScale = Vector3.one,
                    prefab = bowStringModificationsPrefab,
                }
            }).ToArray();
        }

        /// <summary>
        /// Loads the prefab by its short asset name and adds the controller component to the loaded
        /// asset itself. Every object the skins spawn from it therefore carries a
        /// BowStringModificationController.
        /// </summary>
        private static void SetupBowStringModifications()
        {
            bowStringModificationsPrefab = assetBundle.LoadAsset<GameObject>("BowStringModifications");
            // AddComponent changes the prefab asset held in memory, not a spawned instance. Each
            // call adds another controller.
            bowStringModificationsPrefab.AddComponent<BowStringModificationController>();
        }
    }
}
