/*
 * Scales the huntress arm bones and offsets a bow IK target by storing a fixed array of
 * BoneTransformation entries on the options of the EventSub passed to Init.
 */
using MwSkinAdditions;
using UnityEngine;

namespace MioHuntress
{
    public static class BoneTransformations
    {
        public static void Init(EventSub eventSub)
        {
            // Assigning the array replaces any earlier one. Each path is the full hierarchy path
            // from the armature. The upper arms shrink to 0.71 on Y and the lower arms grow to
            // 1.43. The hands scale by 0.71 on all axes. The IK target keeps unit scale and only
            // gets a small position offset.
            eventSub.options.boneTransformations = new BoneTransformation[]
            {
                new BoneTransformation("HuntressArmature/ROOT/base/stomach/chest/upper_arm.l", new Vector3(1f,0.71f,1f), Vector3.zero),
                new BoneTransformation("HuntressArmature/ROOT/base/stomach/chest/upper_arm.l/lower_arm.l", new Vector3(1f,1.43f,1f), Vector3.zero),
                new BoneTransformation("HuntressArmature/ROOT/base/stomach/chest/upper_arm.l/lower_arm.l/hand.l", Vector3.one * 0.71f, Vector3.zero),
                new BoneTransformation("HuntressArmature/ROOT/base/stomach/chest/upper_arm.r", new Vector3(1f,0.71f,1f), Vector3.zero),
                new BoneTransformation("HuntressArmature/ROOT/base/stomach/chest/upper_arm.r/lower_arm.r", new Vector3(1f,1.43f,1f), Vector3.zero),
                new BoneTransformation("HuntressArmature/ROOT/base/stomach/chest/upper_arm.r/lower_arm.r/hand.r", Vector3.one * 0.71f, Vector3.zero),

                new BoneTransformation("HuntressArmature/ROOT/base/BowRoot/IKArmTarget.l", Vector3.one, new Vector3(0.1f, -0.04f, 0.01f))
            };
        }
    }
}
