/*
 * Tests ClosedBoltQBFixed, which moves the gun hand of a two-handed closed-bolt rifle onto the
 * bolt and returns it to the gun once the bolt has gone rear and then forward. While the hand is
 * on the bolt the gun is pinned to the grip hand at its starting offset; after the return its pose
 * is held and then blended back toward the free pose. The theory covers which input paths start
 * the move under which options. The facts cover refusals, trigger state after the return, turning
 * stabilization off, and reset when every hand lets go. The constructor links the hands as each
 * other's OtherHand and force-sets each onto its part.
 */
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>A closed-bolt rifle in the right hand with its alt grip in the left, 0.4 ahead.</summary>
public class QuickboltTests : SceneTest
{
    private readonly ClosedBoltWeapon gun;
    private readonly ClosedBoltQBFixed qb;
    private readonly FVRViveHand gunHand;
    private readonly FVRViveHand altHand;

    public QuickboltTests()
    {
        gun = Make<ClosedBoltWeapon>("Rifle");
        gun.transform.position = new Vector3(0f, 1f, 0f);
        gun.Bolt = Make<ClosedBolt>("Bolt", gun.transform);
        gun.AltGrip = Make<FVRAlternateGrip>("Foregrip", gun.transform);
        qb = gun.gameObject.AddComponent<ClosedBoltQBFixed>();
        qb.ClosedBoltWeapon = gun;
        gunHand = Make<FVRViveHand>("RightHand");
        altHand = Make<FVRViveHand>("LeftHand");
        altHand.transform.position = new Vector3(0f, 1f, 0.4f);
        gunHand.OtherHand = altHand;
        altHand.OtherHand = gunHand;
        gun.BeginInteraction(gunHand);
        gunHand.ForceSetInteractable(gun);
        gun.AltGrip.BeginInteraction(altHand);
        altHand.ForceSetInteractable(gun.AltGrip);
        Frames(1);
    }

    /// <summary>
    /// The gun hand holds the bolt and is its current interactable, while the gun itself has no
    /// hand.
    /// </summary>
    private bool OnBolt => gun.Bolt.m_hand == gunHand && gun.m_hand == null && gunHand.CurrentInteractable == gun.Bolt;
    /// <summary>
    /// The reverse state: the gun hand holds the gun, and the bolt has no hand.
    /// </summary>
    private bool OnGun => gun.m_hand == gunHand && gun.Bolt.m_hand == null && gunHand.CurrentInteractable == gun;

    private void StreamlinedGripPress()
    {
        // Streamlined mode makes the grip hand's BY button a start path.
        gunHand.IsInStreamlinedMode = true;
        Press(altHand, i => i.BYButtonDown = true);
    }

    /// <summary>
    /// A full cycle, one frame at the rear and one forward, which is what sends the hand back.
    /// </summary>
    private void CycleBolt()
    {
        gun.Bolt.CurPos = ClosedBolt.BoltPos.Rear;
        Frames(1);
        gun.Bolt.CurPos = ClosedBolt.BoltPos.Forward;
        Frames(1);
    }

    [Fact]
    public void Q1_GripHandPressMovesTheGunHandToTheBoltAndBackAfterACycle()
    {
        StreamlinedGripPress();
        Assert.True(OnBolt);
        // Starting the move gives exactly one haptic buzz.
        Assert.Single(gunHand.Buzzes);

        // With no cycle yet, the hand stays on the bolt across frames.
        Frames(2);
        Assert.True(OnBolt);
        CycleBolt();
        Assert.True(OnGun);
        // The trigger was not held during the return, so the flag is set; compare the test where
        // it is held.
        Assert.True(gun.m_hasTriggeredUpSinceBegin);

        StreamlinedGripPress();
        gun.Bolt.EndInteraction(gunHand);
        gun.BeginInteraction(gunHand);
        gun.transform.position = new Vector3(5f, 5f, 5f);
        Frames(1);
        // Once the hand is put back on the gun by direct calls, moving the gun sticks, so it is no
        // longer pinned.
        Near(new Vector3(5f, 5f, 5f), gun.transform.position);
    }

    [Fact]
    public void Q2_GunIsPinnedToTheGripHandThenLockedAndBlendedBack()
    {
        StreamlinedGripPress();
        altHand.transform.position = new Vector3(0.1f, 1.1f, 0.4f);
        altHand.transform.rotation = Quaternion.Euler(0f, 20f, 0f);
        gun.transform.position = new Vector3(5f, 5f, 5f);
        Frames(1);
        // The pin keeps the gun at the grip hand's local (0, 0, -0.4), the original offset, and
        // copies the hand's 20 degree yaw.
        Near(altHand.transform.TransformPoint(new Vector3(0f, 0f, -0.4f)), gun.transform.position);
        Near(20f, gun.transform.eulerAngles.y);

        CycleBolt();
        gun.transform.rotation = Quaternion.Euler(0f, 60f, 0f);
        Engine.Step(0.1f);
        // For 0.1 s after the return the locked yaw of 20 overrides the set 60.
        Near(20f, gun.transform.eulerAngles.y);
        gun.transform.rotation = Quaternion.Euler(0f, 60f, 0f);
        Engine.Step(0.325f);
        // After a further 0.325 s the yaw is 40, halfway from the locked 20 toward 60.
        Near(40f, gun.transform.eulerAngles.y, 0.01f);
    }

