/*
 * Lets a player who holds a closed-bolt gun by its grip, with the other hand on the foregrip, pass
 * the gun to the foregrip hand and grab the bolt with the grip hand in one input, then hands the
 * gun back once the bolt has been pulled and has returned forward. Update runs a two-state
 * machine. When idle, it watches for the trigger input and moves the grip hand's interaction from
 * the weapon to the bolt, recording the gun's pose relative to the foregrip hand. When active, it
 * waits for the bolt to leave Forward and come back, then swaps the hand back. LateUpdate reads
 * the same pose fields, flags and cooldown to hold the gun against the foregrip hand during the
 * cycle and to ease off afterwards.
 */
using UnityEngine;

public class ClosedBoltQBFixed : MonoBehaviour
{
    [Tooltip("The closed-bolt firearm component to apply quickbolting to.")]
    public FistVR.ClosedBoltWeapon ClosedBoltWeapon;

    [Header("Straight Pull Settings")]
    [Tooltip("If enabled, quickbolting is restricted strictly to non-reciprocating manual actions.")]
    public bool QuickboltOnlyOnStraightPull = false;

    [Header("Stabilization Settings")]
    [Tooltip("Maintains weapon alignment while the hand is cycling the bolt.")]
    public bool StabilizeGunWhileQuickbolting = true;
    [Tooltip("Time in seconds that anti-jerk stabilization remains active after the bolt closes.")]
    public float PostQuickboltStabilizeTime = 0.5f;

    [Header("Quickbolt Hold Settings")]
    [Tooltip("Optional downward local velocity threshold used when pulling the hand backward.")]
    public float PullBackThreshold = -0.15f;

    /// <summary>
    /// True from the swap to the bolt until the bolt closes again or is let go unpulled; LateUpdate
    /// moves the gun only while this is true or the cooldown is positive.
    /// </summary>
    private bool _isQuickboltingActive = false;
    /// <summary>
    /// Set once the bolt leaves Forward, so the closed bolt at the end of a cycle can be told apart
    /// from the closed bolt at its start.
    /// </summary>
    private bool _hasBoltBeenOpened = false;
    private bool _hasAltGripReference = false;
    /// <summary>
    /// Gun rotation and position stored in the foregrip hand's local frame, so LateUpdate can
    /// rebuild the gun pose from wherever that hand moves; they are used only while
    /// _hasAltGripReference is true.
    /// </summary>
    private Quaternion _altGripToGunRotation = Quaternion.identity;
    private Vector3 _altGripToGunLocalPos = Vector3.zero;
    /// <summary>
    /// Fallback target rotation for when no foregrip reference can be used.
    /// </summary>
    private Quaternion _lastStableRotation = Quaternion.identity;

    /// <summary>
    /// Counts down from PostQuickboltStabilizeTime after the bolt closes; reaching zero also drops
    /// the foregrip reference.
    /// </summary>
    private float _cooldownTimer = 0f;

