/*
 * Builds a rifle with a two-legged bipod and its AdvanceBipodControls, runs them through scripted
 * frames, and checks leg poses, ground activation, recoil damping, hand buzzes and leg-length
 * cycling. The constructor lays out one scene per test: gun, bipod, legs and feet, a swivel
 * holding the base clip, a ground follower, a folded grip, a wide ground box and two hands. Deploy
 * and Refold chain the hold, unfold and settle steps that several tests start from. Each expected
 * number comes from this geometry, so moving an offset in the constructor changes the asserts.
 */
using System.Collections.Generic;
using System.IO;
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>A rifle 0.4 above a ground box, held at its grip, a bipod 0.5 ahead with two 0.3 legs that fold forward.</summary>
public class BipodTests : SceneTest
{
    private readonly FVRFireArm gun;
    private readonly FVRFireArmBipod bipod;
    private readonly AdvanceBipodControls controls;
    private readonly FVRViveHand hand;
    private readonly FVRViveHand offHand;
    private readonly BoxCollider ground;
    private readonly Transform swivel;
    private readonly FVRAlternateGrip grip;

    /// <summary>
    /// In world space the gun is at (0,0.4,0), the stock point at (0,0.2,-0.5), the bipod at
    /// (0,0.4,0.5), the legs 0.05 to either side and the feet 0.3 down each leg. At FoldedXRot -90
    /// a foot points forward to z 0.8; unfolded it hangs at y 0.1, 0.1 above the ground top.
    /// </summary>
    public BipodTests()
    {
        gun = Make<FVRFireArm>("Rifle");
        gun.transform.position = new Vector3(0f, 0.4f, 0f);
        gun.RecoilingPoseHolder = new GameObject("Recoil").transform;
        gun.RecoilingPoseHolder.SetParent(gun.transform, false);
        gun.StockPos = new GameObject("Stock").transform;
        gun.StockPos.SetParent(gun.transform, false);
        gun.StockPos.localPosition = new Vector3(0f, -0.2f, -0.5f);

        bipod = Make<FVRFireArmBipod>("Bipod", gun.transform);
        bipod.transform.localPosition = new Vector3(0f, 0f, 0.5f);
        bipod.FireArm = gun;
        bipod.Style = FVRFireArmBipod.BipodStyle.Universal;
        bipod.FoldedXRot = -90f;
        bipod.UnFoldedXRot = 0f;
        bipod.FootCastDistance = 0.15f;
        bipod.BipodLegs = new Transform[2];
        bipod.BipodFeet = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            bipod.BipodLegs[i] = new GameObject("Leg" + i).transform;
            bipod.BipodLegs[i].SetParent(bipod.transform, false);
            bipod.BipodLegs[i].localPosition = new Vector3(i == 0 ? -0.05f : 0.05f, 0f, 0f);
            bipod.BipodFeet[i] = new GameObject("Foot" + i).transform;
            bipod.BipodFeet[i].SetParent(bipod.BipodLegs[i], false);
            bipod.BipodFeet[i].localPosition = new Vector3(0f, -0.3f, 0f);
        }
        swivel = new GameObject("Swivel").transform;
        swivel.SetParent(bipod.transform, false);
        bipod.BaseClip = new GameObject("BaseClip").transform;
        bipod.BaseClip.SetParent(swivel, false);
        bipod.GroundFollower = new GameObject("Follower").transform;
        bipod.GroundFollower.SetParent(bipod.transform, false);
        // This puts the follower at world (0.01,0.1,0.52); B2 expects the saved ground point
        // directly below it on the ground top, (0.01,0,0.52).
        bipod.GroundFollower.localPosition = new Vector3(0.01f, -0.3f, 0.02f);
        bipod.UsesMultiLength = true;
        bipod.MLDistances = new List<float> { 0.2f, 0.3f, 0.4f };
        grip = Make<FVRAlternateGrip>("FoldedGrip", bipod.transform);

        controls = bipod.gameObject.AddComponent<AdvanceBipodControls>();
        controls.Bipod = bipod;
        controls.PintleSwivel = swivel;

        ground = Make<BoxCollider>("Ground");
        ground.transform.position = new Vector3(0f, -0.1f, 0f);
        // Centre y -0.1 and height 0.2 put the top face at y 0; the 10 by 10 extent lies under
        // every foot and under the stock point.
        ground.size = new Vector3(10f, 0.2f, 10f);

