/*
 * Drives a spawned huntress through string events ("hit:0.9", "combat", "death" and so on) and
 * frame steps on Host, then reads back blend shape weights, bone transforms, bow string line
 * renderers, posted sound events and the portrait icon. Each test spawns its own huntress with
 * Game.Spawn, and Host.RunFrames must be called after Host.Raise before weights reflect an event.
 * The last test checks that a huntress in a skin not added by the mod gets none of these changes.
 */
using System;
using System.Linq;
using MwSkinAdditions;
using RoR2;
using UnityEngine;
using Xunit;

public class RunTests
{
    /// <summary>
    /// Sums the absolute differences on the three axes and requires the total to be strictly below
    /// 1e-4, so small errors on several axes add up against one shared tolerance.
    /// </summary>
    private static void AssertNear(Vector3 expected, Vector3 actual) =>
        Assert.True(Math.Abs(expected.x - actual.x) + Math.Abs(expected.y - actual.y) + Math.Abs(expected.z - actual.z) < 1e-4f, $"expected {expected}, got {actual}");

    /// <summary>The highest weight the blend shape reaches while the frames run.</summary>
    private static float MaxWeight(GameObject huntress, string blendShape, float seconds)
    {
        // Starting at zero means a shape that never rises reports 0, which the blink-blocking test
        // relies on.
        var max = 0f;
        // Samples after every single frame instead of once at the end, so a blink that rises and
        // falls between two checks is still caught.
        for (var time = 0f; time < seconds; time += Host.FrameTime)
        {
            Host.RunFrames(Host.FrameTime);
            max = Math.Max(max, Host.Weight(huntress, blendShape));
        }
        return max;
    }

    [Fact]
    public void ExpressionsFollowHitsHealthCombatAndDeath()
    {
        var huntress = Game.Spawn("DefMioHuntress");

        // A hit at 0.9 shows the heavy hurt face; after another second BrowScared is back to 0.
        Host.Raise(huntress, "hit:0.9");
        Host.RunFrames(0.1f);
        Assert.Equal(new[] { 100f, 100f, 100f, 100f }, new[] { "HighBlink", "BrowScared", "MouthHurt", "EarsSad" }.Select(shape => Host.Weight(huntress, shape)));
        Host.RunFrames(1f);
        Assert.Equal(0f, Host.Weight(huntress, "BrowScared"));

        Host.Raise(huntress, "combat");
        Host.RunFrames(0.1f);
        // The combat event alone raises EyesFierce and BrowAngry to full weight.
        Assert.Equal((100f, 100f), (Host.Weight(huntress, "EyesFierce"), Host.Weight(huntress, "BrowAngry")));

        // A 0.25 hit during combat gives the lighter hurt face instead: BrowScared stays 0,
        // MouthGrimaceSmall replaces MouthHurt, and EyesFierce is cleared to 0.
        Host.Raise(huntress, "hit:0.25");
        Host.RunFrames(0.5f);
        Assert.Equal(0f, Host.Weight(huntress, "BrowScared"));
        Assert.Equal(new[] { 100f, 100f, 100f, 100f, 0f }, new[] { "EyesHurt", "BrowHurt", "MouthGrimaceSmall", "EarsSad", "EyesFierce" }.Select(shape => Host.Weight(huntress, shape)));

        Host.Raise(huntress, "death");
        // Ten seconds after death the death face is still held at full weight.
        Host.RunFrames(10f);
        Assert.Equal(new[] { 100f, 100f, 100f, 100f }, new[] { "HighBlink", "BrowHappy", "MouthGrimaceLarge", "EarsSad" }.Select(shape => Host.Weight(huntress, shape)));
    }

    [Fact]
    public void AnAnimationReplacesOneOfLowerOrEqualPriorityOnItsLayer()
    {
        var huntress = Game.Spawn("DefMioHuntress");

        // Level-up and hit are raised in the same frame; the hit's MouthHurt wins and the level-up
        // grin stays at 0.
        Host.Raise(huntress, "levelup");
        Host.Raise(huntress, "hit:0.9");
        Host.RunFrames(0.1f);
        Assert.Equal((0f, 100f), (Host.Weight(huntress, "MouthGrin"), Host.Weight(huntress, "MouthHurt")));

        // After death a level-up does not replace MouthGrimaceLarge, so the grin stays at 0.
        Host.Raise(huntress, "death");
        Host.Raise(huntress, "levelup");
        Host.RunFrames(0.1f);
        Assert.Equal((0f, 100f), (Host.Weight(huntress, "MouthGrin"), Host.Weight(huntress, "MouthGrimaceLarge")));
    }

    [Fact]
    public void SheBlinksUnlessAnEyeAnimationBlocksIt()
    {
        var huntress = Game.Spawn("DefMioHuntress");

        // With no events, idle blinking must reach a LowBlink weight between 50 and 100 within
        // five seconds.
        Assert.InRange(MaxWeight(huntress, "LowBlink", 5f), 50f, 100f);
        // After a 0.2 hit, LowBlink must stay at 0 for the following five seconds.
        Host.Raise(huntress, "hit:0.2");
        Assert.Equal(0f, MaxWeight(huntress, "LowBlink", 5f));
    }

