// Stand-in for the host game's interaction classes (namespace FistVR): objects a hand can hold, the
// hand with the input its caller sets each frame, and the firearm parts the scripts reach. Only the
// members that are called; a hold is a hand reference, nothing moves the objects.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;
        public bool IsHeld;

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            IsHeld = true;
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            m_hand = null;
            IsHeld = false;
        }

        /// <summary>The holding hand lets go of this object.</summary>
        public void ForceBreakInteraction()
        {
            if (m_hand == null) return;
            FVRViveHand hand = m_hand;
            hand.EndInteractionIfHeld(this);
            EndInteraction(hand);
        }

        /// <summary>Called by the frame loop each frame, after Update.</summary>
        public virtual void FVRUpdate()
        {
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public Transform RecoilingPoseHolder;
        public Transform StockPos;
        public bool m_hasTriggeredUpSinceBegin;

        /// <summary>A new hold waits for the trigger to come up before the gun may fire.</summary>
        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            m_hasTriggeredUpSinceBegin = false;
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public ClosedBolt Bolt;
        public FVRAlternateGrip AltGrip;
        public bool IsAltHeld;
        public bool ReciprocatesOnShot;
    }

    /// <summary>The bolt's position is set by the caller, as the player's hand would move it.</summary>
    public class ClosedBolt : FVRInteractiveObject
    {
        public enum BoltPos
        {
            Forward,
            Rear
        }

        public BoltPos CurPos = BoltPos.Forward;
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
    }

    public class FVRHapticBuzzProfile
    {
    }

    public class FVRHapticBuzzerProfiles
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_OnHoverInteractive = new FVRHapticBuzzProfile();
    }

    /// <summary>The controller state of one frame; the caller sets it, and clears the Down/Up edges after the frame.</summary>
    public class HandInput
    {
        public Vector2 TouchpadAxes;
        public bool TouchpadDown;
        public bool TouchpadPressed;
        public bool TouchpadUp;
        public bool BYButtonDown;
        public bool BYButtonPressed;
        public bool BYButtonUp;
        public bool AXButtonDown;
        public bool TriggerPressed;
        public Vector3 VelLinearLocal;
        public Vector3 Pos;
        public Vector3 FilteredPos;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public bool IsInStreamlinedMode;
        public FVRViveHand OtherHand;
        public FVRHapticBuzzerProfiles Buzzer = new FVRHapticBuzzerProfiles();
        public FVRInteractiveObject CurrentInteractable;

        /// <summary>Every profile buzzed, in order.</summary>
        public readonly List<FVRHapticBuzzProfile> Buzzes = new List<FVRHapticBuzzProfile>();

        public void Buzz(FVRHapticBuzzProfile profile) => Buzzes.Add(profile);

        /// <summary>Plays no sound here.</summary>
        public void HandMadeGrabReleaseSound()
        {
        }

        public void EndInteractionIfHeld(FVRInteractiveObject interactable)
        {
            if (CurrentInteractable == interactable) CurrentInteractable = null;
        }

        public void ForceSetInteractable(FVRInteractiveObject interactable) => CurrentInteractable = interactable;
    }
}