    public void Update()
    {
        if (ClosedBoltWeapon == null || ClosedBoltWeapon.Bolt == null) return;

        // Restrict to Straight Pull if the configuration option is enabled
        if (QuickboltOnlyOnStraightPull && ClosedBoltWeapon.ReciprocatesOnShot)
        {
            return;
        }

        FistVR.FVRViveHand gunHand = ClosedBoltWeapon.m_hand;
        FistVR.FVRViveHand boltHand = ClosedBoltWeapon.Bolt.m_hand;
        
        bool isAltHeldByHand = ClosedBoltWeapon.AltGrip != null && 
                              ClosedBoltWeapon.AltGrip.IsHeld && 
                              ClosedBoltWeapon.AltGrip.m_hand != null;

        // When no hand holds the gun, the bolt or the foregrip, all state resets, including the
        // cooldown, so LateUpdate stops moving a dropped gun.
        if (gunHand == null && boltHand == null && !isAltHeldByHand)
        {
            _isQuickboltingActive = false;
            _hasBoltBeenOpened = false;
            _hasAltGripReference = false;
            _cooldownTimer = 0f;
            return;
        }

        if (_cooldownTimer > 0f)
        {
            _cooldownTimer -= Time.deltaTime;
            if (_cooldownTimer <= 0f)
            {
                _cooldownTimer = 0f;
                _hasAltGripReference = false;
            }
        }

        if (!_isQuickboltingActive)
        {
            // Start requires a hand on the gun, the weapon's own IsAltHeld flag off, the bolt
            // fully forward, and a hand on the AltGrip.
            if (gunHand != null && 
                !ClosedBoltWeapon.IsAltHeld && 
                ClosedBoltWeapon.Bolt.CurPos == FistVR.ClosedBolt.BoltPos.Forward && 
                isAltHeldByHand)
            {
                bool triggerQuickbolt = false;

                // In streamlined mode a BY press on the foregrip hand starts it, or BY held on the
                // other hand while the gun hand moves backward faster than PullBackThreshold; with
                // -0.15, a local z velocity of -0.3 triggers and -0.1 does not.
                if (gunHand.IsInStreamlinedMode)
                {
                    if (ClosedBoltWeapon.AltGrip.m_hand.Input.BYButtonDown)
                    {
                        triggerQuickbolt = true;
                    }
                    else if (gunHand.OtherHand != null && 
                             gunHand.OtherHand.Input.BYButtonPressed && 
                             gunHand.Input.VelLinearLocal.z < PullBackThreshold)
                    {
                        triggerQuickbolt = true;
                    }
                }
                else
                {
                    // Touchpad control applies only if the global bolt-action setting is
                    // quickbolting or gun rig mode 2 is on.
                    bool isStandardMode = FistVR.GM.Options.QuickbeltOptions.BoltActionModeSetting == FistVR.QuickbeltOptions.BoltActionMode.Quickbolting || 
                                          FistVR.GM.Options.ControlOptions.UseGunRigMode2;

                    if (isStandardMode)
                    {
                        Vector2 touchpadAxes = gunHand.Input.TouchpadAxes;
                        // The bolt area is the touchpad away from its centre (magnitude over 0.1)
                        // and within 45 degrees of right; for example (0.5, 0.4) has magnitude
                        // about 0.64 and angle about 38.7 degrees, so it counts, while (0.05, 0)
                        // does not.
                        bool isBoltArea = touchpadAxes.magnitude > 0.1f && 
                                          Vector2.Angle(touchpadAxes, Vector2.right) <= 45f;

                        if (gunHand.Input.TouchpadDown && isBoltArea)
                        {
                            triggerQuickbolt = true;
                        }
                        else if (gunHand.Input.TouchpadPressed && isBoltArea && 
                                 gunHand.Input.VelLinearLocal.z < PullBackThreshold)
                        {
                            triggerQuickbolt = true;
                        }
                    }
                }

                if (triggerQuickbolt)
                {
                    _hasAltGripReference = true;
                    // The offset is captured before the hand lets go, so it reflects the gun's
                    // pose while it was still gripped.
                    _altGripToGunRotation = Quaternion.Inverse(ClosedBoltWeapon.AltGrip.m_hand.transform.rotation) * ClosedBoltWeapon.transform.rotation;
                    _altGripToGunLocalPos = ClosedBoltWeapon.AltGrip.m_hand.transform.InverseTransformPoint(ClosedBoltWeapon.transform.position);

                    _lastStableRotation = ClosedBoltWeapon.transform.rotation;

                    gunHand.Buzz(gunHand.Buzzer.Buzz_BeginInteraction);
                    gunHand.HandMadeGrabReleaseSound();

                    // The gun is released from both sides first, then the same hand begins
                    // interacting with the bolt and is forced onto it, so it ends up holding the
                    // bolt.
                    gunHand.EndInteractionIfHeld(ClosedBoltWeapon);
                    ClosedBoltWeapon.EndInteraction(gunHand);
                    
                    ClosedBoltWeapon.Bolt.BeginInteraction(gunHand);
                    gunHand.ForceSetInteractable(ClosedBoltWeapon.Bolt);
                    
                    _isQuickboltingActive = true;
                    _hasBoltBeenOpened = false;
                    _cooldownTimer = 0f; 
                }
            }
        }
        else
        {
            // Any bolt position other than Forward counts as opened.
            if (ClosedBoltWeapon.Bolt.CurPos != FistVR.ClosedBolt.BoltPos.Forward)
            {
                _hasBoltBeenOpened = true;
            }

            if (_hasBoltBeenOpened && ClosedBoltWeapon.Bolt.CurPos == FistVR.ClosedBolt.BoltPos.Forward)
            {
                // The rotation offset is captured again when the bolt closes, so the cooldown
                // holds the gun at its angle at that moment relative to the foregrip; position is
                // not recaptured because the cooldown only sets rotation.
                if (isAltHeldByHand)
                {
                    _hasAltGripReference = true;
                    _altGripToGunRotation = Quaternion.Inverse(ClosedBoltWeapon.AltGrip.m_hand.transform.rotation) * ClosedBoltWeapon.transform.rotation;
                }

                _lastStableRotation = ClosedBoltWeapon.transform.rotation;

                // Whichever hand holds the bolt at closing gets the weapon back, mirroring the
                // swap at the start.
                FistVR.FVRViveHand releasedBoltHand = ClosedBoltWeapon.Bolt.m_hand;
                if (releasedBoltHand != null)
                {
                    releasedBoltHand.Buzz(releasedBoltHand.Buzzer.Buzz_BeginInteraction);
                    releasedBoltHand.HandMadeGrabReleaseSound();

                    ClosedBoltWeapon.Bolt.EndInteraction(releasedBoltHand);
                    ClosedBoltWeapon.BeginInteraction(releasedBoltHand);
                    releasedBoltHand.ForceSetInteractable(ClosedBoltWeapon);

                    // The weapon's m_hasTriggeredUpSinceBegin flag is set only if the trigger is
                    // not pressed at handback, so a trigger still held from the bolt hand leaves
                    // it unset.
                    if (!releasedBoltHand.Input.TriggerPressed)
                    {
                        ClosedBoltWeapon.m_hasTriggeredUpSinceBegin = true;
                    }
                }

                _isQuickboltingActive = false;
                _hasBoltBeenOpened = false;
                // Starts the stabilization cooldown that LateUpdate reads.
                _cooldownTimer = PostQuickboltStabilizeTime;
            }
            else if (!_hasBoltBeenOpened && boltHand == null)
            {
                // The bolt was let go before it was pulled, so there is no cycle to wait for.
                _isQuickboltingActive = false;
            }
        }
    }

