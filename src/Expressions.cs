/*
 * Drives the huntress facial blend shapes. Init stores a blink animation and two conditional idle
 * expressions on the EventSub options, and subscribes handlers to game events. Each idle
 * expression is paired with a predicate over an ExpressionController, either InCombat or
 * IsLowHealth. Each handler looks up the body's ExpressionController and, if one is present, calls
 * TryPlayAnimation once per shape on HuntressMesh.
 */
using MwSkinAdditions;
using RoR2;
using UnityEngine;

namespace MioHuntress
{
    public static class Expressions
    {
        public static void Init(EventSub eventSub)
        {
            // Set the huntress's expression options.
            eventSub.options.blinkAnimations = new BlendShapeAnimation[]
            {
                new BlinkBlendShapeAnimation("HuntressMesh", "LowBlink", -1, 0, 0.1f, 0f, 0.1f)
            };

            // Each IdleAnimation couples an array of blend shape animations with a predicate that
            // decides whether it applies. The fierce shapes go with InCombat and the hurt shapes
            // with IsLowHealth.
            eventSub.options.conditionalIdleAnimations = new IdleAnimation[]
            {
                new IdleAnimation(
                    new BlendShapeAnimation[]
                    {
                        new BlendShapeAnimation("HuntressMesh", "EyesFierce", 0, -2, repeatCount:float.PositiveInfinity),
                        new BlendShapeAnimation("HuntressMesh", "BrowAngry", 1, -2, repeatCount:float.PositiveInfinity)
                    },
                    InCombat
                    ),

                new IdleAnimation(
                    new BlendShapeAnimation[]
                    {
                        new BlendShapeAnimation("HuntressMesh", "EyesHurt", 0, -1, 0.15f, float.PositiveInfinity, 0.15f, true),
                        new BlendShapeAnimation("HuntressMesh", "BrowHurt", 1, -1, repeatCount:float.PositiveInfinity),
                        new BlendShapeAnimation("HuntressMesh", "MouthGrimaceSmall", 2, -1, repeatCount:float.PositiveInfinity),
                        new BlendShapeAnimation("HuntressMesh", "EarsSad", 3, -1, 0.1f, float.PositiveInfinity, 0.1f)
                    },
                    IsLowHealth
                    )
            };
            eventSub.options.useAnimations = true;

            eventSub.TakeDamage += ExpressionOnHit;
            eventSub.Death += ExpressionOnDeath;
            eventSub.ShrineFailure += ExpressionOnShrineFailure;
            // Level up, Mithrix defeat and a charged holdout zone share one handler, so changing
            // its shapes changes all three reactions.
            eventSub.LevelUp += ExpressionOnHoldoutOnLevelOnMithrix;
            eventSub.MithrixDefeat += ExpressionOnHoldoutOnLevelOnMithrix;
            eventSub.HoldoutZoneCharged += ExpressionOnHoldoutOnLevelOnMithrix;
            eventSub.GetItem += ExpressionOnItem;
        }

        /// <summary>
        /// The reaction is gated on the report's victim, not on the body argument. A null report or
        /// victim skips it, and so does a combined health fraction at or below 0.25.
        /// </summary>
        private static void ExpressionOnHit(GameObject body, DamageReport damageReport)
        {
            if (damageReport?.victim &&
                damageReport.victim.TryGetComponent(out HealthComponent hc) &&
                hc.combinedHealthFraction > 0.25f &&
                body.TryGetComponent(out ExpressionController ec))
            {
                // The two thresholds split at 0.25. A fraction of 0.3 plays this flinch, while
                // 0.25 fails the check above and instead meets IsLowHealth's test.
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "HighBlink", 0, 0, 0.05f, 0.2f, 0.1f, true));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "BrowScared", 1, 0, 0.05f, 0.2f, 0.1f));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "MouthHurt", 2, 0, 0.05f, 0.2f, 0.1f));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "EarsSad", 3, 0, 0.05f, 0.2f, 0.1f));
            }
        }

        /// <summary>
        /// Plays four shapes together. As in the shared happy handler, the ears entry passes 0.1
        /// where the other three pass the same larger value.
        /// </summary>
        private static void ExpressionOnShrineFailure(GameObject body)
        {
            if (body.TryGetComponent(out ExpressionController ec))
            {
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "EyesBored", 0, 0, 0.15f, 0.4f, 0.15f, true));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "BrowBored", 1, 0, 0.15f, 0.4f, 0.15f));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "MouthGrimaceSmall", 2, 0, 0.15f, 0.4f, 0.15f));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "EarsAnnoyed", 3, 0, 0.1f, 0.4f, 0.1f));
            }
        }

        private static void ExpressionOnHoldoutOnLevelOnMithrix(GameObject body)
        {
            if (body.TryGetComponent(out ExpressionController ec))
            {
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "HighBlink", 0, 0, 0.15f, 0.6f, 0.15f, true));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "BrowHappy", 1, 0, 0.15f, 0.6f, 0.15f));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "MouthGrin", 2, 0, 0.15f, 0.6f, 0.15f));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "EarsPerked", 3, 0, 0.1f, 0.6f, 0.1f));
            }
        }

        /// <summary>
        /// Uses the same values as the shared happy handler, but with MouthSmile in place of
        /// MouthGrin and no ears shape. The picked-up item's index is ignored.
        /// </summary>
        private static void ExpressionOnItem(GameObject body, ItemIndex itemIndex)
        {
            if (body.TryGetComponent(out ExpressionController ec))
            {
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "HighBlink", 0, 0, 0.15f, 0.6f, 0.15f, true));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "BrowHappy", 1, 0, 0.15f, 0.6f, 0.15f));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "MouthSmile", 2, 0, 0.15f, 0.6f, 0.15f));
            }
        }

        /// <summary>
        /// Unlike the other handlers, these calls pass 2 as the fourth argument and
        /// float.PositiveInfinity as the sixth. The transient reactions pass 0 and a finite value
        /// there.
        /// </summary>
        private static void ExpressionOnDeath(GameObject body)
        {
            if (body.TryGetComponent(out ExpressionController ec))
            {
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "HighBlink", 0, 2, 0.05f, float.PositiveInfinity, 0.2f, true));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "BrowHappy", 1, 2, 0.05f, float.PositiveInfinity, 0.2f));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "MouthGrimaceLarge", 2, 2, 0.05f, float.PositiveInfinity, 0.2f));
                ec.TryPlayAnimation(new BlendShapeAnimation("HuntressMesh", "EarsSad", 3, 2, 0.05f, float.PositiveInfinity, 0.2f));
            }
        }


        /// <summary>
        /// Returns false when the controller has no body; otherwise returns the opposite of the
        /// body's outOfCombat flag.
        /// </summary>
        private static bool InCombat(ExpressionController expressionController)
        {
            if (expressionController.characterBody == null) return false;
            return !expressionController.characterBody.outOfCombat;
        }

        /// <summary>
        /// Returns true only when the body and its health component exist and the combined health
        /// fraction is 0.25 or less. For example, 0.26 gives false and 0.25 gives true.
        /// </summary>
        private static bool IsLowHealth(ExpressionController expressionController)
        {
            var characterBody = expressionController.characterBody;
            if (characterBody == null || characterBody.healthComponent == null || characterBody.healthComponent.combinedHealthFraction > 0.25f) return false;
            return true;
        }
    }
}
