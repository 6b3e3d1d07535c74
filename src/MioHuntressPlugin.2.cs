/*
 * Registers an extra Huntress skin with the game by building a SkinDef from an embedded asset
 * bundle and appending it to the body model's ModelSkinController. Awake prepares config and
 * assets, and Start then sets the instance, hooks SkinDef.ApplyAsync, loads the bundle, swaps
 * shaders, hooks localisation and queues BodyCatalogInit for when the body catalog is ready.
 * BodyCatalogInit subscribes the nested DynamicSkinExtension to a private event before building
 * the skin, so the finished SkinDef reaches the DynamicSkinManager. That manager also receives
 * twelve prefab modifications with dynamic bone settings in AfterStart. The static asset bundle,
 * manager and extension are shared by every step, so their setup order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;

using static MioHuntress.MioHuntressPlugin;
using Random = System.Random;
using Object = UnityEngine.Object;
using Path = System.IO.Path;
using File = System.IO.File;
using MwSkinAdditions;
using static DynamicSkins.DynamicSkinManager;
using DynamicSkins;
using R2API;
using UnityEngine.Rendering;

namespace MioHuntress
{	
    /// <summary>
    /// BepInEx refuses to load this plugin unless both listed plugins are present, because they are
    /// marked as hard dependencies.
    /// </summary>
    [BepInDependency("mwmw.MwSkinAdditions", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("com.Jallanor.MioHuntress", "MioHuntress", "1.0.8")]
	public class MioHuntressPlugin : BaseUnityPlugin
	{
        /// <summary>
        /// Stays null until Start loads it from the embedded resource, so any member that reads it
        /// must run after that step.
        /// </summary>
        public static AssetBundle assetBundle;
        public static ConfigFile config;

        /// <summary>
        /// Assigned in Start, not in Awake, so anything that reads it during Awake still sees null.
        /// </summary>
        internal static MioHuntressPlugin Instance { get; private set; }
        /// <summary>
        /// The null-conditional means this yields null, instead of throwing, while Instance is
        /// unset.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        public delegate void VoidDelegate();

        /// <summary>
        /// Runs before Start, so the asset bundle is not loaded yet when these three calls execute.
        /// </summary>
        private void Awake() {
            config = Config;
            MwSkinEvents.CreateVoiceGroups();
            Assets.Init();
        }

        /// <summary>
        /// Holds the twelve Modification objects for the skin and supplies the handlers that the
        /// plugin's Before/After delegates invoke at startup and at body catalog time.
        /// </summary>
        public class DynamicSkinExtension {
            Modification DefMioHuntressBreastLModification;
            Modification DefMioHuntressBreastRModification;
            Modification DefMioHuntressCoatBackLModification;
            Modification DefMioHuntressCoatBackRModification;
            Modification DefMioHuntressCoatFrontLModification;
            Modification DefMioHuntressCoatFrontRModification;
            Modification DefMioHuntressEarLModification;
            Modification DefMioHuntressEarRModification;
            Modification DefMioHuntressHairBackLModification;
            Modification DefMioHuntressHairBackMModification;
            Modification DefMioHuntressHairBackRModification;
            Modification DefMioHuntressHairFrontModification;

            /// <summary>
            /// Instance must already be set when this runs, since its logger is handed to the
            /// manager; Start sets it on the line before calling BeforeStart.
            /// </summary>
            internal void BeforeStart() {
                MioHuntressPlugin._DynamicSkinManager.InstanceLogger = MioHuntressPlugin.Instance.Logger;
                // Detours every SkinDef.ApplyAsync call through the manager's SkinDefApply, which
                // receives the original method as its first argument; no reference to the Hook is
                // kept, so nothing here removes it.
                new Hook(typeof(SkinDef).GetMethod("ApplyAsync"), new Func<Func<SkinDef, GameObject, List<AssetReferenceT<Material>>, List<AssetReferenceT<Mesh>>, int, System.Collections.IEnumerator>, SkinDef, GameObject, List<AssetReferenceT<Material>>, List<AssetReferenceT<Mesh>>, int, System.Collections.IEnumerator>(MioHuntressPlugin._DynamicSkinManager.SkinDefApply)).Apply();
            }

            /// <summary>
            /// The three steps run in order: modifications are built, then given bone data, then
            /// registered, since the second step writes into fields the first one fills.
            /// </summary>
            internal void AfterStart() {
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }

            /// <summary>
            /// Must run before the skin is built, because the add event is raised without a null
            /// check and would throw if this subscription were missing.
            /// </summary>
            internal void BeforeBodyCatalogInit() {
                MioHuntressPlugin.HuntressBodyDefMioHuntressSkinAddedEvent += onSkinAdded;
            }

            /// <summary>
            /// Left empty; AfterBodyCatalogInit still subscribes and invokes it.
            /// </summary>
            internal void AfterBodyCatalogInit() {
            }

            /// <summary>
            /// Each modification names a prefab in the asset bundle, a bone ("chest" or "head"),
            /// the body and the skin's name token, plus a number; assetBundle must already be
            /// loaded, which Start ensures.
            /// </summary>
            void InitializeModifications() {
                DefMioHuntressBreastLModification = new Modification("BreastL.prefab", "chest", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 60, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressBreastRModification = new Modification("BreastR.prefab", "chest", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 62, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressCoatBackLModification = new Modification("CoatBackL.prefab", "chest", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 64, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressCoatBackRModification = new Modification("CoatBackR.prefab", "chest", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 69, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressCoatFrontLModification = new Modification("CoatFrontL.prefab", "chest", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 74, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressCoatFrontRModification = new Modification("CoatFrontR.prefab", "chest", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 79, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressEarLModification = new Modification("EarL.prefab", "head", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 54, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressEarRModification = new Modification("EarR.prefab", "head", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 57, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressHairBackLModification = new Modification("HairBackL.prefab", "head", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 43, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressHairBackMModification = new Modification("HairBackM.prefab", "head", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 39, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressHairBackRModification = new Modification("HairBackR.prefab", "head", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 47, true, MioHuntressPlugin.assetBundle);
                DefMioHuntressHairFrontModification = new Modification("HairFront.prefab", "head", "HuntressBody", "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 51, true, MioHuntressPlugin.assetBundle);
            }

            /// <summary>
            /// The first string of each entry names a bone, such as "EarL1"; left and right pieces
            /// of the same part get identical values.
            /// </summary>
            void InitializeDynamicBones() {
                DefMioHuntressBreastLModification.dynamicBoneData = new DynamicBoneData("BreastL", 0.314f, null, 0.149f, null, 0.847f, null, 0.461f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressBreastRModification.dynamicBoneData = new DynamicBoneData("BreastR", 0.314f, null, 0.149f, null, 0.847f, null, 0.461f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressCoatBackLModification.dynamicBoneData = new DynamicBoneData("CoatBackL", 0.204f, null, 0.149f, null, 0.94f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressCoatBackRModification.dynamicBoneData = new DynamicBoneData("CoatBackR", 0.204f, null, 0.149f, null, 0.94f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressCoatFrontLModification.dynamicBoneData = new DynamicBoneData("CoatFrontL", 0.204f, null, 0.149f, null, 0.94f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressCoatFrontRModification.dynamicBoneData = new DynamicBoneData("CoatFrontR", 0.204f, null, 0.149f, null, 0.94f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressEarLModification.dynamicBoneData = new DynamicBoneData("EarL1", 0.59f, null, 0.082f, null, 0.75f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressEarRModification.dynamicBoneData = new DynamicBoneData("EarR1", 0.59f, null, 0.082f, null, 0.75f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressHairBackLModification.dynamicBoneData = new DynamicBoneData("HairBackL", 0.468f, null, 0.058f, null, 0.9f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressHairBackMModification.dynamicBoneData = new DynamicBoneData("HairBackM", 0.468f, null, 0.058f, null, 0.9f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressHairBackRModification.dynamicBoneData = new DynamicBoneData("HairBackR", 0.468f, null, 0.058f, null, 0.9f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
                DefMioHuntressHairFrontModification.dynamicBoneData = new DynamicBoneData("HairFront", 0.468f, null, 0.058f, null, 0.9f, null, 0.0f, null, 0.0f, null, 0.0f, new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new UnityEngine.Vector3(0f, 0f, 0f), new List<DynamicBoneColliderData>(), new List<string>(), DynamicBone.FreezeAxis.None);
            }

            /// <summary>
            /// Each number passed here repeats the one used when that modification was built, for
            /// example 60 for BreastL.
            /// </summary>
            void AddModificationsToList() {
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 60, DefMioHuntressBreastLModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 62, DefMioHuntressBreastRModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 64, DefMioHuntressCoatBackLModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 69, DefMioHuntressCoatBackRModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 74, DefMioHuntressCoatFrontLModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 79, DefMioHuntressCoatFrontRModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 54, DefMioHuntressEarLModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 57, DefMioHuntressEarRModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 43, DefMioHuntressHairBackLModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 39, DefMioHuntressHairBackMModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 47, DefMioHuntressHairBackRModification);
                MioHuntressPlugin._DynamicSkinManager.AddModification("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", 51, DefMioHuntressHairFrontModification);
            }

            /// <summary>
            /// Receives the finished SkinDef from the event and hands it to the manager.
            /// </summary>
            static void onSkinAdded(object sender, SkinAddedArgs e) {
                MioHuntressPlugin._DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }

        /// <summary>
        /// Both statics are created when the class is first touched, so they exist before Awake and
        /// Start run.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

        /// <summary>
        /// Read-only carrier for the new skin and the body prefab it was added to.
        /// </summary>
        public class SkinAddedArgs : EventArgs {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }

            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject) {
                skinDef = newSkinDef;
                bodyPrefab = newGameObject;
            }
        }

        /// <summary>
        /// Private and static, so it can only be raised and subscribed to from inside this class.
        /// </summary>
        private static event EventHandler<SkinAddedArgs> HuntressBodyDefMioHuntressSkinAddedEvent;

        /// <summary>
        /// Keeps a reference to every material whose shader was swapped in
        /// LoadMaterialsWithReplacedShader.
        /// </summary>
        static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Each Before/After method appends one handler and then invokes the delegate, so a second
        /// call would run every handler again.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
		private static VoidDelegate AfterStartDelegate;

        static VoidDelegate BeforeBodyCatalogDelegate;
        static VoidDelegate AfterBodyCatalogDelegate;

        /// <summary>
        /// The order is required: Instance before BeforeStart, and the bundle before ReplaceShaders
        /// and AfterStart, which both read from it.
        /// </summary>
        private void Start() {
            Instance = this;
            BeforeStart();

            // Reads the bundle from a resource embedded in this assembly; the stream is disposed
            // once loading finishes.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MioHuntress.miyowimiohuntress")) {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // Defers skin creation until the body catalog is ready, because
            // AddHuntressBodyDefMioHuntressSkin looks the body prefab up there.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Hooks Language.LoadStrings so the skin's display name is added every time a language
            // loads its strings.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();
            Options.Init();

            AfterStart();
        }

        void BeforeStart() {
            BeforeStartDelegate += MioHuntressPlugin._DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();
        }

        void AfterStart() {
            AfterStartDelegate += MioHuntressPlugin._DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }

        static void BeforeBodyCatalogInit() {
            BeforeBodyCatalogDelegate += MioHuntressPlugin._DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }

        static void AfterBodyCatalogInit() {
            AfterBodyCatalogDelegate += MioHuntressPlugin._DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }

        /// <summary>
        /// Gives the three skin materials from the bundle the game's HGStandard shader.
        /// </summary>
        static void ReplaceShaders() {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", 
                "Assets/Skins/MioHuntress/Assets/matMio.mat",
				"Assets/Skins/MioHuntress/Assets/matMioBow.mat",
				"Assets/Skins/MioHuntress/Assets/matMioTerm.mat"
            );
        }

        /// <summary>
        /// The shader is loaded synchronously with WaitForCompletion, which blocks until
        /// Addressables finishes; each listed material is then fetched from the bundle, given that
        /// shader and kept in the static list.
        /// </summary>
        static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths) {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string path in materialPaths) {
                // An unknown path makes LoadAsset return null, and the shader assignment below
                // then throws, ending Start.
                Material material = assetBundle.LoadAsset<Material>(path);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// The original runs first so the language's own strings are loaded; the token is set
        /// afterwards.
        /// </summary>
        static void LanguageLoadStrings(Action<Language> orig, Language self) {
            orig(self);
            self.SetStringByToken("JALLANOR_SKIN_DEFMIOHUNTRESS_NAME", "Mio");
        }

        /// <summary>
        /// Wraps skin creation between the Before and After body-catalog delegates, so the
        /// extension's subscription exists before the event can fire.
        /// </summary>
        static void BodyCatalogInit() {
            BeforeBodyCatalogInit();

            AddHuntressBodyDefMioHuntressSkin();

            AfterBodyCatalogInit();
        }

        /// <summary>
        /// Raises the event directly, with Instance as sender; with no subscriber it would throw a
        /// NullReferenceException.
        /// </summary>
        static void HuntressBodyDefMioHuntressSkinAdded(SkinDef skinDef, GameObject bodyPrefab) => HuntressBodyDefMioHuntressSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
		
        /// <summary>
        /// Returns value unchanged unless it equals expected; for example, a value equal to the
        /// expected enum member throws an ElementException carrying the index and message.
        /// </summary>
        static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum {
            if (value.Equals(expected)) {
                throw new ElementException(index, message);
            }
            return value;
        }

        /// <summary>
        /// Builds the SkinDef in labelled sections, each run through TryCatchThrow, and only
        /// appends it to the controller after every section succeeds; a failure in any section
        /// leaves the skins array unchanged and raises no event.
        /// </summary>
        static void AddHuntressBodyDefMioHuntressSkin() {
            string bodyName = "HuntressBody";
            string skinName = "DefMioHuntress";

            try {
				// A missing body, ModelLocator or ModelSkinController logs a warning and returns
				// without throwing.
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
				if (!bodyPrefab) {
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
					return;
				}
				
				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				if (!modelLocator) {
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
					return;
				}
				
				GameObject mdl = modelLocator.modelTransform.gameObject;
				ModelSkinController skinController = mdl ? mdl.GetComponent<ModelSkinController>() : null;
				
				if (!skinController) {
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
					return;
				}

				// Passing true includes inactive child renderers, so renderers that are hidden at
				// this moment can still be matched by name.
				Renderer[] renderers = mdl.GetComponentsInChildren<Renderer>(true);
				
				// The SkinDef keeps its data in a separate SkinDefParams object, which the
				// sections below fill in.
				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
				SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
				skin.skinDefParams = skinParams;

				// Icon
				TryCatchThrow("Icon", () => { skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\MioHuntress\\Icons\\DefMioHuntressIcon.png"); });

				skin.name = skinName;
				skin.nameToken = "JALLANOR_SKIN_DEFMIOHUNTRESS_NAME";
				skin.rootObject = mdl;

				// Base Skins
				TryCatchThrow("Base Skins", () => { skin.baseSkins = new SkinDef[] {
					ThrowIfOutOfBounds(0, "Index 2 is out of bounds of skins array", skinController.skins, 2)
				}; });

				// Unlockable Name
				TryCatchThrow("Unlockable Name", () => { skin.unlockableDef = null; });

				// Game Object Activations
				TryCatchThrow("Game Object Activations", () => { skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[] {
					new SkinDefParams.GameObjectActivation {
						// Spawns the NeckSymbol prefab on the model's "Head" child at the given
						// local offset and rotation; a missing ChildLocator or child throws inside
						// this section.
						gameObject = mdl.GetComponent<ChildLocator>().FindChild("Head").gameObject,
						shouldActivate = true,
						spawnPrefabOnModelObject = true,
						localPosition = new Vector3(0.03524f, 0.00021f, 0.03273f),
						localRotation = new Vector3(-103.536f, -28.66101f, 29.29401f),
						localScale = Vector3.one,
						prefab = assetBundle.LoadAsset<GameObject>("Assets/Skins/MioHuntress/Assets/NeckSymbol.prefab")
					}
				}; });

				// Renderer Infos
				TryCatchThrow("Renderer Infos", () => { skinParams.rendererInfos = new CharacterModel.RendererInfo[] {
						new CharacterModel.RendererInfo {
							// Each renderer is matched by exact name, and the index given to
							// ThrowIfNull equals the entry's position, 0 to 10, so a logged
							// element number points at the failing entry; the scarf entry has no
							// material and casts no shadow.
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress/Assets/matMio.mat"),
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = false,
							renderer = ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/MioHuntress/Assets/matMioBow.mat"),
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = false,
							renderer = ThrowIfNull(1, "There is no renderer with the name \"BowMesh\"", renderers.FirstOrDefault(r => r.name == "BowMesh"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = null,
							defaultShadowCastingMode = ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = ThrowIfNull(2, "There is no renderer with the name \"HuntressScarfMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressScarfMesh"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = Assets.bowStringMat,
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = true,
							renderer = ThrowIfNull(3, "There is no renderer with the name \"BowString\"", renderers.FirstOrDefault(r => r.name == "BowString"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = Assets.arrowMat,
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = true,
							renderer = ThrowIfNull(4, "There is no renderer with the name \"Quad 1\"", renderers.FirstOrDefault(r => r.name == "Quad 1"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = Assets.arrowMat,
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = true,
							renderer = ThrowIfNull(5, "There is no renderer with the name \"Quad 2\"", renderers.FirstOrDefault(r => r.name == "Quad 2"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = Assets.arrowMat,
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = true,
							renderer = ThrowIfNull(6, "There is no renderer with the name \"Quad Cluster 1\"", renderers.FirstOrDefault(r => r.name == "Quad Cluster 1"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = Assets.arrowMat,
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = true,
							renderer = ThrowIfNull(7, "There is no renderer with the name \"Quad Cluster 2\"", renderers.FirstOrDefault(r => r.name == "Quad Cluster 2"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = Assets.arrowMat,
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = true,
							renderer = ThrowIfNull(8, "There is no renderer with the name \"Quad Cluster 3\"", renderers.FirstOrDefault(r => r.name == "Quad Cluster 3"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = Assets.arrowMat,
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = true,
							renderer = ThrowIfNull(9, "There is no renderer with the name \"Quad Cluster 4\"", renderers.FirstOrDefault(r => r.name == "Quad Cluster 4"))
						},
						new CharacterModel.RendererInfo {
							defaultMaterial = Assets.arrowMat,
							defaultShadowCastingMode = ShadowCastingMode.On,
							ignoreOverlays = true,
							renderer = ThrowIfNull(10, "There is no renderer with the name \"Quad Cluster 5\"", renderers.FirstOrDefault(r => r.name == "Quad Cluster 5"))
						},
					}; });

				// Mesh Replacements
				TryCatchThrow("Mesh Replacements", () => { skinParams.meshReplacements = new SkinDefParams.MeshReplacement[] {
					new SkinDefParams.MeshReplacement {
						// Replaces the body and bow meshes; the indices 0 and 1 again match the
						// positions in this array.
						mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MioHuntress\\Meshes\\Body.mesh"),
						renderer = ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
					},
					new SkinDefParams.MeshReplacement {
						mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\MioHuntress\\Meshes\\JuniperBowMesh.mesh"),
						renderer = ThrowIfNull(1, "There is no renderer with the name \"BowMesh\"", renderers.FirstOrDefault(r => r.name == "BowMesh"))
					}
				}; });

				// Light Infos
				TryCatchThrow("Light Infos", () => { skinParams.lightReplacements = new CharacterModel.LightInfo[] {
				}; });

				// Minion Skin Replacements
				TryCatchThrow("Minion Skin Replacements", () => { skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>(); });

				// Projectile Ghost Replacements
				TryCatchThrow("Projectile Ghost Replacements", () => { skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(); });

				// Add skin
				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				// Array.Resize has grown the array by one, so the last slot is the new one; a
				// controller with 3 skins grows to 4 and the new skin goes to index 3.
				skinController.skins[skinController.skins.Length - 1] = skin;
				// Called with the finished skin after it has been appended to the controller.
				MwSkinEvents.Init(skin);
				
				// Notifies the subscribed extension, which passes the skin on to the
				// DynamicSkinManager.
				HuntressBodyDefMioHuntressSkinAdded(skin, bodyPrefab);
			} catch (FieldException ex) {
				// A FieldException's message is logged as the field name; when its inner exception
				// is an ElementException, the element index and that message are logged as well.
				if (ex.InnerException is ElementException elementException) {
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
					InstanceLogger.LogWarning($"Field causing issue: {ex.Message}, element: {elementException.Index}");
					InstanceLogger.LogWarning(elementException.Message);
					InstanceLogger.LogError(ex.InnerException);
				} else {
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
					InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
					InstanceLogger.LogError(ex.InnerException);
				}
			} catch (Exception ex) {
				// Any other exception is logged without a field name; in every case the skin is
				// not added.
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogError(ex);
			}
        }

        /// <summary>
        /// Adds T only when obj is non-null and does not already have a T, so calling it twice
        /// never adds a duplicate.
        /// </summary>
        static void TryAddComponent<T>(GameObject obj) where T : Component {
            if (obj && !obj.GetComponent<T>()) {
                obj.AddComponent<T>();
            }
        }
	}
}
