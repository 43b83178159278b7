// The host's part for each script: builds its objects as a prefab would set their fields, plays
// the player's input frame by frame through the stand-in engine's loop, and prints what the
// script did.
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs five scenes in turn. Each scene builds only the objects and fields its script reads, then
/// steps frames and prints fields after chosen frames.
/// </summary>
public static class Program
{
    /// <summary>
    /// Each scene starts with Title, which clears the engine's object list and zeroes time. Each
    /// scene's first Step is therefore frame 1, with Time.time equal to that step's length.
    /// </summary>
    public static void Main()
    {
        Bipod();
        Quickbolt();
        Designator();
        GrenadeCap();
        Mine();
    }

    /// <summary>
    /// The GameObject is parented with worldPositionStays false, so its local position and rotation
    /// start at identity under the parent. With no parent it stays a root object.
    /// </summary>
    private static T Make<T>(string name, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Steps frames of equal length, so Frames(4) at the default 0.02 s moves Time.time on by 0.08
    /// s. A count of zero steps nothing.
    /// </summary>
    private static void Frames(int count, float deltaTime = 0.02f)
    {
        for (int i = 0; i < count; i++) Engine.Step(deltaTime);
    }

    /// <summary>One frame with a touchpad or button press, its edges cleared after it.</summary>
    private static void Press(FVRViveHand hand, Action<HandInput> set, float deltaTime = 0.02f)
    {
        set(hand.Input);
        // The setter runs before the step, so the script sees the press during this frame's
        // Update.
        Engine.Step(deltaTime);
        // Only the Down edges are cleared. Held states, TouchpadUp set by a caller and the
        // touchpad axes keep their values into later frames.
        hand.Input.TouchpadDown = hand.Input.TouchpadUp = hand.Input.BYButtonDown = hand.Input.AXButtonDown = false;
    }

    /// <summary>
    /// A 50 by 50 m box 0.2 m thick, centred at y -0.1, so its top face lies at y 0.
    /// </summary>
    private static void Ground()
    {
        var ground = Make<BoxCollider>("Ground");
        ground.transform.position = new Vector3(0f, -0.1f, 0f);
        ground.size = new Vector3(50f, 0.2f, 50f);
    }

    private static void Title(string title)
    {
        // Reset also sets Application.isPlaying back to false until the next Step.
        Engine.Reset();
        Console.WriteLine();
        Console.WriteLine("== " + title);
    }

    /// <summary>
    /// Before anything turns the leg, the foot sits at world (0, 0.1, 0.5): the rifle's 0.4 m
    /// height minus the foot's 0.3 m drop. That leaves a 0.1 m gap to the ground's top face, which
    /// fits inside the 0.15 m FootCastDistance.
    /// </summary>
    private static void Bipod()
    {
        Title("AdvanceBipodControls: a rifle 0.4 m above the ground");
        Ground();
        var gun = Make<FVRFireArm>("Rifle");
        gun.transform.position = new Vector3(0f, 0.4f, 0f);
        var bipod = Make<FVRFireArmBipod>("Bipod", gun.transform);
        bipod.transform.localPosition = new Vector3(0f, 0f, 0.5f);
        bipod.FireArm = gun;
        bipod.FoldedXRot = -90f;
        bipod.FootCastDistance = 0.15f;
        bipod.UsesMultiLength = true;
        // Three leg stages with m_mlIndex starting at 0. NextML goes 0, 1, 2 and then wraps to 0,
        // and PrevML wraps from 0 to 2.
        bipod.MLDistances = new List<float> { 0.2f, 0.3f, 0.4f };
        var leg = new GameObject("Leg").transform;
        leg.SetParent(bipod.transform, false);
        var foot = new GameObject("Foot").transform;
        foot.SetParent(leg, false);
        foot.localPosition = new Vector3(0f, -0.3f, 0f);
        bipod.BipodLegs = new[] { leg };
        bipod.BipodFeet = new[] { foot };
        var swivel = new GameObject("Swivel").transform;
        swivel.SetParent(bipod.transform, false);
        var controls = bipod.gameObject.AddComponent<AdvanceBipodControls>();
        controls.PintleSwivel = swivel;
        var hand = Make<FVRViveHand>("RightHand");
        var offHand = Make<FVRViveHand>("LeftHand");
        hand.OtherHand = offHand;
        hand.Input.FilteredPos = new Vector3(0f, 0.4f, 1f);
        gun.BeginInteraction(hand);
        // The first frame calls Awake and Start on every active component, including the
        // AdvanceBipodControls added above.
        Frames(1);
        Console.WriteLine("folded: foot at {0}, shown {1}", foot.position, foot.gameObject.activeSelf);

        // Toggle sets m_isBipodExpanded to true and leaves m_isBipodActive false.
        bipod.Toggle();
        // Steps 1 frame, then 4, then 4, so the prints come 1, 5 and 9 frames after the toggle.
        // The next value, 13, ends the loop.
        for (int frame = 1; frame <= 9; frame += 4)
        {
            Frames(frame == 1 ? 1 : 4);
            // localEulerAngles gives angles in [0, 360), so values above 180 are moved down: a
            // stored 270 prints as -90.
            Console.WriteLine("unfolding, frame {0}: leg pitch {1:F1}, foot at {2}", frame, leg.localEulerAngles.x > 180f ? leg.localEulerAngles.x - 360f : leg.localEulerAngles.x, foot.position);
        }
        // With these three frames, 12 frames have run since the toggle.
        Frames(3);
        Console.WriteLine("on the ground: active {0}, saved ground point {1}", bipod.m_isBipodActive, bipod.m_savedGroundPoint);

        // The pose is set directly, with no frames in between: a 35 degree turn about world up.
        gun.transform.rotation = Quaternion.Euler(0f, 35f, 0f);
        Frames(1);
        // Subtracting 360 prints a wrapped negative local yaw in signed form, so a stored 325
        // prints as -35.
        Console.WriteLine("panned 35 degrees: swivel turned {0:F1} against it (clamp {1}), swivel heading {2:F1} as the base re-anchored, hand buzzed {3} time(s)",
            swivel.localEulerAngles.y - 360f, controls.YawClampAngle, swivel.eulerAngles.y, hand.Buzzes.Count);

        offHand.Input.Pos = bipod.transform.position;
        // One frame with the touchpad pushed fully right; the axes stay at right afterwards.
        Press(offHand, i => { i.TouchpadAxes = Vector2.right; i.TouchpadDown = true; });
        // m_mlIndex indexes MLDistances, so stage 1 prints a length of 0.3.
        Console.WriteLine("off hand swipes right: leg stage {0}, length {1}", bipod.m_mlIndex, bipod.MLDistances[bipod.m_mlIndex]);
    }

    private static void Quickbolt()
    {
        Title("ClosedBoltQBFixed: a closed-bolt rifle held with its alt grip");
        var gun = Make<ClosedBoltWeapon>("Rifle");
        gun.transform.position = new Vector3(0f, 1.2f, 0f);
        gun.Bolt = Make<ClosedBolt>("Bolt", gun.transform);
        gun.AltGrip = Make<FVRAlternateGrip>("Foregrip", gun.transform);
        gun.gameObject.AddComponent<ClosedBoltQBFixed>().ClosedBoltWeapon = gun;
        var gunHand = Make<FVRViveHand>("RightHand");
        var altHand = Make<FVRViveHand>("LeftHand");
        altHand.transform.position = new Vector3(0f, 1.2f, 0.4f);
        gunHand.IsInStreamlinedMode = true;
        gun.BeginInteraction(gunHand);
        // BeginInteraction in these classes only records the hand on the object, not the object on
        // the hand. This sets CurrentInteractable so the prints below have something to name.
        gunHand.ForceSetInteractable(gun);
        gun.AltGrip.BeginInteraction(altHand);
        Frames(1);
        Console.WriteLine("gun hand holds {0}", gunHand.CurrentInteractable.name);

        // One frame with the alt-grip hand's BY button going down.
        Press(altHand, i => i.BYButtonDown = true);
        Console.WriteLine("alt-grip hand presses BY: gun hand holds {0}", gunHand.CurrentInteractable.name);
        altHand.transform.position = new Vector3(0.1f, 1.3f, 0.4f);
        altHand.transform.rotation = Quaternion.Euler(0f, 15f, 0f);
        Frames(1);
        Console.WriteLine("alt-grip hand moves to {0}, turned 15: the gun follows to {1}, heading {2:F1}",
            altHand.transform.position, gun.transform.position, gun.transform.eulerAngles.y);

        // The bolt position is written directly, as the player's hand would move it, and one frame
        // follows each change.
        gun.Bolt.CurPos = ClosedBolt.BoltPos.Rear;
        Frames(1);
        Console.WriteLine("bolt pulled back: gun hand holds {0}", gunHand.CurrentInteractable.name);
        gun.Bolt.CurPos = ClosedBolt.BoltPos.Forward;
        Frames(1);
        // m_hasTriggeredUpSinceBegin was reset to false by BeginInteraction above. The print shows
        // whether anything has set it since.
        Console.WriteLine("bolt forward again: gun hand holds {0}, ready to fire {1}", gunHand.CurrentInteractable.name, gun.m_hasTriggeredUpSinceBegin);
    }

    private static void Designator()
    {
        Title("LazeTargeting: a designator aimed at a target 20 m ahead");
        var laze = Make<LazeTargeting>("Designator");
        laze.transform.position = new Vector3(0f, 1.5f, 0f);
        laze.LaserOrigin = new GameObject("Muzzle").transform;
        laze.LaserOrigin.SetParent(laze.transform, false);
        laze.LazeLayerMask = ~0;
        laze.ArrowIndicator = new GameObject("Arrow");
        laze.FillBar = Make<Image>("FillBar");
        laze.StatusText = Make<Text>("Status");
        laze.TextField = Make<Text>("StrikeText");
        laze.StrikePrefabs = new List<GameObject> { new GameObject("Artillery"), new GameObject("Missile") };
        laze.laserLight = Make<LaserLight>("Laser");
        laze.laserLight.LaserAperture = new GameObject("Aperture").transform;
        // A 2 m cube centred 20 m along +z at muzzle height, so its near face is at z 19 on the
        // muzzle's line.
        var target = Make<BoxCollider>("Target");
        target.transform.position = new Vector3(0f, 1.5f, 20f);
        target.size = new Vector3(2f, 2f, 2f);
        var hand = Make<FVRViveHand>("Hand");
        laze.BeginInteraction(hand);
        Frames(1);

        // One frame with the touchpad pushed left.
        Press(hand, i => { i.TouchpadAxes = Vector2.left; i.TouchpadDown = true; });
        Console.WriteLine("touchpad left: laser on {0}, arrow on the hit at {1}", laze.laserLight.IsActive, laze.ArrowIndicator.transform.position);
        // A press on one frame and the release on the next make a touchpad-up press 0.02 s long.
        Press(hand, i => { i.TouchpadAxes = Vector2.up; i.TouchpadDown = true; });
        Press(hand, i => i.TouchpadUp = true);
        Console.WriteLine("touchpad up, short: {0}", laze.TextField.text);

        // TriggerPressed is a held state that Press never clears, so it stays true through every
        // step of the loop.
        hand.Input.TriggerPressed = true;
        // Stops after 20 steps of 0.1 s (2 s), once the bar is full, or when the status reads
        // "Cooldown...". Prints fall on frames 4, 9, 14 and 19, labelled 0.5, 1.0, 1.5 and 2.0 s.
        for (int frame = 0; frame < 20 && laze.FillBar.fillAmount < 1f && laze.StatusText.text != "Cooldown..."; frame++)
        {
            Engine.Step(0.1f);
            if (frame % 5 == 4) Console.WriteLine("trigger held {0:F1} s: {1} {2:P0}", (frame + 1) * 0.1f, laze.StatusText.text, laze.FillBar.fillAmount);
        }
        // Unity's Instantiate names copies with a "(Clone)" suffix, which is how spawned objects
        // are told apart from the scene's own.
        foreach (GameObject strike in UnityEngine.Object.FindObjectsOfType<GameObject>())
        {
            if (strike.name.EndsWith("(Clone)")) Console.WriteLine("called in: {0} at {1}, {2}", strike.name, strike.transform.position, laze.StatusText.text);
        }
    }

    private static void GrenadeCap()
    {
        Title("FVRCappedGrenadeCapExtended: a cap that becomes a charge once grabbed");
        var cap = Make<FVRCappedGrenadeCapExtended>("Cap");
        cap.transform.position = new Vector3(0f, 1f, 0f);
        cap.EnableOnRemove = new GameObject("Spark");
        // The spark starts inactive, so the print after the grab shows whether grabbing switched
        // it on.
        cap.EnableOnRemove.SetActive(false);
        cap.ExplosionPrefab = new GameObject("Blast");
        cap.TriggerLayers = ~0;
        // The wall has no collider; it only serves as the other object named in the collision
        // below.
        var wall = new GameObject("Wall");
        // This frame runs Start before the grab.
        Frames(1);
        cap.BeginInteraction(Make<FVRViveHand>("Hand"));
        Frames(1);
        Console.WriteLine("grabbed: {0} enabled {1}", cap.EnableOnRemove.name, cap.EnableOnRemove.activeSelf);
        // SendMessage calls OnCollisionEnter at once, outside any frame, with a relative speed of
        // 6 m/s.
        cap.gameObject.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0f, -6f, 0f), gameObject = wall });
        Frames(1);
        foreach (GameObject blast in UnityEngine.Object.FindObjectsOfType<GameObject>())
        {
            // After a Destroy has taken effect, Unity's overloaded == makes a destroyed component
            // compare equal to null.
            if (blast.name == "Blast(Clone)") Console.WriteLine("hits the wall at 6 m/s: {0} at {1}, cap gone {2}", blast.name, blast.transform.position, cap == null);
        }
    }

    private static void Mine()
    {
        Title("LungeMine: armed by taking its cap off");
        var mine = Make<LungeMine>("LungeMine");
        mine.transform.position = new Vector3(0f, 1f, 1f);
        // 8 m/s hits are well above this 3 m/s threshold.
        mine.ImpactFuseVelThreshold = 3f;
        var tank = new GameObject("Tank");
        Frames(1);
        // This first hit comes while IsPrimaryCapRemoved is still false.
        mine.gameObject.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0f, 0f, 8f), gameObject = tank });
        Console.WriteLine("capped, hits the tank at 8 m/s: intact {0}", mine != null);
        // The cap flag is set by hand, as the player would take the cap off. The next frame lets
        // the script react before the second hit.
        mine.IsPrimaryCapRemoved = true;
        Frames(1);
        Console.WriteLine("cap off: fuse {0}", mine.FuseType);
        mine.gameObject.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0f, 0f, 8f), gameObject = tank });
        // No frame runs between this hit and the print, so it shows the mine's state straight
        // after the message.
        Console.WriteLine("hits the tank at 8 m/s: gone {0}", mine == null);
    }
}