    public void LateUpdate()
    {
        if (!StabilizeGunWhileQuickbolting || ClosedBoltWeapon == null) return;

        // An idle state with no cooldown leaves the gun's transform alone.
        if (!_isQuickboltingActive && _cooldownTimer <= 0f) return;

        bool isAltHeldByHand = ClosedBoltWeapon.AltGrip != null && 
                              ClosedBoltWeapon.AltGrip.IsHeld && 
                              ClosedBoltWeapon.AltGrip.m_hand != null;

        Quaternion finalTargetRotation;

        // The foregrip hand's current rotation times the stored offset gives the gun rotation that
        // keeps the captured relative angle; without a usable reference, the last stable rotation
        // is used instead.
        if (_hasAltGripReference && isAltHeldByHand)
        {
            finalTargetRotation = ClosedBoltWeapon.AltGrip.m_hand.transform.rotation * _altGripToGunRotation;
        }
        else
        {
            finalTargetRotation = _lastStableRotation;
        }

        if (_isQuickboltingActive)
        {
            if (_hasAltGripReference && isAltHeldByHand)
            {
                // Position is pinned only during the active cycle; the cooldown adjusts rotation
                // alone.
                ClosedBoltWeapon.transform.position = ClosedBoltWeapon.AltGrip.m_hand.transform.TransformPoint(_altGripToGunLocalPos);
            }
            
            ClosedBoltWeapon.transform.rotation = finalTargetRotation;
            _lastStableRotation = finalTargetRotation; 
        }
        else if (_cooldownTimer > 0f)
        {
            // Above 0.15 s the rotation is hard-locked. In the last 0.15 s it slerps toward the
            // target with a shrinking weight: at 0.075 s the ratio 0.5 gives SmoothStep 0.5, and
            // at 0.015 s it gives about 0.028, so control fades back to the hand.
            if (_cooldownTimer > 0.15f)
            {
                ClosedBoltWeapon.transform.rotation = finalTargetRotation;
                _lastStableRotation = finalTargetRotation;
            }
            else
            {
                float blendFactor = Mathf.SmoothStep(0f, 1f, (_cooldownTimer / 0.15f));
                ClosedBoltWeapon.transform.rotation = Quaternion.Slerp(
                    ClosedBoltWeapon.transform.rotation, 
                    finalTargetRotation, 
                    blendFactor
                );
                _lastStableRotation = ClosedBoltWeapon.transform.rotation;
            }
        }
    }
}
