/*
 * Drives a bipod's fold and unfold animation from a single progress value between 0 and 1. It also
 * switches a foregrip that exists only while the bipod is folded, and lets the user cycle leg
 * lengths by hand. While the bipod is expanded and held, physics steps raycast the feet and
 * activate the bipod on ground contact. After that, each step tracks forward-push preload, clamped
 * yaw traverse with base re-anchoring, and rear monopod contact. Update animates and reads input,
 * and FixedUpdate detects folding and runs the ground logic. LateUpdate then scales recoil pose
 * angles and aims BaseClip from the yaw that FixedUpdate stored. Folding resets the gimbal,
 * preload, benchrest and yaw state, as does the bipod being expanded but neither held nor active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FistVR;

public class AdvanceBipodControls : MonoBehaviour
{
    [Header("Core Dependencies")]
    [Tooltip("Reference to the main bipod component on this firearm")]
    public FVRFireArmBipod Bipod;
    [Tooltip("Optional dedicated parent swivel transform above BaseClip for clean traverse panning")]
    public Transform PintleSwivel;

    /// <summary>
    /// Written into the bipod's multi-length index when it folds, after clamping to the valid
    /// range; with three MLDistances, a value of 5 becomes 2.
    /// </summary>
    [Tooltip("Default retracted stage index when folding (0 = fully collapsed)")]
    public int DefaultRetractIndex = 0;

    [Header("Extra Animated Modular Parts (BipodExtras Integration)")]
    [Tooltip("Enables extra rotating or sliding transforms that animate alongside deployment")]
    public bool EnableExtraParts = false;

    [Header("Rear Sniper Monopod & Benchrest Support")]
    [Tooltip("Enables dual-grounded benchrest stabilization when a rear monopod touches down")]
    public bool EnableRearMonopod = false;
    [Tooltip("Optional dedicated transform for the rear stock monopod (defaults to StockPos)")]
    public Transform RearMonopodTransform;

    [Header("Folded Foregrip Gating")]
    [Tooltip("Enables managing an off-hand grip zone on the folded bipod legs")]
    public bool EnableFoldedForegrip = true;
    [Tooltip("Optional foregrip that is active only when the bipod is folded")]
    public FVRAlternateGrip FoldedForegrip;

    [Tooltip("Prints state transitions and debug telemetry to the Unity Console")]
    public bool EnableDebugLogging = false;
    [Header("Debug Controls")]
    [Tooltip("Gizmo Colors: Green=Reach Radius, Magenta=Yaw Arc, Cyan=Foot Rays, Yellow=Rear Monopod")]
    public bool DrawDebugGizmos = true;

    /// <summary>
    /// Taken from Bipod.FireArm when set, otherwise from the nearest FVRPhysicalObject found upward
    /// from this object; recomputed on every ResolveReferences call.
    /// </summary>
    private FVRPhysicalObject m_fireArm;
    /// <summary>
    /// Filled by the feet raycast; its point's height becomes the saved ground point's height at
    /// activation.
    /// </summary>
    private RaycastHit m_hit;
    private RaycastHit m_rearHit;
    /// <summary>
    /// Refreshed at the end of every FixedUpdate so the next step can spot the expanded-to-folded
    /// transition.
    /// </summary>
    private bool m_wasExpandedLastFrame = false;
    /// <summary>
    /// Horizontal reference heading that yaw is measured from; captured on the first traverse step
    /// after activation and turned by any overshoot past the clamp.
    /// </summary>
    private Vector3 m_gimbalBaseForward = Vector3.forward;
    /// <summary>
    /// Swivel rotation captured in Awake; every yaw rotation is composed on top of it, and it is
    /// restored on fold or release.
    /// </summary>
    private Quaternion m_pintleOrigLocalRot = Quaternion.identity;
    /// <summary>
    /// 0 means fully folded and 1 fully expanded; every animated transform is posed from this
    /// value.
    /// </summary>
    private float m_deployProgress = 0f;
    /// <summary>
    /// Set while progress is still moving so the exact final snap and its log happen once, on the
    /// frame the target is reached.
    /// </summary>
    private bool m_isDeploying = false;
    private bool m_isGimbalInitialized = false;
    private bool m_isPreloaded = false;
    /// <summary>
    /// Previous preload result, kept so the haptic buzz fires only when preload turns on.
    /// </summary>
    private bool m_lastPreloadState = false;
    /// <summary>
    /// Hand-forward offset recorded at touchdown; preload compares later offsets against it.
    /// </summary>
    private float m_preloadRestOffset = 0f;
    /// <summary>
    /// Lets the traverse stop buzz fire only on the step yaw first reaches the limit.
    /// </summary>
    private bool m_hitTraverseLimitLastFrame = false;
    private bool m_isBenchrestLocked = false;
    /// <summary>
    /// Yaw in degrees, kept within plus or minus the absolute YawClampAngle. FixedUpdate writes it
    /// and LateUpdate reads it to aim BaseClip when there is no swivel.
    /// </summary>
    private float m_clampedYaw = 0f;

    [System.Serializable]
    public class RotatingPart
    {
        public Transform TargetTransform;
        public Vector3 ClosedEuler;
        public Vector3 OpenEuler;
    }

    [System.Serializable]
    public class SlidingPart
    {
        public Transform TargetTransform;
        public Vector3 ClosedLocalPos;
        public Vector3 OpenLocalPos;
    }

    [Header("Universal Deployment Engine")]
    [Tooltip("Enables smooth Slerp/Lerp animation during deploy and retract instead of 1-frame snapping")]
    public bool EnableSmoothDeployment = true;
    /// <summary>
    /// Progress units per second, raised to at least 0.5; at 6, a full deploy takes about a sixth
    /// of a second.
    /// </summary>
    [Tooltip("Speed multiplier for deployment animation interpolation")]
    public float DeploySpeed = 6.0f;
    [Tooltip("Automatically retracts multi-length telescoping legs to default collapsed stage when folded")]
    public bool EnableAutoRetractOnFold = true;
    [Tooltip("List of extra rotating transforms (latches, brackets, secondary collars)")]
    public List<RotatingPart> ExtraRotatingParts = new List<RotatingPart>();
    [Tooltip("List of extra sliding transforms (sleeves, telescoping collars)")]
    public List<SlidingPart> ExtraSlidingParts = new List<SlidingPart>();

    [Header("Bipod Pre-Loading Mechanic")]
    [Tooltip("Enables forward controller pressure detection to actively dampen firearm recoil")]
    public bool EnableBipodPreload = true;
    [Tooltip("Forward hand displacement distance required to engage bipod pre-loading")]
    public float PreloadForwardDistance = 0.025f;
    /// <summary>
    /// Clamped to 0..1 and applied as pitch times (1 - value); 0.5 halves pitch.
    /// </summary>
    [Tooltip("Percentage multiplier to dampen vertical recoil while pre-loaded")]
    public float PreloadRecoilDampingMult = 0.50f;

    [Header("Solver-Level Traverse Tracking")]
    [Tooltip("Master switch: Enables horizontal yaw sweep tracking and haptic stop detents")]
    public bool EnableTraverseTracking = true;
    [Tooltip("Enables horizontal traverse Y-Axis (Yaw) calculation")]
    public bool EnableYawAxis = true;
    /// <summary>
    /// Only the absolute value is used, so a negative entry behaves like its positive counterpart,
    /// except in the gizmo.
    /// </summary>
    [Tooltip("Maximum horizontal traverse Y-Axis (Yaw) angle to the left and right in degrees")]
    public float YawClampAngle = 25.0f;
    [Tooltip("Enables bipod base to walk/slide along ground when panning past yaw clamp limits")]
    public bool EnableTraverseReanchoring = true;

    /// <summary>
    /// Clamped to 0..1. It stacks with preload damping: with 0.5 and 0.75, a pitch of 8 becomes 4
    /// and then 1.
    /// </summary>
    [Tooltip("Percentage multiplier to dampen pitch and yaw recoil when benchrest locked")]
    public float BenchrestRecoilDampingMult = 0.75f;
    /// <summary>
    /// Raised to at least 0.05 before casting.
    /// </summary>
    [Tooltip("Maximum ground check raycast distance for the rear stock monopod")]
    public float RearMonopodMaxRayDistance = 0.35f;

    [Header("Multi-Length Proximity Controls")]
    [Tooltip("Enables off-hand proximity cycling for multi-length bipods without collapsing")]
    public bool EnableMultiLengthProximity = true;
    /// <summary>
    /// Raised to at least 0.05; distance is measured from the bipod's own transform position.
    /// </summary>
    [Tooltip("Distance radius around the bipod to accept hand input for multi-length adjustment")]
    public float MultiLengthInteractionRadius = 0.35f;

    /// <summary>
    /// Captures the swivel's rest rotation before anything turns it, then snaps the pose to the
    /// bipod's current state without animation.
    /// </summary>
    public void Awake()
    {
        ResolveReferences();
        if (PintleSwivel != null)
        {
            m_pintleOrigLocalRot = PintleSwivel.localRotation;
        }

        if (Bipod != null)
        {
            m_deployProgress = Bipod.m_isBipodExpanded ? 1f : 0f;
            ApplyProfileDeployment(m_deployProgress);
            m_wasExpandedLastFrame = Bipod.m_isBipodExpanded;
        }
    }

    /// <summary>
    /// Per-frame work: foregrip gating, then deploy animation, then multi-length input, which only
    /// runs while expanded.
    /// </summary>
    public void Update()
    {
        if (Bipod == null)
        {
            ResolveReferences();
            if (Bipod == null) return;
        }

        if (EnableFoldedForegrip)
        {
            UpdateFoldedGripState();
        }

        if (EnableSmoothDeployment)
        {
            UpdateDeploymentInterpolation();
        }
        else
        {
            // Without smoothing, the pose is only rewritten when the target state differs from the
            // stored progress, so an unchanged bipod is not reposed every frame.
            if (m_deployProgress != (Bipod.m_isBipodExpanded ? 1f : 0f))
            {
                m_deployProgress = Bipod.m_isBipodExpanded ? 1f : 0f;
                ApplyProfileDeployment(m_deployProgress);
            }
        }

        if (EnableMultiLengthProximity && Bipod.m_isBipodExpanded && Bipod.UsesMultiLength)
        {
            UpdateMultiLengthInput();
        }
    }

    /// <summary>
    /// Physics-step work, which needs both the bipod and its firearm; it returns quietly until both
    /// resolve.
    /// </summary>
    public void FixedUpdate()
    {
        if (Bipod == null || m_fireArm == null)
        {
            ResolveReferences();
            if (Bipod == null || m_fireArm == null) return;
        }

        // Computed before the end of this method refreshes the flag, so this is true for exactly
        // one physics step after the bipod folds.
        bool justClosed = m_wasExpandedLastFrame && !Bipod.m_isBipodExpanded;
        // Fold handling runs once per fold: restore the swivel, optionally retract legs, and clear
        // tracking state so the next activation starts fresh.
        if (justClosed)
        {
            // Reset Pintle on close
            if (PintleSwivel != null)
            {
                PintleSwivel.localRotation = m_pintleOrigLocalRot;
            }

            // ====================================================================
            // AUTO-RETRACT MULTI-LENGTH LEGS on close
            // ====================================================================
            if (EnableAutoRetractOnFold && Bipod.UsesMultiLength)
            {
                // Max(0, Count - 1) keeps the upper bound non-negative, so an empty MLDistances
                // list yields index 0. The index is set directly, then UpdateML is called.
                Bipod.m_mlIndex = Mathf.Clamp(DefaultRetractIndex, 0, Mathf.Max(0, Bipod.MLDistances.Count - 1));
                Bipod.UpdateML();

                if (EnableDebugLogging)
                {
                    Debug.Log("[AdvanceBipodControls] Auto-Retracted Multi-Length Legs to Index: " + Bipod.m_mlIndex);
                }
            }

            // Clearing the gimbal flag makes the next activation re-capture the base heading from
            // the gun's pose at that time.
            m_isGimbalInitialized = false;
            m_isPreloaded = false;
            m_lastPreloadState = false;
            m_isBenchrestLocked = false;
            m_clampedYaw = 0f;
        }

        // Expanded and held runs the ground logic. Expanded, not held and not active resets
        // everything. Expanded, not held but still active keeps the current state.
        if (Bipod.m_isBipodExpanded)
        {
            if (m_fireArm.IsHeld)
            {
                UpdateHeldPhysics();
            }
            else if (!Bipod.m_isBipodActive)
            {
                if (PintleSwivel != null)
                {
                    PintleSwivel.localRotation = m_pintleOrigLocalRot;
                }
                m_isGimbalInitialized = false;
                m_isPreloaded = false;
                m_isBenchrestLocked = false;
                m_clampedYaw = 0f;
            }
        }

        // Must stay last, since the fold check above reads the previous step's value.
        m_wasExpandedLastFrame = Bipod.m_isBipodExpanded;
    }

    /// <summary>
    /// Runs after every Update in the frame. For BP09 bipods, the BaseClip rotation set here
    /// replaces the one the deploy animation wrote earlier in the frame.
    /// </summary>
    public void LateUpdate()
    {
        if (Bipod != null && Bipod.m_isBipodActive && m_fireArm != null)
        {
            if (m_fireArm.IsHeld)
            {
                UpdateRecoilDamping();
            }

            // Alignment runs whenever the bipod is active, held or not, while recoil damping needs
            // a holding hand.
            if (EnableTraverseTracking && EnableYawAxis)
            {
                UpdateBaseClipTraverseAlignment();
            }
        }
    }

    /// <summary>
    /// Fills only what is missing. Bipod is searched for on this object; when found, progress and
    /// the last-frame flag are synced to it and the pose snapped.
    /// </summary>
    private void ResolveReferences()
    {
        if (Bipod == null)
        {
            Bipod = GetComponent<FVRFireArmBipod>();
            if (Bipod != null)
            {
                m_deployProgress = Bipod.m_isBipodExpanded ? 1f : 0f;
                m_wasExpandedLastFrame = Bipod.m_isBipodExpanded;
                ApplyProfileDeployment(m_deployProgress);
            }
        }

        // Bipod.FireArm takes priority; otherwise the search includes this object and its parents.
        if (Bipod != null && Bipod.FireArm != null)
        {
            m_fireArm = Bipod.FireArm;
        }
        else
        {
            m_fireArm = GetComponentInParent<FVRPhysicalObject>();
        }

        // Only searched when a firearm was found; takes the first FVRAlternateGrip on this object
        // or its children.
        if (FoldedForegrip == null && m_fireArm != null)
        {
            FoldedForegrip = GetComponentInChildren<FVRAlternateGrip>();
        }
    }

    /// <summary>
    /// Poses every animated part for progress t between 0 and 1; each style interpolates its own
    /// data. With FoldedXRot 0, UnFoldedXRot 90 and t 0.5, a BP09 clip sits at 45 degrees.
    /// </summary>
    private void ApplyProfileDeployment(float t)
    {
        if (Bipod == null) return;

        switch (Bipod.Style)
        {
            // BP09 tilts BaseClip on X and splays each leg on Y from 0 to its ExpandedLegYAngle;
            // the loop stops at the shorter array.
            case FVRFireArmBipod.BipodStyle.BP09:
            {
                if (Bipod.BaseClip != null)
                {
                    float xRot = Mathf.Lerp(Bipod.FoldedXRot, Bipod.UnFoldedXRot, t);
                    Bipod.BaseClip.localRotation = Quaternion.Euler(xRot, 0f, 0f);
                }
                if (Bipod.BipodLegs != null && Bipod.ExpandedLegYAngle != null)
                {
                    int max = Mathf.Min(Bipod.BipodLegs.Length, Bipod.ExpandedLegYAngle.Length);
                    for (int i = 0; i < max; i++)
                    {
                        if (Bipod.BipodLegs[i] != null)
                        {
                            float yRot = Mathf.Lerp(0f, Bipod.ExpandedLegYAngle[i], t);
                            Bipod.BipodLegs[i].localRotation = Quaternion.Euler(0f, yRot, 0f);
                        }
                    }
                }
                break;
            }

            // Slerps each leg between its folded and unfolded Euler angles; count is the shortest
            // of the three collections.
            case FVRFireArmBipod.BipodStyle.HKUnderbarrel:
            {
                if (Bipod.BipodLegs != null && Bipod.FoldedRPK != null && Bipod.UnFoldedRPK != null)
                {
                    int max = Mathf.Min(Bipod.BipodLegs.Length, Mathf.Min(Bipod.FoldedRPK.Count, Bipod.UnFoldedRPK.Count));
                    for (int i = 0; i < max; i++)
                    {
                        if (Bipod.BipodLegs[i] != null)
                        {
                            Quaternion foldedQ = Quaternion.Euler(Bipod.FoldedRPK[i]);
                            Quaternion unfoldedQ = Quaternion.Euler(Bipod.UnFoldedRPK[i]);
                            Bipod.BipodLegs[i].localRotation = Quaternion.Slerp(foldedQ, unfoldedQ, t);
                        }
                    }
                }
                break;
            }

            // Same leg slerp as HKUnderbarrel, plus a per-leg position lerp when both position
            // lists have an entry for that leg.
            case FVRFireArmBipod.BipodStyle.IMI_Galil:
            {
                if (Bipod.BipodLegs != null && Bipod.FoldedRPK != null && Bipod.UnFoldedRPK != null)
                {
                    int max = Mathf.Min(Bipod.BipodLegs.Length, Mathf.Min(Bipod.FoldedRPK.Count, Bipod.UnFoldedRPK.Count));
                    for (int i = 0; i < max; i++)
                    {
                        if (Bipod.BipodLegs[i] != null)
                        {
                            Quaternion foldedQ = Quaternion.Euler(Bipod.FoldedRPK[i]);
                            Quaternion unfoldedQ = Quaternion.Euler(Bipod.UnFoldedRPK[i]);
                            Bipod.BipodLegs[i].localRotation = Quaternion.Slerp(foldedQ, unfoldedQ, t);

                            if (Bipod.FoldedPosStroner != null && Bipod.UnFoldedPosStroner != null &&
                                i < Bipod.FoldedPosStroner.Count && i < Bipod.UnFoldedPosStroner.Count)
                            {
                                Bipod.BipodLegs[i].localPosition = Vector3.Lerp(Bipod.FoldedPosStroner[i], Bipod.UnFoldedPosStroner[i], t);
                            }
                        }
                    }
                }
                break;
            }

            // Universal and any unlisted style give every leg the same X rotation.
            case FVRFireArmBipod.BipodStyle.Universal:
            default:
            {
                if (Bipod.BipodLegs != null)
                {
                    for (int i = 0; i < Bipod.BipodLegs.Length; i++)
                    {
                        if (Bipod.BipodLegs[i] != null)
                        {
                            float xRot = Mathf.Lerp(Bipod.FoldedXRot, Bipod.UnFoldedXRot, t);
                            Bipod.BipodLegs[i].localRotation = Quaternion.Euler(xRot, 0f, 0f);
                        }
                    }
                }
                break;
            }
        }

        if (Bipod.BipodFeet != null)
        {
            // Feet appear once t passes 0.05, so a nearly folded bipod of other styles hides them;
            // HKUnderbarrel and IMI_Galil feet stay active throughout.
            bool activeFeet = (t > 0.05f || Bipod.Style == FVRFireArmBipod.BipodStyle.HKUnderbarrel || Bipod.Style == FVRFireArmBipod.BipodStyle.IMI_Galil);
            for (int i = 0; i < Bipod.BipodFeet.Length; i++)
            {
                if (Bipod.BipodFeet[i] != null && Bipod.BipodFeet[i].gameObject.activeSelf != activeFeet)
                {
                    Bipod.BipodFeet[i].gameObject.SetActive(activeFeet);
                }
            }
        }

        // Support bits slerp between closed and open rotations, limited to the shortest of the
        // three arrays.
        if (Bipod.SupportBits != null && Bipod.SupportBitsClosedRot != null && Bipod.SupportBitsOpenRot != null)
        {
            int max = Mathf.Min(Bipod.SupportBits.Length, Mathf.Min(Bipod.SupportBitsClosedRot.Length, Bipod.SupportBitsOpenRot.Length));
            for (int i = 0; i < max; i++)
            {
                if (Bipod.SupportBits[i] != null)
                {
                    Quaternion closed = Quaternion.Euler(Bipod.SupportBitsClosedRot[i]);
                    Quaternion open = Quaternion.Euler(Bipod.SupportBitsOpenRot[i]);
                    Bipod.SupportBits[i].localRotation = Quaternion.Slerp(closed, open, t);
                }
            }
        }

        // The two extendable bits slide between their contracted and expanded local positions.
        if (Bipod.UsesExtendyBits)
        {
            if (Bipod.Bit1 != null)
            {
                Bipod.Bit1.localPosition = Vector3.Lerp(Bipod.LocalPosContracted1, Bipod.LocalPosExpanded1, t);
            }
            if (Bipod.Bit2 != null)
            {
                Bipod.Bit2.localPosition = Vector3.Lerp(Bipod.LocalPosContracted2, Bipod.LocalPosExpanded2, t);
            }
        }

        if (Bipod.UsesExtraRotateBits && Bipod.ExtraRotateBits != null && Bipod.ExtraRotateBits_Closed != null && Bipod.ExtraRotateBits_Open != null)
        {
            int max = Mathf.Min(Bipod.ExtraRotateBits.Count, Mathf.Min(Bipod.ExtraRotateBits_Closed.Count, Bipod.ExtraRotateBits_Open.Count));
            for (int i = 0; i < max; i++)
            {
                if (Bipod.ExtraRotateBits[i] != null)
                {
                    Quaternion closed = Quaternion.Euler(Bipod.ExtraRotateBits_Closed[i]);
                    Quaternion open = Quaternion.Euler(Bipod.ExtraRotateBits_Open[i]);
                    Bipod.ExtraRotateBits[i].localRotation = Quaternion.Slerp(closed, open, t);
                }
            }
        }

        // The component's own extra parts only animate when EnableExtraParts is on; null entries
        // or targets are skipped.
        if (EnableExtraParts)
        {
            if (ExtraRotatingParts != null)
            {
                for (int i = 0; i < ExtraRotatingParts.Count; i++)
                {
                    if (ExtraRotatingParts[i] != null && ExtraRotatingParts[i].TargetTransform != null)
                    {
                        Quaternion closed = Quaternion.Euler(ExtraRotatingParts[i].ClosedEuler);
                        Quaternion open = Quaternion.Euler(ExtraRotatingParts[i].OpenEuler);
                        ExtraRotatingParts[i].TargetTransform.localRotation = Quaternion.Slerp(closed, open, t);
                    }
                }
            }

            if (ExtraSlidingParts != null)
            {
                for (int i = 0; i < ExtraSlidingParts.Count; i++)
                {
                    if (ExtraSlidingParts[i] != null && ExtraSlidingParts[i].TargetTransform != null)
                    {
                        ExtraSlidingParts[i].TargetTransform.localPosition = Vector3.Lerp(ExtraSlidingParts[i].ClosedLocalPos, ExtraSlidingParts[i].OpenLocalPos, t);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves progress toward 0 or 1 at a fixed rate. At DeploySpeed 6 and a 90 Hz frame, each step
    /// is about 0.067, so a full deploy takes about 15 frames.
    /// </summary>
    private void UpdateDeploymentInterpolation()
    {
        float targetProgress = Bipod.m_isBipodExpanded ? 1f : 0f;

        if (Mathf.Abs(m_deployProgress - targetProgress) > 0.001f)
        {
            m_isDeploying = true;
            float rate = Mathf.Max(0.5f, DeploySpeed);
            m_deployProgress = Mathf.MoveTowards(m_deployProgress, targetProgress, Time.deltaTime * rate);
            ApplyProfileDeployment(m_deployProgress);
        }
        else
        {
            // Once within 0.001 of the target, progress is snapped exactly once so parts rest at
            // their true end poses rather than a hair short.
            if (m_isDeploying)
            {
                m_deployProgress = targetProgress;
                ApplyProfileDeployment(m_deployProgress);
                m_isDeploying = false;

                if (EnableDebugLogging)
                {
                    Debug.Log(Bipod.m_isBipodExpanded ? "[AdvanceBipodControls] Deployment Complete (Open)." : "[AdvanceBipodControls] Retraction Complete (Closed).");
                }
            }
        }
    }

    /// <summary>
    /// When expanded, any hold on the foregrip is broken before the grip is deactivated, then the
    /// grip is reactivated on fold. SetActive is only called when the state differs.
    /// </summary>
    private void UpdateFoldedGripState()
    {
        if (FoldedForegrip == null) return;

        if (Bipod.m_isBipodExpanded)
        {
            if (FoldedForegrip.IsHeld)
            {
                FoldedForegrip.ForceBreakInteraction();
            }
            if (FoldedForegrip.gameObject.activeSelf)
            {
                FoldedForegrip.gameObject.SetActive(false);
            }
        }
        else
        {
            if (!FoldedForegrip.gameObject.activeSelf)
            {
                FoldedForegrip.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Picks which hand drives length changes. The off hand wins when it is within the radius of
    /// the bipod; squared distances avoid a square root. Otherwise the hand holding the firearm is
    /// used, and nothing happens when the firearm is not held.
    /// </summary>
    private void UpdateMultiLengthInput()
    {
        FVRViveHand nearbyHand = null;

        // Check for hands resting/holding near the bipod assembly
        if (m_fireArm != null && m_fireArm.m_hand != null)
        {
            if (m_fireArm.m_hand.OtherHand != null)
            {
                float threshold = Mathf.Max(0.05f, MultiLengthInteractionRadius);
                float sqrDist = (m_fireArm.m_hand.OtherHand.Input.Pos - Bipod.transform.position).sqrMagnitude;
                if (sqrDist <= threshold * threshold)
                {
                    nearbyHand = m_fireArm.m_hand.OtherHand;
                }
            }

            if (nearbyHand == null)
            {
                nearbyHand = m_fireArm.m_hand;
            }
        }

        if (nearbyHand == null) return;

        // Streamlined mode uses the B/Y button for next only. Full mode needs a touchpad press at
        // least 0.3 from center within 45 degrees of left or right. A press at (0.8, 0.2) is about
        // 14 degrees from right and selects next; (0.2, 0.8) is near neither side and does
        // nothing.
        if (nearbyHand.IsInStreamlinedMode)
        {
            // Streamlined mode: Press 'B'/'Y' to cycle next stage
            if (nearbyHand.Input.BYButtonDown)
            {
                CycleNextLength();
                if (nearbyHand.Buzzer != null)
                {
                    nearbyHand.Buzz(nearbyHand.Buzzer.Buzz_BeginInteraction);
                }
            }
        }
        else
        {
            // Full mode: Touchpad swipe directions
            if (nearbyHand.Input.TouchpadDown)
            {
                Vector2 swipe = nearbyHand.Input.TouchpadAxes;
                if (swipe.magnitude > 0.3f)
                {
                    if (Vector2.Angle(swipe, Vector2.left) < 45f)
                    {
                        CyclePrevLength();
                        if (nearbyHand.Buzzer != null)
                        {
                            nearbyHand.Buzz(nearbyHand.Buzzer.Buzz_BeginInteraction);
                        }
                    }
                    else if (Vector2.Angle(swipe, Vector2.right) < 45f)
                    {
                        CycleNextLength();
                        if (nearbyHand.Buzzer != null)
                        {
                            nearbyHand.Buzz(nearbyHand.Buzzer.Buzz_BeginInteraction);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Public so other scripts can step lengths; ignored unless the bipod uses multi-length.
    /// </summary>
    public void CycleNextLength()
    {
        if (Bipod != null && Bipod.UsesMultiLength)
        {
            Bipod.NextML();
            if (EnableDebugLogging)
            {
                Debug.Log("[AdvanceBipodControls] Multi-Length Stage: " + Bipod.m_mlIndex);
            }
        }
    }

    public void CyclePrevLength()
    {
        if (Bipod != null && Bipod.UsesMultiLength)
        {
            Bipod.PrevML();
            if (EnableDebugLogging)
            {
                Debug.Log("[AdvanceBipodControls] Multi-Length Stage: " + Bipod.m_mlIndex);
            }
        }
    }

    /// <summary>
    /// Before activation, it waits for a foot to touch static ground and activates there. After
    /// activation, it runs preload, traverse and rear monopod updates each physics step.
    /// </summary>
    private void UpdateHeldPhysics()
    {
        if (!Bipod.m_isBipodActive)
        {
            bool hasContact = CheckBipodFeetContact();
            if (hasContact)
            {
                // The saved ground point keeps the follower's (or bipod's) horizontal position but
                // takes its height from the foot hit.
                Vector3 origGroundPos = (Bipod.GroundFollower != null) ? Bipod.GroundFollower.position : Bipod.transform.position;
                Bipod.m_savedGroundPoint = new Vector3(origGroundPos.x, m_hit.point.y, origGroundPos.z);
                
                Bipod.Activate();
                // Tracking flags are cleared with activation so traverse re-captures its base
                // heading from the gun's pose at touchdown.
                m_isGimbalInitialized = false;
                m_isPreloaded = false;
                m_isBenchrestLocked = false;
                // The hand's resting offset from the ground point along the gun's forward; preload
                // is measured as a push forward from it.
                m_preloadRestOffset = GetHandForwardOffset();

                if (EnableDebugLogging)
                {
                    Debug.Log("[AdvanceBipodControls] Bipod Ground Contact Established at: " + Bipod.m_savedGroundPoint + " -> Activated Bipod & Pintle.");
                }
            }
        }
        else
        {
            if (EnableBipodPreload)
            {
                UpdatePreloadDetection();
            }

            if (EnableTraverseTracking)
            {
                UpdateTraverseTracking();
            }

            if (EnableRearMonopod)
            {
                UpdateRearMonopodState();
            }
        }
    }

    /// <summary>
    /// Casts from each leg pivot (the foot's parent) through the foot and slightly beyond. A foot
    /// 0.3 from its pivot with FootCastDistance 0.02 gets a 0.35 ray. A foot sitting on its pivot
    /// casts 0.25 along the bipod's down.
    /// </summary>
    private bool CheckBipodFeetContact()
    {
        if (Bipod.BipodFeet == null || Bipod.BipodFeet.Length == 0) return false;

        // A zero layer mask would hit nothing, so it falls back to all layers.
        LayerMask mask = (Bipod.LM_BipodTouch.value != 0) ? Bipod.LM_BipodTouch : (LayerMask)(-1);

        for (int i = 0; i < Bipod.BipodFeet.Length; i++)
        {
            if (Bipod.BipodFeet[i] == null || Bipod.BipodFeet[i].transform.parent == null) continue;

            Vector3 topPoint = Bipod.BipodFeet[i].transform.parent.position;
            Vector3 toFoot = Bipod.BipodFeet[i].transform.position - topPoint;
            Vector3 dir = (toFoot.sqrMagnitude > 0.0001f) ? toFoot.normalized : -Bipod.transform.up;
            float dist = (toFoot.sqrMagnitude > 0.0001f) ? (toFoot.magnitude + Mathf.Max(0.05f, Bipod.FootCastDistance)) : 0.25f;

            if (Physics.Raycast(topPoint, dir, out m_hit, dist, mask, QueryTriggerInteraction.Ignore))
            {
                // Only colliders without a rigidbody, or with a kinematic one, count as ground; a
                // hit on a dynamic body moves on to the next foot.
                if (m_hit.collider.attachedRigidbody == null || m_hit.collider.attachedRigidbody.isKinematic)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Sets the preload flag each held physics step and buzzes the holding hand only when preload
    /// turns on; releasing clears it silently.
    /// </summary>
    private void UpdatePreloadDetection()
    {
        if (m_fireArm == null || m_fireArm.m_hand == null) return;

        float forwardOffset = GetHandForwardOffset();
        // Preload engages only when the hand has pushed forward along the gun's forward axis, from
        // where it rested when the bipod activated, by more than the threshold. With 0.025, a push
        // of 0.03 counts as preloaded. Thresholds below 0.01 are raised to 0.01.
        m_isPreloaded = forwardOffset - m_preloadRestOffset > Mathf.Max(0.01f, PreloadForwardDistance);

        if (m_isPreloaded != m_lastPreloadState)
        {
            m_lastPreloadState = m_isPreloaded;
            if (m_isPreloaded && m_fireArm.m_hand.Buzzer != null)
            {
                m_fireArm.m_hand.Buzz(m_fireArm.m_hand.Buzzer.Buzz_OnHoverInteractive);
            }
        }
    }

    /// <summary>
    /// The filtered hand position's offset from the bipod's saved ground point, along the gun's
    /// forward.
    /// </summary>
    private float GetHandForwardOffset()
    {
        Vector3 savedPoint = Bipod.GetOffsetSavedWorldPoint();
        Vector3 handPos = m_fireArm.m_hand.Input.FilteredPos;
        // Positive when the hand is ahead of the point along the gun's forward. Both callers reach
        // it only with the firearm held: UpdateHeldPhysics runs only while held, and
        // UpdatePreloadDetection checks m_hand first.
        return Vector3.Dot(handPos - savedPoint, m_fireArm.transform.forward);
    }

    /// <summary>
    /// Scales the recoil pose's pitch and yaw in place; it only acts on an FVRFireArm with a
    /// RecoilingPoseHolder. Roll is kept as is.
    /// </summary>
    private void UpdateRecoilDamping()
    {
        FVRFireArm fireArm = m_fireArm as FVRFireArm;
        if (fireArm == null || fireArm.RecoilingPoseHolder == null) return;

        float pitch = fireArm.RecoilingPoseHolder.localEulerAngles.x;
        // localEulerAngles come back in 0..360, so they are folded to -180..180 first. Then 355
        // becomes -5 and halves to -2.5; scaling 355 directly would give 177.5 and flip the pose.
        if (pitch > 180f) pitch -= 360f;

        float yaw = fireArm.RecoilingPoseHolder.localEulerAngles.y;
        if (yaw > 180f) yaw -= 360f;

        if (EnableBipodPreload && m_isPreloaded)
        {
            pitch *= (1f - Mathf.Clamp01(PreloadRecoilDampingMult));
        }

        if (EnableRearMonopod && m_isBenchrestLocked)
        {
            pitch *= (1f - Mathf.Clamp01(BenchrestRecoilDampingMult));
            yaw *= (1f - Mathf.Clamp01(BenchrestRecoilDampingMult));
        }

        fireArm.RecoilingPoseHolder.localEulerAngles = new Vector3(pitch, yaw, fireArm.RecoilingPoseHolder.localEulerAngles.z);
    }

    /// <summary>
    /// Measures the gun's horizontal yaw from the captured base heading, clamps it, buzzes on
    /// reaching the stop, optionally walks the base, and turns the pintle swivel.
    /// </summary>
    private void UpdateTraverseTracking()
    {
        if (m_fireArm == null) return;

        if (!m_isGimbalInitialized)
        {
            Vector3 projForward = Vector3.ProjectOnPlane(m_fireArm.transform.forward, Vector3.up);
            // A gun pointing straight up or down has no horizontal heading, so world forward is
            // used.
            m_gimbalBaseForward = (projForward.sqrMagnitude > 0.001f) ? projForward.normalized : Vector3.forward;
            m_isGimbalInitialized = true;
            m_hitTraverseLimitLastFrame = false;
            m_clampedYaw = 0f;

            if (EnableDebugLogging)
            {
                Debug.Log("[AdvanceBipodControls] Initialized Gimbal Base Forward: " + m_gimbalBaseForward);
            }
        }

        if (EnableYawAxis)
        {
            Vector3 fwdCurr = m_fireArm.transform.forward;
            Vector3 projCurr = Vector3.ProjectOnPlane(fwdCurr, Vector3.up);
            Vector3 currFwdPlan = (projCurr.sqrMagnitude > 0.001f) ? projCurr.normalized : m_gimbalBaseForward;

            float rawYaw = WaggleJoint.SignedAngle(m_gimbalBaseForward, currFwdPlan, Vector3.up);

            // Soft-limit rotation to the clamped yaw angle
            m_clampedYaw = Mathf.Clamp(rawYaw, -Mathf.Abs(YawClampAngle), Mathf.Abs(YawClampAngle));
            // Uses >= while re-anchoring uses >, so sitting exactly on the limit counts as hitting
            // it but does not walk the base.
            bool hitLimit = Mathf.Abs(rawYaw) >= Mathf.Abs(YawClampAngle);

            // Haptic buzz detent when hitting traverse stop limits
            if (hitLimit && !m_hitTraverseLimitLastFrame)
            {
                if (m_fireArm.m_hand != null && m_fireArm.m_hand.Buzzer != null)
                {
                    m_fireArm.m_hand.Buzz(m_fireArm.m_hand.Buzzer.Buzz_BeginInteraction);
                }
            }
            m_hitTraverseLimitLastFrame = hitLimit;

            // Bipod Base Yaw Walking/Re-anchoring: slides the gimbal base forward vector to prevent feet splaying
            if (EnableTraverseReanchoring && Mathf.Abs(rawYaw) > Mathf.Abs(YawClampAngle))
            {
                // The base is turned by the excess so the next step reads exactly the limit. With
                // limit 25 and raw 31, the base turns 6 degrees and raw becomes 25, keeping
                // hitLimit true so the buzz does not repeat until yaw backs off.
                float overshoot = rawYaw - m_clampedYaw;
                m_gimbalBaseForward = Quaternion.AngleAxis(overshoot, Vector3.up) * m_gimbalBaseForward;
            }

            if (PintleSwivel != null)
            {
                // World up is expressed in the parent's local space so the yaw turns about true
                // vertical even when the gun is tilted.
                Transform parentTransform = (PintleSwivel.parent != null) ? PintleSwivel.parent : m_fireArm.transform;
                Vector3 localInvAxis = parentTransform.InverseTransformDirection(Vector3.up);
                // The yaw is applied negated on top of the rest rotation, so when the parent turns
                // with the gun, the swivel turns back and keeps its world heading within the
                // clamp.
                PintleSwivel.localRotation = Quaternion.AngleAxis(-m_clampedYaw, localInvAxis) * m_pintleOrigLocalRot;

                if (EnableDebugLogging)
                {
                    Debug.Log(string.Format("[AdvanceBipodControls] Pintle Swivel: rawYaw={0:F1}, clampedYaw={1:F1}, localRot={2}", rawYaw, m_clampedYaw, PintleSwivel.localRotation));
                }
            }
        }
        else
        {
            m_clampedYaw = 0f;
        }
    }

    /// <summary>
    /// Aims BaseClip's forward along world down projected into the clip's swing plane, with the
    /// swivel or yawed base heading as the up hint.
    /// </summary>
    private void UpdateBaseClipTraverseAlignment()
    {
        if (Bipod.BaseClip == null) return;

        Vector3 currRight = Bipod.BaseClip.right;
        Vector3 projFwd = Vector3.ProjectOnPlane(-Vector3.up, currRight);
        
        // Skipped when that projection vanishes (the clip's right axis is vertical) or points away
        // from the bipod's down, -GetUp().
        if (projFwd.sqrMagnitude > 0.001f && Vector3.Dot(projFwd.normalized, -Bipod.GetUp()) > 0f)
        {
            Vector3 lookUp = (PintleSwivel != null) ? PintleSwivel.forward : (Quaternion.Euler(0f, m_clampedYaw, 0f) * m_gimbalBaseForward);
            Bipod.BaseClip.rotation = Quaternion.LookRotation(projFwd, lookUp);
        }
    }

    /// <summary>
    /// A straight-down cast from the monopod point sets the benchrest lock whenever it hits; any
    /// hit counts, dynamic bodies included.
    /// </summary>
    private void UpdateRearMonopodState()
    {
        Transform monopodPoint = GetRearMonopodPoint();
        if (monopodPoint == null)
        {
            m_isBenchrestLocked = false;
            return;
        }

        float maxDist = Mathf.Max(0.05f, RearMonopodMaxRayDistance);
        // Unlike the feet check, the mask is used as is, with no fallback to all layers.
        if (Physics.Raycast(monopodPoint.position, Vector3.down, out m_rearHit, maxDist, Bipod.LM_BipodTouch, QueryTriggerInteraction.Ignore))
        {
            if (!m_isBenchrestLocked)
            {
                m_isBenchrestLocked = true;
                if (EnableDebugLogging)
                {
                    Debug.Log("[AdvanceBipodControls] Rear Monopod Grounded. Benchrest Lock Engaged.");
                }
            }
        }
        else
        {
            m_isBenchrestLocked = false;
        }
    }

    /// <summary>
    /// The explicit monopod transform wins, then the firearm's StockPos; null turns the benchrest
    /// lock off.
    /// </summary>
    private Transform GetRearMonopodPoint()
    {
        if (RearMonopodTransform != null) return RearMonopodTransform;
        FVRFireArm fireArm = m_fireArm as FVRFireArm;
        if (fireArm != null && fireArm.StockPos != null) return fireArm.StockPos;
        return null;
    }

    /// <summary>
    /// Editor context action that reruns reference resolution; already assigned Bipod and foregrip
    /// are kept.
    /// </summary>
    [ContextMenu("Auto-Configure")]
    public void AutoConfigure()
    {
        ResolveReferences();
        if (EnableDebugLogging)
        {
            Debug.Log("[AdvanceBipodControls] Auto-Configure Complete.");
        }
    }

    /// <summary>
    /// In play with a player body it uses the bipod's own Toggle. Otherwise it flips the expanded
    /// flag and snaps the pose, so the deploy can be previewed in the editor.
    /// </summary>
    [ContextMenu("Test Toggle Deploy")]
    public void TestToggleDeploy()
    {
        if (Bipod == null)
        {
            ResolveReferences();
            if (Bipod == null) return;
        }

        if (Application.isPlaying && GM.CurrentPlayerBody != null)
        {
            Bipod.Toggle();
        }
        else
        {
            Bipod.m_isBipodExpanded = !Bipod.m_isBipodExpanded;
            m_deployProgress = Bipod.m_isBipodExpanded ? 1f : 0f;
            ApplyProfileDeployment(m_deployProgress);
            if (EnableDebugLogging)
            {
                Debug.Log("[AdvanceBipodControls] Edit-Mode Test Toggle Deploy: " + (Bipod.m_isBipodExpanded ? "Expanded" : "Contracted"));
            }
        }
    }

    /// <summary>
    /// Editor visuals for the tuning values; resolves references so it works outside play mode.
    /// </summary>
    public void OnDrawGizmosSelected()
    {
        if (!DrawDebugGizmos) return;

        if (Bipod == null || m_fireArm == null)
        {
            ResolveReferences();
        }

        if (Bipod != null)
        {
            // Draw Multi-Length Proximity Gizmo (Green Wire Sphere)
            if (EnableMultiLengthProximity)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawWireSphere(Bipod.transform.position, Mathf.Max(0.05f, MultiLengthInteractionRadius));
            }

            // Draw Yaw Gizmos (Magenta Clamp limits)
            if (EnableTraverseTracking && EnableYawAxis)
            {
                Vector3 originPos = Bipod.transform.position;
                // Uses the bipod's current heading rather than the captured base heading, and the
                // signed clamp value. A vertical bipod normalizes to zero and draws empty rays.
                Vector3 fwdPlan = Vector3.ProjectOnPlane(Bipod.transform.forward, Vector3.up).normalized;
                Gizmos.color = Color.magenta;
                Gizmos.DrawRay(originPos, Quaternion.Euler(0f, -YawClampAngle, 0f) * fwdPlan * 0.5f);
                Gizmos.DrawRay(originPos, Quaternion.Euler(0f, YawClampAngle, 0f) * fwdPlan * 0.5f);
            }

            // Draw Front Feet Ray Gizmos (Cyan)
            if (Bipod.BipodFeet != null)
            {
                Gizmos.color = Color.cyan;
                for (int i = 0; i < Bipod.BipodFeet.Length; i++)
                {
                    if (Bipod.BipodFeet[i] != null && Bipod.BipodFeet[i].transform.parent != null)
                    {
                        // Draws each foot ray from its pivot toward the foot, extended by
                        // FootCastDistance, ending in a small sphere.
                        Vector3 footTop = Bipod.BipodFeet[i].transform.parent.position;
                        Vector3 toFoot = Bipod.BipodFeet[i].transform.position - footTop;
                        Vector3 rayDir = (toFoot.sqrMagnitude > 0.0001f) ? toFoot.normalized : -Bipod.transform.up;
                        float rayDist = (toFoot.sqrMagnitude > 0.0001f) ? (toFoot.magnitude + Bipod.FootCastDistance) : Mathf.Max(0.1f, Bipod.FootCastDistance);
                        Gizmos.DrawLine(footTop, footTop + rayDir * rayDist);
                        Gizmos.DrawWireSphere(footTop + rayDir * rayDist, 0.015f);
                    }
                }
            }

            // Draw Rear Monopod Raycast Gizmo (Yellow)
            Transform monopodPoint = GetRearMonopodPoint();
            // The yellow line and sphere show the rear monopod cast at its clamped length.
            if (EnableRearMonopod && monopodPoint != null)
            {
                Gizmos.color = Color.yellow;
                float maxDist = Mathf.Max(0.05f, RearMonopodMaxRayDistance);
                Gizmos.DrawLine(monopodPoint.position, monopodPoint.position + Vector3.down * maxDist);
                Gizmos.DrawWireSphere(monopodPoint.position + Vector3.down * maxDist, 0.02f);
            }
        }
    }
}
