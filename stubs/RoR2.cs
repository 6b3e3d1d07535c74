// Stand-in for the game's own types (the RoR2 namespaces): not the game, only the members the plugin,
// the example and the other stand-ins call. The game's events are static delegates the host raises;
// a CharacterBody raises onBodyStartGlobal from its Start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public SkinDefParams skinDefParams;
        public string nameToken;
        public GameObject rootObject;
        public Sprite icon;
        public UnlockableDef unlockableDef;
        public SkinDef[] baseSkins;

        /// <summary>
        /// Puts the skin on a model made from rootObject, finding each part by its path under
        /// rootObject: materials, meshes, then activations, which spawn their prefab under the
        /// object with the given local transform, or else set the object active or not. A skin
        /// with no parameters, as the model's own are here, leaves the model as it is.
        /// </summary>
        public void Apply(GameObject model)
        {
            if (!skinDefParams) return;
            T Part<T>(Component part) => model.transform.Find(Util.BuildPrefabTransformPath(rootObject.transform, part.transform, false, false)).GetComponent<T>();

            foreach (var rendererInfo in skinDefParams.rendererInfos) Part<Renderer>(rendererInfo.renderer).sharedMaterial = rendererInfo.defaultMaterial;
            foreach (var meshReplacement in skinDefParams.meshReplacements) Part<SkinnedMeshRenderer>(meshReplacement.renderer).sharedMesh = meshReplacement.mesh;
            foreach (var activation in skinDefParams.gameObjectActivations)
            {
                var target = Part<Transform>(activation.gameObject.transform);
                if (!activation.spawnPrefabOnModelObject)
                {
                    target.gameObject.SetActive(activation.shouldActivate);
                    continue;
                }
                var spawned = UnityEngine.Object.Instantiate(activation.prefab, target).transform;
                spawned.localPosition = activation.localPosition;
                spawned.localEulerAngles = activation.localRotation;
                spawned.localScale = activation.localScale;
            }
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.LightInfo[] lightReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
            public bool spawnPrefabOnModelObject;
            public GameObject prefab;
            public Vector3 localPosition;
            public Vector3 localRotation;
            public Vector3 localScale;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }

    public static class CharacterModel
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
            public bool ignoresMaterialOverrides;
        }

        public struct LightInfo { }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public int currentSkinIndex;

        public void ApplySkin(int skinIndex)
        {
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply(gameObject);
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterBody : MonoBehaviour
    {
        public static Action<CharacterBody> onBodyStartGlobal;
        public bool outOfCombat = true;
        public Texture portraitIcon;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        private void Start() => onBodyStartGlobal?.Invoke(this);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float combinedHealthFraction = 1f;
    }

    public class DamageReport
    {
        public HealthComponent victim;
    }

    /// <summary>The game's events that MwSkinAdditions listens to; the host raises them.</summary>
    public static class GlobalEventManager
    {
        public static Action<DamageReport> onServerDamageDealt;
        public static Action<DamageReport> onCharacterDeathGlobal;
        public static Action<CharacterBody> onCharacterLevelUp;
        public static Action<CharacterBody> onShrineChanceFailure;
        public static Action<CharacterBody> onMithrixDefeated;
        public static Action<CharacterBody> onHoldoutZoneCharged;
        public static Action<CharacterBody, ItemIndex> onItemGiven;
    }

    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static ResourceAvailability availability = new ResourceAvailability();

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public class UnlockableDef : ScriptableObject { }

    public class ItemDef : ScriptableObject { }

    public enum ItemIndex { }

    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
        public LimbFlags limbMask;
    }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    [Flags]
    public enum LimbFlags { Head = 1, RightCalf = 2 }

    public class Language
    {
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        /// <summary>
        /// Loads the language's string files anew; the stand-in has none, so the table starts
        /// empty. Not inlined, so that a hook on it sees every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() => stringsByToken.Clear();

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        /// <summary>A token with no string stands for itself.</summary>
        public string GetString(string token) => stringsByToken.TryGetValue(token, out var localizedString) ? localizedString : token;
    }

    public static class Util
    {
        /// <summary>
        /// The names from below root down to the transform, split by "/"; with includeRoot, root's
        /// own name comes first, followed by "(Clone)" with appendCloneSuffix.
        /// </summary>
        public static string BuildPrefabTransformPath(Transform root, Transform transform, bool appendCloneSuffix = false, bool includeRoot = false)
        {
            var names = new List<string>();
            for (var current = transform; current != root; current = current.parent) names.Insert(0, current.name);
            if (includeRoot) names.Insert(0, root.name + (appendCloneSuffix ? "(Clone)" : ""));
            return string.Join("/", names);
        }
    }

    public static class RoR2Application
    {
        public static Action onLoadFinished;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static SurvivorDef[] survivorDefs = new SurvivorDef[0];
    }
}