        hand = Make<FVRViveHand>("RightHand");
        offHand = Make<FVRViveHand>("LeftHand");
        hand.OtherHand = offHand;
        offHand.OtherHand = hand;
        // The off hand starts 5 away from the bipod. The gun hand's filtered position equals the
        // gun's, which is the rest point the preload tests push forward from.
        offHand.Input.Pos = new Vector3(5f, 0f, 0f);
        hand.Input.FilteredPos = new Vector3(0f, 0.4f, 0f);
    }

    private Vector3 Foot(int i) => bipod.BipodFeet[i].position;

    /// <summary>
    /// Turns eulerAngles, which run from 0 to 360, into signed angles: 350 gives -10 and 5 stays 5.
    /// </summary>
    private float Signed(float angle) => angle > 180f ? angle - 360f : angle;

    /// <summary>Held, unfolded and settled on the ground.</summary>
    private void Deploy()
    {
        gun.BeginInteraction(hand);
        Frames(1);
        bipod.Toggle();
        Frames(12);
        Assert.True(bipod.m_isBipodActive);
    }

    [Fact]
    public void B1_ToggleUnfoldsOverFramesAndShowsFeet()
    {
        Frames(1);
        Near(new Vector3(-0.05f, 0.4f, 0.8f), Foot(0));
        Assert.False(bipod.BipodFeet[0].gameObject.activeSelf);

        bipod.Toggle();
        Frames(1);
        // -79.2 is -90 plus 10.8, so one frame after the toggle the legs are 12 percent through
        // their 90-degree sweep, and the feet already show.
        Near(-79.2f, Signed(bipod.BipodLegs[0].localEulerAngles.x), 0.01f);
        Assert.True(bipod.BipodFeet[0].gameObject.activeSelf);

        Frames(8);
        Near(new Vector3(-0.05f, 0.1f, 0.5f), Foot(0));
    }

    [Fact]
    public void B1_WithoutSmoothDeploymentTheLegsSnap()
    {
        controls.EnableSmoothDeployment = false;
        Frames(1);
        bipod.Toggle();
        Frames(1);
        Near(new Vector3(0.05f, 0.1f, 0.5f), Foot(1));
        bipod.Toggle();
        Frames(1);
        Near(new Vector3(0.05f, 0.4f, 0.8f), Foot(1));
    }

    [Fact]
    public void B2_HeldAndOpenOverGroundActivatesAtTheFollower()
    {
        Deploy();
        Near(new Vector3(0.01f, 0f, 0.52f), bipod.m_savedGroundPoint);
    }

    [Fact]
    public void B3_HandPushedForwardFromItsRestDampsPitchAndBuzzesOnce()
    {
        Deploy();
        gun.RecoilingPoseHolder.localEulerAngles = new Vector3(-10f, 0f, 0f);
        Frames(1);
        Near(-10f, Signed(gun.RecoilingPoseHolder.localEulerAngles.x));

        // A 0.03 push forward of rest is expected to halve the pitch, from -10 to -5. Rewriting
        // the angle every frame makes each frame start again from -10, and the buzz is expected
        // only once over the three frames.
        hand.Input.FilteredPos = new Vector3(0f, 0.4f, 0.03f);
        for (int i = 0; i < 3; i++)
        {
            gun.RecoilingPoseHolder.localEulerAngles = new Vector3(-10f, 0f, 0f);
            Frames(1);
        }
        Near(-5f, Signed(gun.RecoilingPoseHolder.localEulerAngles.x));
        Assert.Single(hand.Buzzes, b => b == hand.Buzzer.Buzz_OnHoverInteractive);
    }

    [Fact]
    public void B4_PanningPastTheClampStopsBuzzesAndReanchors()
    {
        Deploy();
        // At a 30-degree yaw the swivel stays at world yaw 5, so it has turned -25 locally, which
        // is the stop in the test with reanchoring off; reaching the stop buzzes once.
        gun.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        Frames(1);
        Near(5f, swivel.eulerAngles.y);
        Assert.Single(hand.Buzzes, b => b == hand.Buzzer.Buzz_BeginInteraction);
        Near(Vector3.down, bipod.BaseClip.forward);
        Near(swivel.forward, bipod.BaseClip.up);

        // Back at yaw 0 the swivel keeps local yaw 5, since the 5 degrees past the stop moved the
        // anchor; folding resets it to 0.
        gun.transform.rotation = Quaternion.identity;
        Frames(1);
        Near(5f, Signed(swivel.localEulerAngles.y));

        bipod.Toggle();
        Frames(1);
        Near(0f, Signed(swivel.localEulerAngles.y));
    }

    [Fact]
    public void B5_GroundedStockDampsPitchAndYawOnTopOfPreload()
    {
        // Mask 1 selects layer 0, the ground's layer.
        controls.EnableRearMonopod = true;
        bipod.LM_BipodTouch = 1;
        Deploy();
        hand.Input.FilteredPos = new Vector3(0f, 0.4f, 0.1f);
        gun.RecoilingPoseHolder.localEulerAngles = new Vector3(-10f, -10f, 0f);
        Frames(1);
        // Pitch goes from -10 to -1.25, that is, times 0.5 for preload and times 0.25 for the
        // grounded stock; yaw gets only the 0.25, from -10 to -2.5.
        Near(-1.25f, Signed(gun.RecoilingPoseHolder.localEulerAngles.x));
        Near(-2.5f, Signed(gun.RecoilingPoseHolder.localEulerAngles.y));
    }

    [Fact]
    public void B6_OffHandCyclesTheLegLengthAndFoldingRetracts()
    {
        Deploy();
        // At the bipod the off hand is in reach: in streamlined mode BY steps the length up,
        // otherwise touchpad right steps it up and left steps it down.
        offHand.Input.Pos = bipod.transform.position;
        offHand.IsInStreamlinedMode = true;
        Press(offHand, i => i.BYButtonDown = true);
        Assert.Equal(1, bipod.m_mlIndex);

        offHand.IsInStreamlinedMode = false;
        Press(offHand, i => { i.TouchpadDown = true; i.TouchpadAxes = Vector2.right; });
        Assert.Equal(2, bipod.m_mlIndex);
        Press(offHand, i => { i.TouchpadDown = true; i.TouchpadAxes = Vector2.left; });
        Assert.Equal(1, bipod.m_mlIndex);
        // Two steps up from 1 wrap from the last index to 0, one step down from 0 wraps to 2, and
        // folding returns to 0.
        controls.CycleNextLength();
        controls.CycleNextLength();
        Assert.Equal(0, bipod.m_mlIndex);
        controls.CyclePrevLength();
        Assert.Equal(2, bipod.m_mlIndex);

        bipod.Toggle();
        Frames(1);
        Assert.Equal(0, bipod.m_mlIndex);
    }

    [Fact]
    public void B7_FoldedGripIsReleasedAndHiddenWhileOpen()
    {
        Frames(1);
        Assert.Same(grip, controls.FoldedForegrip);
        grip.BeginInteraction(offHand);
        offHand.ForceSetInteractable(grip);

        bipod.Toggle();
        Frames(1);
        Assert.False(grip.IsHeld);
        Assert.Null(offHand.CurrentInteractable);
        Assert.False(grip.gameObject.activeSelf);

        bipod.Toggle();
        Frames(1);
        Assert.True(grip.gameObject.activeSelf);
    }

    [Fact]
    public void B8_AutoConfigureToggleDeployAndGizmos()
    {
        controls.Bipod = null;
        controls.FoldedForegrip = null;
        bipod.FireArm = null;
        controls.AutoConfigure();
        Assert.Same(bipod, controls.Bipod);
        Assert.Same(grip, controls.FoldedForegrip);

        // With no player body, TestToggleDeploy opens at once, so the foot is already at its open
        // position.
        controls.TestToggleDeploy();
        Assert.True(bipod.m_isBipodExpanded);
        Near(new Vector3(-0.05f, 0.1f, 0.5f), Foot(0));

        controls.EnableRearMonopod = true;
        var output = new StringWriter();
        TextWriter console = System.Console.Out;
        // The gizmo calls are read from console output; restoring the writer in finally keeps
        // later tests from writing into this buffer when the call throws.
        System.Console.SetOut(output);
        try { controls.OnDrawGizmosSelected(); }
        finally { System.Console.SetOut(console); }
        string[] lines = output.ToString().Trim().Split('\n');
        // Of the nine lines, one green wire sphere, two magenta rays and four cyan lines are
        // expected, along with a yellow line that starts at the stock point.
        Assert.Equal(9, lines.Length);
        Assert.Single(lines, l => l.StartsWith("Gizmos.DrawWireSphere") && l.Contains(Color.green.ToString()));
        Assert.Equal(2, System.Array.FindAll(lines, l => l.StartsWith("Gizmos.DrawRay") && l.Contains(Color.magenta.ToString())).Length);
        Assert.Equal(4, System.Array.FindAll(lines, l => l.Contains(Color.cyan.ToString())).Length);
        Assert.Contains(lines, l => l.StartsWith("Gizmos.DrawLine " + gun.StockPos.position) && l.Contains(Color.yellow.ToString()));
    }

    private static void SamePose(Quaternion expected, Transform t)
    {
        // Comparing the forward and up vectors accepts any equal rotation, whether q or -q or
        // other Euler angles.
        Near(expected * Vector3.forward, t.localRotation * Vector3.forward);
        Near(expected * Vector3.up, t.localRotation * Vector3.up);
    }

    [Fact]
    public void EachStylePosesFoldedHalfAndOpenAtTheRateFloor()
    {
        controls.DeploySpeed = 0.1f;
        var foldedRpk = new List<Vector3> { new Vector3(-90f, 0f, 0f), new Vector3(-90f, 0f, 0f) };
        var openRpk = new List<Vector3> { new Vector3(0f, 0f, 10f), new Vector3(0f, 0f, -10f) };
        bipod.FoldedRPK = foldedRpk;
        bipod.UnFoldedRPK = openRpk;
        bipod.ExpandedLegYAngle = new[] { -20f, 20f };
        bipod.FoldedPosStroner = new List<Vector3> { new Vector3(0f, 0f, 0.1f) };
        bipod.UnFoldedPosStroner = new List<Vector3> { new Vector3(0f, -0.1f, 0f) };
        Transform leg = bipod.BipodLegs[0];
        Frames(1);
        foreach (FVRFireArmBipod.BipodStyle style in new[] { FVRFireArmBipod.BipodStyle.BP09, FVRFireArmBipod.BipodStyle.HKUnderbarrel, FVRFireArmBipod.BipodStyle.IMI_Galil, FVRFireArmBipod.BipodStyle.Universal })
        {
            bipod.Style = style;
            controls.TestToggleDeploy();
            // Two toggles in a row leave this style folded; only HKUnderbarrel and IMI_Galil are
            // expected to show their feet while folded.
            controls.TestToggleDeploy();
            bool rpk = style == FVRFireArmBipod.BipodStyle.HKUnderbarrel || style == FVRFireArmBipod.BipodStyle.IMI_Galil;
            Assert.Equal(rpk, bipod.BipodFeet[0].gameObject.activeSelf);
            for (int step = 0; step <= 2; step++)
            {
                float t = step / 2f;
                if (style == FVRFireArmBipod.BipodStyle.BP09)
                {
                    // BP09 tilts the base clip about X and swings the leg about Y toward
                    // ExpandedLegYAngle[0], -20; the HKUnderbarrel and IMI_Galil styles slerp the
                    // leg between the RPK Eulers; Universal lerps leg X from -90 to 0.
                    SamePose(Quaternion.Euler(Mathf.Lerp(-90f, 0f, t), 0f, 0f), bipod.BaseClip);
                    SamePose(Quaternion.Euler(0f, Mathf.Lerp(0f, -20f, t), 0f), leg);
                }
                else if (rpk)
                {
                    SamePose(Quaternion.Slerp(Quaternion.Euler(foldedRpk[0]), Quaternion.Euler(openRpk[0]), t), leg);
                }
                else
                {
                    SamePose(Quaternion.Euler(Mathf.Lerp(-90f, 0f, t), 0f, 0f), leg);
                }
                // Galil legs also slide from (0,0,0.1) to (0,-0.1,0); at t 0.5 that gives
                // (0,-0.05,0.05).
                if (style == FVRFireArmBipod.BipodStyle.IMI_Galil) Near(new Vector3(0f, -0.05f * t * 2f, 0.1f - 0.1f * t), leg.localPosition);
                // Toggling after the first check keeps t 0 as the folded pose; each later step is
                // expected to add half of the deploy.
                if (step == 0) bipod.Toggle();
                Engine.Step(1f);
            }
            bipod.m_isBipodExpanded = false;
            leg.localPosition = new Vector3(-0.05f, 0f, 0f);
        }
    }

    [Fact]
    public void SharedPartsFollowTheDeployProgress()
    {
        controls.DeploySpeed = 0.1f;
        controls.EnableExtraParts = true;
        Transform Part(string name) => new GameObject(name).transform;
        bipod.SupportBits = new[] { Part("Support") };
        bipod.SupportBitsClosedRot = new[] { Vector3.zero };
        bipod.SupportBitsOpenRot = new[] { new Vector3(0f, 90f, 0f) };
        bipod.UsesExtendyBits = true;
        bipod.Bit1 = Part("Bit1");
        bipod.Bit2 = Part("Bit2");
        bipod.LocalPosExpanded1 = new Vector3(0f, -0.2f, 0f);
        bipod.LocalPosExpanded2 = new Vector3(0f, 0f, 0.2f);
        bipod.UsesExtraRotateBits = true;
        bipod.ExtraRotateBits = new List<Transform> { Part("Latch") };
        bipod.ExtraRotateBits_Closed = new List<Vector3> { Vector3.zero };
        bipod.ExtraRotateBits_Open = new List<Vector3> { new Vector3(90f, 0f, 0f) };
        controls.ExtraRotatingParts.Add(new AdvanceBipodControls.RotatingPart { TargetTransform = Part("Collar"), OpenEuler = new Vector3(0f, 0f, 60f) });
        controls.ExtraSlidingParts.Add(new AdvanceBipodControls.SlidingPart { TargetTransform = Part("Sleeve"), OpenLocalPos = new Vector3(0.1f, 0f, 0f) });
        Frames(1);
        bipod.Toggle();
        // One step at this speed is half the deploy, so each part is midway: 90 to 45, -0.2 to
        // -0.1, 0.2 to 0.1, 60 to 30 and 0.1 to 0.05.
        Engine.Step(1f);
        Near(45f, bipod.SupportBits[0].localEulerAngles.y);
        Near(new Vector3(0f, -0.1f, 0f), bipod.Bit1.localPosition);
        Near(new Vector3(0f, 0f, 0.1f), bipod.Bit2.localPosition);
        Near(45f, bipod.ExtraRotateBits[0].localEulerAngles.x);
        Near(30f, controls.ExtraRotatingParts[0].TargetTransform.localEulerAngles.z);
        Near(new Vector3(0.05f, 0f, 0f), controls.ExtraSlidingParts[0].TargetTransform.localPosition);
    }

    private void Refold()
    {
        bipod.Toggle();
        Frames(1);
        bipod.Toggle();
        Frames(12);
    }

    [Fact]
    public void OnlyStaticOrKinematicGroundOnTheMaskActivates()
    {
        // Ground on layer 3 with a non-kinematic body is not expected to activate, and a kinematic
        // body under a mask of layer 5 alone is not either; a zero mask is expected to activate.
        ground.gameObject.layer = 3;
        var body = ground.gameObject.AddComponent<Rigidbody>();
        gun.BeginInteraction(hand);
        bipod.Toggle();
        Frames(12);
        Assert.False(bipod.m_isBipodActive);

        body.isKinematic = true;
        bipod.LM_BipodTouch = 1 << 5;
        Refold();
        Assert.False(bipod.m_isBipodActive);

        bipod.LM_BipodTouch = 0;
        Refold();
        Assert.True(bipod.m_isBipodActive);
    }

    [Fact]
    public void PreloadNeedsMoreThanTheThresholdAndBuzzesOnEachEntry()
    {
        Deploy();
        void HandAt(float pushed, float expectedPitch)
        {
            hand.Input.FilteredPos = new Vector3(0f, 0.4f, pushed);
            gun.RecoilingPoseHolder.localEulerAngles = new Vector3(-10f, 0f, 0f);
            Frames(1);
            Near(expectedPitch, Signed(gun.RecoilingPoseHolder.localEulerAngles.x));
        }
        // A 0.02 push leaves -10 and 0.03 damps it; going back to rest and pushing again counts as
        // a new entry, hence two buzzes.
        HandAt(0.02f, -10f);
        HandAt(0.03f, -5f);
        HandAt(0f, -10f);
        HandAt(0.03f, -5f);
        Assert.Equal(2, hand.Buzzes.FindAll(b => b == hand.Buzzer.Buzz_OnHoverInteractive).Count);
    }

    [Fact]
    public void WithoutReanchoringTheYawHoldsAtTheStopAndBuzzesOnEachArrival()
    {
        controls.EnableTraverseReanchoring = false;
        Deploy();
        // Yaws of 30, 30, 10 and 30 give local -25, -25, -10 and -25; only the first and the last
        // 30 arrive at the stop, so two buzzes.
        foreach (float yaw in new[] { 30f, 30f, 10f, 30f })
        {
            gun.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            Frames(1);
            Near(-Mathf.Min((int)yaw, 25), Signed(swivel.localEulerAngles.y));
        }
        Assert.Equal(2, hand.Buzzes.FindAll(b => b == hand.Buzzer.Buzz_BeginInteraction).Count);
    }

    [Fact]
    public void TheMonopodTransformIsPreferredAndMustBeWithinReach()
    {
        controls.EnableRearMonopod = true;
        controls.EnableBipodPreload = false;
        bipod.LM_BipodTouch = 1;
        controls.RearMonopodTransform = new GameObject("Monopod").transform;
        // At y 0.4 the monopod is out of reach and pitch stays at -10, even though the stock point
        // at y 0.2 is closer to the ground. At y 0.3, with preload off, only the quarter applies:
        // -10 becomes -2.5.
        controls.RearMonopodTransform.position = new Vector3(0f, 0.4f, -0.5f);
        Deploy();
        gun.RecoilingPoseHolder.localEulerAngles = new Vector3(-10f, 0f, 0f);
        Frames(1);
        Near(-10f, Signed(gun.RecoilingPoseHolder.localEulerAngles.x));

        controls.RearMonopodTransform.position = new Vector3(0f, 0.3f, -0.5f);
        Frames(1);
        gun.RecoilingPoseHolder.localEulerAngles = new Vector3(-10f, 0f, 0f);
        Frames(1);
        Near(-2.5f, Signed(gun.RecoilingPoseHolder.localEulerAngles.x));
    }

    [Fact]
    public void LengthInputHasADeadzoneSideSectorsAndFallsBackToTheGunHand()
    {
        Deploy();
        // The off hand is 5 away, so its touchpad is ignored. On the gun hand, up and a 0.25 push
        // right change nothing, and a full right steps to 1.
        Press(offHand, i => { i.TouchpadDown = true; i.TouchpadAxes = Vector2.right; });
        Assert.Equal(0, bipod.m_mlIndex);
        Press(hand, i => { i.TouchpadDown = true; i.TouchpadAxes = Vector2.up; });
        Press(hand, i => { i.TouchpadDown = true; i.TouchpadAxes = new Vector2(0.25f, 0f); });
        Assert.Equal(0, bipod.m_mlIndex);
        Press(hand, i => { i.TouchpadDown = true; i.TouchpadAxes = Vector2.right; });
        Assert.Equal(1, bipod.m_mlIndex);
    }

    [Fact]
    public void FoldingRetractsToTheClampedDefaultIndex()
    {
        // Index 5 is past the three lengths, so folding clamps it to 2; with the list emptied,
        // folding gives 0 despite the index set to 2.
        controls.DefaultRetractIndex = 5;
        Deploy();
        bipod.Toggle();
        Frames(1);
        Assert.Equal(2, bipod.m_mlIndex);

        bipod.MLDistances.Clear();
        bipod.Toggle();
        Frames(1);
        bipod.m_mlIndex = 2;
        bipod.Toggle();
        Frames(1);
        Assert.Equal(0, bipod.m_mlIndex);
    }

    [Fact]
    public void TestToggleDeployUsesTheBipodToggleInPlayWithAPlayerBody()
    {
        Frames(1);
        controls.TestToggleDeploy();
        Near(new Vector3(-0.05f, 0.1f, 0.5f), Foot(0));

        // With a player body, TestToggleDeploy folds at once in its flag while the feet travel
        // back over the following frames.
        GM.CurrentPlayerBody = Make<FVRPlayerBody>("Player");
        controls.TestToggleDeploy();
        Assert.False(bipod.m_isBipodExpanded);
        Near(new Vector3(-0.05f, 0.1f, 0.5f), Foot(0));
        Frames(9);
        Near(new Vector3(-0.05f, 0.4f, 0.8f), Foot(0));
    }
}