    [Fact]
    public void ArmBonesAreReproportionedAndTheAdditionsBonesInserted()
    {
        var huntress = Game.Spawn("DefMioHuntress");

        var armature = Host.Model(huntress).transform.Find("HuntressArmature/ROOT/base");
        // The right upper arm is scaled to 0.71 on y and its lower arm to 1.43 on y, while the
        // left hand gets a uniform 0.71.
        AssertNear(new Vector3(1f, 0.71f, 1f), armature.Find("stomach/chest/upper_arm.r").localScale);
        AssertNear(new Vector3(1f, 1.43f, 1f), armature.Find("stomach/chest/upper_arm.r/lower_arm.r").localScale);
        AssertNear(new Vector3(0.71f, 0.71f, 0.71f), armature.Find("stomach/chest/upper_arm.l/lower_arm.l/hand.l").localScale);
        AssertNear(new Vector3(0f, -0.04f, -0.19f), armature.Find("BowRoot/IKArmTarget.l").localPosition);

        var bones = Host.HuntressMesh(huntress).bones;
        // 70 bones: 11 plus the 27 HeadAdditions bones and 32 ChestAdditions bones.
        Assert.Equal(11 + 27 + 32, bones.Length);
        // The 27 head bones fill indices 5 to 31 directly after "head", so FaceDetails is at 31,
        // ChestAdditions starts the 32 chest bones at 32, and upper_arm.l follows at 64 (32 + 32).
        Assert.Equal(("head", "HeadAdditions"), (bones[4].name, bones[5].name));
        Assert.Same(armature.Find("stomach/chest/head/HeadAdditions/FaceDetails"), bones[31]);
        Assert.Same(armature.Find("stomach/chest/ChestAdditions"), bones[32]);
        Assert.Equal("upper_arm.l", bones[64].name);
    }

    [Fact]
    public void BowStringIsNarrowedWidenedAndRunsFromTheBowHeadToItsBase()
    {
        var huntress = Game.Spawn("DefMioHuntress");

        var model = Host.Model(huntress).transform;
        var outer = model.Find("BowString").GetComponent<LineRenderer>();
        var inner = model.Find("BowString/BowStringModifications").GetComponent<LineRenderer>();
        // The outer string is narrowed to 0.1 and the inner BowStringModifications line widened to
        // 0.3 at both ends.
        Assert.Equal((0.1f, 0.1f, 0.3f, 0.3f), (outer.startWidth, outer.endWidth, inner.startWidth, inner.endWidth));
        var bowRoot = model.Find("HuntressArmature/ROOT/base/BowRoot");
        // The inner line's first point sits at the bow head's world position and its second at
        // BowBase.
        AssertNear(bowRoot.Find("BowStringIKTarget/HelperBowString/BowInsert/Head").position, inner.GetPosition(0));
        AssertNear(bowRoot.Find("BowBase").position, inner.GetPosition(1));
    }

    [Fact]
    public void VoiceLinesArePostedOnHerForEachEvent()
    {
        var huntress = Game.Spawn("DefMioHuntress");
        // The count is taken first so only events posted by this test are compared, through
        // Skip(posted).
        var posted = AkSoundEngine.postedEvents.Count;

        // Each event word posts exactly one sound, in the order raised and paired with the
        // huntress object, and the expected names are listed in the same order.
        foreach (var word in new[] { "hit:0.9", "death", "shrinefail", "levelup", "mithrix", "holdout", "item" }) Host.Raise(huntress, word);

        Assert.Equal(new[] { "TakeDamage", "Death", "ShrineFailure", "LevelUp", "MithrixDefeat", "HoldoutZoneCharged", "GetItem" }.Select(name => ("Play_MioHuntress_" + name, huntress)),
            AkSoundEngine.postedEvents.Skip(posted));
    }

    [Theory]
    [InlineData("DefMioHuntress", "texMioIcon")]
    [InlineData("DefMioHuntressAlt", "texMioIconAlt")]
    public void PortraitIconIsTheSkinsOwn(string skinName, string icon)
    {
        var huntress = Game.Spawn(skinName);

        Assert.Equal(icon, huntress.GetComponent<CharacterBody>().portraitIcon.name);
    }

    [Fact]
    public void AHuntressInAnotherSkinGetsNothing()
    {
        // skinHuntressDefault is not one of the added skins, so no controller, icon, arm scaling
        // or sound may appear.
        var huntress = Game.Spawn("skinHuntressDefault");
        var posted = AkSoundEngine.postedEvents.Count;

        Host.Raise(huntress, "levelup");
        Host.RunFrames(0.1f);

        Assert.False(huntress.TryGetComponent(out ExpressionController _));
        Assert.Null(huntress.GetComponent<CharacterBody>().portraitIcon);
        Assert.Equal(Vector3.one, Host.Model(huntress).transform.Find("HuntressArmature/ROOT/base/stomach/chest/upper_arm.l").localScale);
        Assert.Equal(posted, AkSoundEngine.postedEvents.Count);
    }
}