    [Theory]
    [InlineData("grip BY", true)]
    [InlineData("other hand BY held, pulled back", true)]
    [InlineData("other hand BY held, not pulled", false)]
    [InlineData("touchpad right press, quickbolting", true)]
    [InlineData("touchpad up press, quickbolting", false)]
    [InlineData("touchpad right hold pulled back, rig mode 2", true)]
    [InlineData("touchpad right hold not pulled, rig mode 2", false)]
    [InlineData("touchpad right press, no mode", false)]
    public void EachTriggerPathStartsOnlyAsSet(string path, bool starts)
    {
        gunHand.IsInStreamlinedMode = path.Contains("BY");
        if (path.Contains("quickbolting")) GM.Options.QuickbeltOptions.BoltActionModeSetting = QuickbeltOptions.BoltActionMode.Quickbolting;
        GM.Options.ControlOptions.UseGunRigMode2 = path.Contains("rig mode 2");
        // "Pulled back" means the gun hand moving at 0.2 along local -z.
        gunHand.Input.VelLinearLocal = new Vector3(0f, 0f, path.Contains("pulled back") ? -0.2f : 0f);
        // The BY press goes to the grip hand itself; a BY that is merely held on the other hand
        // starts the move only when the gun hand is pulled back.
        if (path == "grip BY") Press(altHand, i => i.BYButtonDown = true);
        else if (path.Contains("BY held")) Press(gunHand, i => altHand.Input.BYButtonPressed = true);
        else Press(gunHand, i =>
        {
            i.TouchpadAxes = path.Contains("up") ? Vector2.up : Vector2.right;
            i.TouchpadDown = path.Contains("press");
            // "Press" adds the down edge; without one, only rig mode 2 starts from a pulled-back
            // hold, and with no mode set a right press starts nothing.
            i.TouchpadPressed = true;
        });
        Assert.Equal(starts, OnBolt);
    }

    [Fact]
    public void NoStartWithTheBoltBackTheGunOnItsGripOrAReciprocatingGunWhenStraightPullOnly()
    {
        // With the bolt already rear, with the gun held by its alt grip, or with a reciprocating
        // gun when straight pull is required, the press does nothing.
        gun.Bolt.CurPos = ClosedBolt.BoltPos.Rear;
        StreamlinedGripPress();
        gun.Bolt.CurPos = ClosedBolt.BoltPos.Forward;
        gun.IsAltHeld = true;
        StreamlinedGripPress();
        gun.IsAltHeld = false;
        qb.QuickboltOnlyOnStraightPull = true;
        gun.ReciprocatesOnShot = true;
        StreamlinedGripPress();
        Assert.True(OnGun);

        gun.ReciprocatesOnShot = false;
        StreamlinedGripPress();
        // Once the gun does not reciprocate, the same straight-pull setting lets the move start.
        Assert.True(OnBolt);
    }

    [Fact]
    public void TriggerHeldDuringTheHandBackLeavesTheGunWaitingForTriggerUp()
    {
        StreamlinedGripPress();
        gunHand.Input.TriggerPressed = true;
        CycleBolt();
        Assert.True(OnGun);
        // The trigger was held during the return, so the gun comes back with the flag cleared.
        Assert.False(gun.m_hasTriggeredUpSinceBegin);
    }

    [Fact]
    public void LettingGoOfAllResetsAndStabilizationCanBeOff()
    {
        qb.StabilizeGunWhileQuickbolting = false;
        StreamlinedGripPress();
        gun.transform.position = new Vector3(5f, 5f, 5f);
        Frames(1);
        // With stabilization off, the gun is not pinned while on the bolt.
        Near(new Vector3(5f, 5f, 5f), gun.transform.position);

        qb.StabilizeGunWhileQuickbolting = true;
        gun.Bolt.EndInteraction(gunHand);
        // Every hand lets go, which resets the quickbolt state.
        gun.AltGrip.EndInteraction(altHand);
        Frames(1);
        gun.Bolt.BeginInteraction(gunHand);
        gun.AltGrip.BeginInteraction(altHand);
        CycleBolt();
        Assert.Null(gun.m_hand);
        // Bolt and grip are taken up again directly, not through the quickbolt, so a cycle neither
        // returns the hand nor moves the gun.
        Near(new Vector3(5f, 5f, 5f), gun.transform.position);
    }
}
