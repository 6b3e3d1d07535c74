// MwSkinAdditions, a small working replacement (the plugin is not served here), written from what the
// MioHuntress plugin calls: for the skins it is given it drives face expressions, bone changes and
// portrait icons, and it inserts bones into renderers and draws lines between transforms.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace MwSkinAdditions
{
    public class SkinAdditionOptions
    {
        public BoneTransformation[] boneTransformations = new BoneTransformation[0];
        public BlendShapeAnimation[] blinkAnimations = new BlendShapeAnimation[0];
        public IdleAnimation[] conditionalIdleAnimations = new IdleAnimation[0];
        public bool useAnimations;
        /// <summary>One portrait icon for each slot of skinDefs.</summary>
        public Texture[] customIcons = new Texture[0];
    }

    /// <summary>Raises its events for the bodies whose model wears one of skinDefs.</summary>
    public class EventSub
    {
        public SkinAdditionOptions options = new SkinAdditionOptions();
        public SkinDef[] skinDefs = new SkinDef[0];

        public event Action<GameObject, DamageReport> TakeDamage;
        public event Action<GameObject> Death;
        public event Action<GameObject> ShrineFailure;
        public event Action<GameObject> LevelUp;
        public event Action<GameObject> MithrixDefeat;
        public event Action<GameObject> HoldoutZoneCharged;
        public event Action<GameObject, ItemIndex> GetItem;

        public void Init()
        {
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            GlobalEventManager.onServerDamageDealt += report => Raise(report.victim, body => TakeDamage?.Invoke(body, report));
            GlobalEventManager.onCharacterDeathGlobal += report => Raise(report.victim, body => Death?.Invoke(body));
            GlobalEventManager.onCharacterLevelUp += characterBody => Raise(characterBody, body => LevelUp?.Invoke(body));
            GlobalEventManager.onShrineChanceFailure += characterBody => Raise(characterBody, body => ShrineFailure?.Invoke(body));
            GlobalEventManager.onMithrixDefeated += characterBody => Raise(characterBody, body => MithrixDefeat?.Invoke(body));
            GlobalEventManager.onHoldoutZoneCharged += characterBody => Raise(characterBody, body => HoldoutZoneCharged?.Invoke(body));
            GlobalEventManager.onItemGiven += (characterBody, itemIndex) => Raise(characterBody, body => GetItem?.Invoke(body, itemIndex));
        }

        /// <summary>The slot in skinDefs of the skin that the body's model wears, or -1.</summary>
        private int SkinSlot(Component body)
        {
            var skinController = body ? body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>() : null;
            return skinController ? Array.IndexOf(skinDefs, skinController.skins[skinController.currentSkinIndex]) : -1;
        }

        private void Raise(Component body, Action<GameObject> raise)
        {
            if (SkinSlot(body) >= 0) raise(body.gameObject);
        }

        private void OnBodyStart(CharacterBody body)
        {
            var slot = SkinSlot(body);
            if (slot < 0) return;
            if (options.useAnimations) body.gameObject.AddComponent<ExpressionController>().options = options;
            var model = body.GetComponent<ModelLocator>().modelTransform;
            foreach (var boneTransformation in options.boneTransformations)
            {
                var bone = model.Find(boneTransformation.path);
                bone.localScale = Vector3.Scale(bone.localScale, boneTransformation.scale);
                bone.localPosition += boneTransformation.offset;
            }
            body.portraitIcon = options.customIcons[slot];
        }
    }

    public class BoneTransformation
    {
        public readonly string path;
        public readonly Vector3 scale;
        public readonly Vector3 offset;

        public BoneTransformation(string path, Vector3 scale, Vector3 offset)
        {
            this.path = path;
            this.scale = scale;
            this.offset = offset;
        }
    }

    /// <summary>
    /// Weights rise from 0 to 100 over fadeIn, hold for duration and fall over fadeOut, for
    /// repeatCount cycles, on the named blend shape of the named renderer in the body's model.
    /// </summary>
    public class BlendShapeAnimation
    {
        public readonly string rendererName;
        public readonly string blendShapeName;
        public readonly int layer;
        public readonly int priority;
        public readonly float fadeIn;
        public readonly float duration;
        public readonly float fadeOut;
        public readonly bool blocksBlink;
        public readonly float repeatCount;

        public BlendShapeAnimation(string rendererName, string blendShapeName, int layer, int priority, float fadeIn = 0f, float duration = 1f, float fadeOut = 0f, bool blocksBlink = false, float repeatCount = 1f)
        {
            this.rendererName = rendererName;
            this.blendShapeName = blendShapeName;
            this.layer = layer;
            this.priority = priority;
            this.fadeIn = fadeIn;
            this.duration = duration;
            this.fadeOut = fadeOut;
            this.blocksBlink = blocksBlink;
            this.repeatCount = repeatCount;
        }

        internal float Weight(float time)
        {
            var t = time % (fadeIn + duration + fadeOut);
            if (t < fadeIn) return 100f * t / fadeIn;
            if (t < fadeIn + duration) return 100f;
            return 100f * (1f - (t - fadeIn - duration) / fadeOut);
        }
    }

    public class BlinkBlendShapeAnimation : BlendShapeAnimation
    {
        public BlinkBlendShapeAnimation(string rendererName, string blendShapeName, int layer, int priority, float fadeIn, float duration, float fadeOut)
            : base(rendererName, blendShapeName, layer, priority, fadeIn, duration, fadeOut) { }
    }

    /// <summary>Animations that play while the condition holds.</summary>
    public class IdleAnimation
    {
        public readonly BlendShapeAnimation[] animations;
        public readonly Func<ExpressionController, bool> condition;

        public IdleAnimation(BlendShapeAnimation[] animations, Func<ExpressionController, bool> condition)
        {
            this.animations = animations;
            this.condition = condition;
        }
    }

    /// <summary>
    /// Plays one animation a layer. Idle animations play while their condition holds, and the
    /// blink animations every few seconds unless a playing animation blocks blinking.
    /// </summary>
    public class ExpressionController : MonoBehaviour
    {
        private const float blinkInterval = 4f;
        private readonly Dictionary<int, (BlendShapeAnimation animation, float time)> layers = new Dictionary<int, (BlendShapeAnimation, float)>();
        private float sinceBlink;
        internal SkinAdditionOptions options;
        public CharacterBody characterBody;

        private void Awake() => characterBody = GetComponent<CharacterBody>();

        /// <summary>Plays the animation unless the one playing on its layer has a higher priority.</summary>
        public bool TryPlayAnimation(BlendShapeAnimation animation)
        {
            if (layers.TryGetValue(animation.layer, out var playing))
            {
                if (playing.animation.priority > animation.priority) return false;
                SetWeight(playing.animation, 0f);
            }
            layers[animation.layer] = (animation, 0f);
            return true;
        }

        private void Update()
        {
            foreach (var idle in options.conditionalIdleAnimations)
            {
                var holds = idle.condition(this);
                foreach (var animation in idle.animations)
                {
                    var playing = layers.TryGetValue(animation.layer, out var current) && current.animation == animation;
                    if (holds && !playing) TryPlayAnimation(animation);
                    if (!holds && playing) Stop(animation.layer);
                }
            }

            sinceBlink += Time.deltaTime;
            if (sinceBlink >= blinkInterval && !layers.Values.Any(playing => playing.animation.blocksBlink))
            {
                sinceBlink = 0f;
                foreach (var blink in options.blinkAnimations) TryPlayAnimation(blink);
            }

            foreach (var layer in layers.Keys.ToList())
            {
                var (animation, time) = layers[layer];
                time += Time.deltaTime;
                if (time >= (animation.fadeIn + animation.duration + animation.fadeOut) * animation.repeatCount)
                {
                    Stop(layer);
                    continue;
                }
                layers[layer] = (animation, time);
                SetWeight(animation, animation.Weight(time));
            }
        }

        private void Stop(int layer)
        {
            SetWeight(layers[layer].animation, 0f);
            layers.Remove(layer);
        }

        private void SetWeight(BlendShapeAnimation animation, float weight)
        {
            var model = characterBody.GetComponent<ModelLocator>().modelTransform.gameObject;
            var renderer = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == animation.rendererName);
            renderer.SetBlendShapeWeight(renderer.sharedMesh.GetBlendShapeIndex(animation.blendShapeName), weight);
        }
    }

    /// <summary>
    /// On Start, inserts newBones into the bones of each renderer at rendererPaths, after the bone
    /// at afterPath; the paths are relative to the nearest ModelSkinController above.
    /// </summary>
    public class InsertBones : MonoBehaviour
    {
        public List<string> rendererPaths = new List<string>();
        public string afterPath;
        public List<Transform> newBones = new List<Transform>();

        private void Start()
        {
            var root = transform;
            while (!root.GetComponent<ModelSkinController>()) root = root.parent;
            var after = root.Find(afterPath);
            foreach (var rendererPath in rendererPaths)
            {
                var renderer = root.Find(rendererPath).GetComponent<SkinnedMeshRenderer>();
                var bones = renderer.bones.ToList();
                var index = bones.IndexOf(after);
                if (index < 0) continue;
                bones.InsertRange(index + 1, newBones);
                renderer.bones = bones.ToArray();
            }
        }
    }

    /// <summary>Runs the LineRenderer on its object through the positions of transformNodes.</summary>
    public class LineBetweenTransforms : MonoBehaviour
    {
        public Transform[] transformNodes;

        private void LateUpdate()
        {
            if (transformNodes != null) GetComponent<LineRenderer>().SetPositions(transformNodes.Select(node => node.position).ToArray());
        }
    }
}
