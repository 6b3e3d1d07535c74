/*
 * Adds skin-specific item display placements for four items: crit glasses, their void variant,
 * hoof and lunar sun. For each item, Init builds a DisplayRuleGroup and loads the display prefab
 * and the ItemDef synchronously through Addressables. It then registers the group against the
 * given SkinDef with SkinIDRS.AddGroupOverride.
 */
using R2API;
using RoR2;
using RoR2BepInExPack;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace MioHuntress
{
    public static class CustomIDRS
    {
        public static void Init(SkinDef skinDef)
        {
            // Glasses
            DisplayRuleGroup critGlassesRules = new DisplayRuleGroup
            {
                rules = new ItemDisplayRule[]
                {
                    new ItemDisplayRule
                    {
                        // ParentedPrefab attaches the prefab to the model child named by
                        // childName. localPos, localAngles and localScale are relative to that
                        // child. Angles are Euler degrees, so 352.4553 on X is a tilt of about
                        // -7.5 degrees.
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_CritGlasses.DisplayGlasses_prefab).WaitForCompletion(),
                        childName = "Head",
                        localPos = new Vector3(2E-05f, 0.1525f, 0.05202f),
                        localAngles = new Vector3(352.4553f, 359.893f, 0.09502f),
                        localScale = new Vector3(0.17955f, 0.18537f, 0.18537f)
                    }
                }
            };
            // WaitForCompletion blocks the calling thread until each asset has loaded, so the
            // ItemDef is ready before the override is registered.
            SkinIDRS.AddGroupOverride(skinDef, Addressables.LoadAssetAsync<ItemDef>(GameAssetPathsBetter.RoR2_Base_CritGlasses.CritGlasses_asset).WaitForCompletion(), critGlassesRules);

            // Void Glasses
            DisplayRuleGroup critGlassesVoidRules = new DisplayRuleGroup
            {
                rules = new ItemDisplayRule[]
                {
                    new ItemDisplayRule
                    {
                        // Uses the void display prefab, also on Head, with its own offsets. Its
                        // scale is non-uniform, 0.20679 on X against 0.16287 on Y.
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_DLC1_CritGlassesVoid.DisplayGlassesVoid_prefab).WaitForCompletion(),
                        childName = "Head",
                        localPos = new Vector3(-1E-05f, 0.1644f, 0.05036f),
                        localAngles = new Vector3(352f, 359.8309f, 0.09f),
                        localScale = new Vector3(0.20679f, 0.16287f, 0.18985f)
                    }
                }
            };
            SkinIDRS.AddGroupOverride(skinDef, Addressables.LoadAssetAsync<ItemDef>(GameAssetPathsBetter.RoR2_DLC1_CritGlassesVoid.CritGlassesVoid_asset).WaitForCompletion(), critGlassesVoidRules);

            // Hoof
            DisplayRuleGroup hoofRules = new DisplayRuleGroup
            {
                rules = new ItemDisplayRule[]
                {
                    new ItemDisplayRule
                    {
                        // The hoof attaches to CalfR. The second rule in this group is a LimbMask
                        // with RightCalf, so one group both places the prefab and masks the
                        // matching calf.
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Hoof.DisplayHoof_prefab).WaitForCompletion(),
                        childName = "CalfR",
                        localPos = new Vector3(-0.01184f, 0.34949f, -0.10662f),
                        localAngles = new Vector3(74.36488f, 5.74731f, 5.536f),
                        localScale = new Vector3(0.07f, 0.07f, 0.09412f)
                    },
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.LimbMask,
                        limbMask = LimbFlags.RightCalf
                    }
                }
            };
            // The ItemDef key comes from the same item's asset paths as the prefab above, which
            // keeps the group tied to that item.
            SkinIDRS.AddGroupOverride(skinDef, Addressables.LoadAssetAsync<ItemDef>(GameAssetPathsBetter.RoR2_Base_Hoof.Hoof_asset).WaitForCompletion(), hoofRules);

            // Lunar Sun
            DisplayRuleGroup lunarSunRules = new DisplayRuleGroup
            {
                rules = new ItemDisplayRule[]
                {
                    new ItemDisplayRule
                    {
                        // This item needs two parented pieces: one on Head, and a neck piece on
                        // Chest rotated about 216.8 degrees around Y. The group ends with a
                        // LimbMask on Head.
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_DLC1_LunarSun.DisplaySunHead_prefab).WaitForCompletion(),
                        childName = "Head",
                        localPos = new Vector3(-0.01795f, 0.15196f, 0.0058f),
                        localAngles = Vector3.zero,
                        localScale = new Vector3(0.76757f, 0.76757f, 0.76757f)
                    },
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab,
                        followerPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_DLC1_LunarSun.DisplaySunHeadNeck_prefab).WaitForCompletion(),
                        childName = "Chest",
                        localPos = new Vector3(-0.01223f, 0.31435f, -0.02169f),
                        localAngles = new Vector3(0.97329f, 216.7622f, 5.13123f),
                        localScale = new Vector3(0.80274f, 0.80274f, 0.80274f)
                    },
                    new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.LimbMask,
                        limbMask = LimbFlags.Head
                    }
                }
            };
            // Each call hands its ItemDef and group to SkinIDRS for this skinDef only.
            SkinIDRS.AddGroupOverride(skinDef, Addressables.LoadAssetAsync<ItemDef>(GameAssetPathsBetter.RoR2_DLC1_LunarSun.LunarSun_asset).WaitForCompletion(), lunarSunRules);

        }
    }
}
