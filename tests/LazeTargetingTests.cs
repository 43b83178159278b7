/*
 * Tests a hand-held laser designator by feeding it touchpad, button and trigger input over timed
 * frames. A left touchpad press toggles the laser, with button travel and on/off sounds, and the
 * arrow indicator sits on whatever the ray hits. Short up presses cycle through StrikePrefabs and
 * show the name for a while; a long up hold opens the strike menu instead. Holding the trigger
 * fills the bar over HoldTimeToConfirm and then spawns the chosen strike 100 above the hit point,
 * unless the hit is too far, the sky above it is blocked, there is no hit, or the trigger is
 * released first.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>A held designator 1.5 up, aiming along +z at a 2 m target box whose near face is 19 ahead.</summary>
public class LazeTargetingTests : SceneTest
{
    private readonly LazeTargeting laze;
    private readonly FVRViveHand hand;
    private readonly BoxCollider target;

    public LazeTargetingTests()
    {
        laze = Make<LazeTargeting>("Designator");
        laze.transform.position = new Vector3(0f, 1.5f, 0f);
        laze.LaserOrigin = new GameObject("Muzzle").transform;
        laze.LaserOrigin.SetParent(laze.transform, false);
        // Every layer is lazeable, so the ray always stops on the target box.
        laze.LazeLayerMask = ~0;
        // Only layer 4 blocks sky sight; the canopy in the refusal test sits on layer 4.
        laze.SkyObstructionMask = 1 << 4;
        laze.ArrowIndicator = new GameObject("Arrow");
        laze.FillBar = Make<Image>("FillBar");
        laze.StatusText = Make<Text>("Status");
        laze.TextRoot = new GameObject("TextRoot");
        laze.TextField = Make<Text>("StrikeText");
        laze.StrikeTypeUI = new GameObject("StrikeTypeUI");
        // The menu starts hidden so that the long-hold test can see it appear.
        laze.StrikeTypeUI.SetActive(false);
        // Index 0 (Artillery) is the default; short up presses step to Missile, then Beam, then
        // wrap back to Artillery.
        laze.StrikePrefabs = new List<GameObject> { new GameObject("Artillery"), new GameObject("Missile"), new GameObject("Beam") };
        laze.laserLight = Make<LaserLight>("Laser");
        laze.laserLight.LaserAperture = new GameObject("Aperture").transform;
        laze.LaserOnSound = new AudioEvent();
        laze.LaserOffSound = new AudioEvent();
        laze.ConfirmedSound = new AudioEvent();
        laze.DeniedSound = new AudioEvent();
        laze.ErrorSound = new AudioEvent();
        laze.StrikeKnobMesh = new GameObject("Knob").transform;
        laze.LaserButtonMesh = new GameObject("Button").transform;
        // Hold steps 0.125 s per frame, so 4 frames reach 0.5 s and confirm, while 2 frames fill
        // the bar halfway.
        laze.HoldTimeToConfirm = 0.5f;
        target = Make<BoxCollider>("Target");
        target.transform.position = new Vector3(0f, 1.5f, 20f);
        // A 2 m box centred at z = 20 has its near face at z = 19, where the arrow and the strikes
        // land.
        target.size = new Vector3(2f, 2f, 2f);
        hand = Make<FVRViveHand>("Hand");
        // Grabbed before any test, so that the hand's input reaches the designator.
        laze.BeginInteraction(hand);
        Frames(1);
    }

    private void Left() => Press(hand, i => { i.TouchpadAxes = Vector2.left; i.TouchpadDown = true; });

    /// <summary>
    /// heldFrames is counted in 0.1 s frames between the press and the release; 0 gives a short
    /// tap, and 6 (0.6 s) is long enough for the menu.
    /// </summary>
    private void Up(int heldFrames = 0)
    {
        Press(hand, i => { i.TouchpadAxes = Vector2.up; i.TouchpadDown = true; });
        Frames(heldFrames, 0.1f);
        Press(hand, i => i.TouchpadUp = true);
    }

    private GameObject[] Strikes() => System.Array.FindAll(Object.FindObjectsOfType<GameObject>(), g => g.name.EndsWith("(Clone)"));

    /// <summary>
    /// Leaves the trigger pressed after it returns, so back-to-back calls keep one continuous hold
    /// until a test clears it.
    /// </summary>
    private void Hold(int frames)
    {
        hand.Input.TriggerPressed = true;
        Frames(frames, 0.125f);
    }

    [Fact]
    public void L1_LeftPressTogglesLaserLightButtonAndSoundAndTheArrowSitsOnTheHit()
    {
        Left();
        Assert.True(laze.laserLight.IsActive);
        Assert.Same(laze.LaserOnSound, SM.LastPlayed);
        Frames(1);
        Near(laze.LaserButtonPressedLocalPos, laze.LaserButtonMesh.localPosition);
        // The arrow lands on the near face and its up axis points back along -z, the face's
        // outward normal.
        Near(new Vector3(0f, 1.5f, 19f), laze.ArrowIndicator.transform.position);
        Near(new Vector3(0f, 0f, -1f), laze.ArrowIndicator.transform.up);

        Left();
        Assert.False(laze.laserLight.IsActive);
        Assert.Same(laze.LaserOffSound, SM.LastPlayed);
        Frames(1);
        Near(laze.LaserButtonDefaultLocalPos, laze.LaserButtonMesh.localPosition);
    }

    [Fact]
    public void L2_ShortUpPressCyclesTheStrikeShowsItAndTurnsTheKnob()
    {
        Up();
        Assert.Equal("Strike: Missile", laze.TextField.text);
        Assert.True(laze.TextRoot.activeSelf);
        // Index 1 turns the knob to a local yaw of 30 degrees.
        Near(30f, laze.StrikeKnobMesh.localEulerAngles.y);
        Up();
        Up();
        Assert.Equal("Strike: Artillery", laze.TextField.text);
        // The status text repeats the strike name.
        Assert.Equal("Strike: Artillery", laze.StatusText.text);
    }

    [Fact]
    public void L3_HeldTriggerOnTheTargetCallsTheStrikeAboveIt()
    {
        Left();
        Hold(4);
        GameObject strike = Assert.Single(Strikes());
        Assert.Equal("Artillery(Clone)", strike.name);
        // 100 straight above the hit point (0, 1.5, 19).
        Near(new Vector3(0f, 101.5f, 19f), strike.transform.position);
        Assert.Same(laze.ConfirmedSound, SM.LastPlayed);
        Assert.Equal("Cooldown...", laze.StatusText.text);
    }

    [Fact]
    public void ArrowGoesFarAheadWithoutAHitAndStreamlinedAXTogglesTheLaser()
    {
        // Facing +x there is nothing to hit, so the arrow goes 1000 along the ray and stands
        // upright.
        laze.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        hand.IsInStreamlinedMode = true;
        // In streamlined mode the AX button toggles the laser instead of the touchpad.
        Press(hand, i => i.AXButtonDown = true);
        Assert.True(laze.laserLight.IsActive);
        Near(new Vector3(1000f, 1.5f, 0f), laze.ArrowIndicator.transform.position);
        Near(Vector3.up, laze.ArrowIndicator.transform.up);
    }

    [Fact]
    public void LongHoldOpensTheMenuWithoutCyclingAndTheTextHidesASecondAfterTheLastChange()
    {
        // A 0.6 s press that is then released does not cycle the strike, and it leaves no menu
        // open.
        Up(6);
        Assert.Equal("Strike: Artillery", laze.TextField.text);
        Assert.False(laze.StrikeTypeUI.activeSelf);
        Press(hand, i => { i.TouchpadAxes = Vector2.up; i.TouchpadDown = true; });
        // While the press is still held after 0.6 s, the menu shows; releasing it hides the menu
        // again.
        Frames(6, 0.1f);
        Assert.True(laze.StrikeTypeUI.activeSelf);
        Press(hand, i => i.TouchpadUp = true);
        Assert.False(laze.StrikeTypeUI.activeSelf);

        Up();
        Frames(5, 0.1f);
        Up();
        // The second tap comes about 0.5 s after the first; 0.7 s after it the text still shows,
        // and by 1.1 s it has hidden.
        Frames(7, 0.1f);
        Assert.True(laze.TextRoot.activeSelf);
        Frames(4, 0.1f);
        Assert.False(laze.TextRoot.activeSelf);
    }

    [Fact]
    public void LeftPressLeavesTheStrikeTypeAlone()
    {
        Left();
        Press(hand, i => i.TouchpadUp = true);
        // A left press followed by a touchpad release neither cycles the strike nor writes its
        // name.
        Assert.Equal("", laze.TextField.text);
    }

    [Fact]
    public void SetStrikeIndexClampsAndTheKnobTranslatesWhereSet()
    {
        laze.StrikePrefabs.Add(new GameObject("Beacon"));
        laze.UseTranslationForStrike = new[] { false, false, false, true };
        // 7 clamps to the last index, 3 (Beacon), whose flag moves the knob 0.06 up instead of
        // turning it.
        laze.SetStrikeIndex(7);
        Assert.Equal("Strike: Beacon", laze.TextField.text);
        Near(new Vector3(0f, 0.06f, 0f), laze.StrikeKnobMesh.localPosition);
        // -1 clamps to 0, and the knob position goes back to zero.
        laze.SetStrikeIndex(-1);
        Assert.Equal("Strike: Artillery", laze.TextField.text);
        Near(Vector3.zero, laze.StrikeKnobMesh.localPosition);
    }

    [Fact]
    public void HoldFillsTheBarAndTooFarNoSkyNoTargetAndReleaseRefuse()
    {
        Left();
        Hold(2);
        // 2 frames of 0.125 s is 0.25 s of the 0.5 s hold, giving a half-filled bar.
        Near(0.5f, laze.FillBar.fillAmount);
        Assert.Equal("Lazing...", laze.StatusText.text);
        // Letting go before the hold completes cancels it with the denied sound.
        hand.Input.TriggerPressed = false;
        Frames(1);
        Assert.Equal("Cancelled", laze.StatusText.text);
        Assert.Same(laze.DeniedSound, SM.LastPlayed);

        // The hit is 19 away, beyond the 10 limit.
        laze.MaxLazeDistance = 10f;
        Hold(4);
        Assert.Equal("Target too far!", laze.StatusText.text);
        Assert.Equal(Color.red, laze.FillBar.color);

        laze.MaxLazeDistance = 500f;
        // A default 1 m box at y = 30 directly above the hit blocks the sky check.
        new GameObject("Canopy") { layer = 4 }.AddComponent<BoxCollider>().transform.position = new Vector3(0f, 30f, 19f);
        Hold(4);
        Assert.Equal("No sky sight!", laze.StatusText.text);
        Assert.Same(laze.ErrorSound, SM.LastPlayed);

        // Pitched to look straight up, the ray hits nothing; none of these refusals spawned a
        // strike.
        laze.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        Hold(1);
        Assert.Equal("No Target", laze.StatusText.text);
        Assert.Empty(Strikes());
    }

    [Fact]
    public void BarrageSpawnsStrikeCountWithinSpreadAndTheCooldownRefuses()
    {
        laze.StrikeCount = 3;
        laze.StrikeInterval = 0.25f;
        laze.StrikeSpread = 2f;
        Left();
        Hold(4);
        // The first 0.5 s confirms the call and gives one strike; the next 0.5 s of continued
        // holding, with a 0.25 s interval, brings the count to 3.
        Assert.Single(Strikes());
        Hold(4);
        GameObject[] strikes = Strikes();
        Assert.Equal(3, strikes.Length);
        foreach (GameObject s in strikes)
        {
            Vector3 p = s.transform.position;
            // Spread 2 keeps each strike within 2 of the hit point (0, 19) on x and z, all at the
            // same height of 101.5.
            Assert.InRange(p.x, -2f, 2f);
            Assert.InRange(p.z, 17f, 21f);
            Near(101.5f, p.y);
        }
        // Another 1 s of holding adds nothing, because the cooldown refuses a new call.
        Hold(8);
        Assert.Equal(3, Strikes().Length);
    }
}
