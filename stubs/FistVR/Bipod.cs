// Stand-in for the host game's firearm bipod (namespace FistVR): the fields that
// AdvanceBipodControls reads, and the plain state changes it calls. It poses nothing itself.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRFireArmBipod : FVRInteractiveObject
    {
        public enum BipodStyle
        {
            Universal,
            BP09,
            HKUnderbarrel,
            IMI_Galil
        }

        public FVRFireArm FireArm;
        public BipodStyle Style;
        public bool m_isBipodExpanded;
        public bool m_isBipodActive;

        public Transform BaseClip;
        public float FoldedXRot;
        public float UnFoldedXRot;
        public Transform[] BipodLegs;
        public float[] ExpandedLegYAngle;
        public List<Vector3> FoldedRPK;
        public List<Vector3> UnFoldedRPK;
        public List<Vector3> FoldedPosStroner;
        public List<Vector3> UnFoldedPosStroner;
        public Transform[] BipodFeet;
        public Transform[] SupportBits;
        public Vector3[] SupportBitsClosedRot;
        public Vector3[] SupportBitsOpenRot;
        public bool UsesExtendyBits;
        public Transform Bit1;
        public Transform Bit2;
        public Vector3 LocalPosContracted1;
        public Vector3 LocalPosExpanded1;
        public Vector3 LocalPosContracted2;
        public Vector3 LocalPosExpanded2;
        public bool UsesExtraRotateBits;
        public List<Transform> ExtraRotateBits;
        public List<Vector3> ExtraRotateBits_Closed;
        public List<Vector3> ExtraRotateBits_Open;

        public LayerMask LM_BipodTouch;
        public float FootCastDistance = 0.1f;
        public Transform GroundFollower;
        public Vector3 m_savedGroundPoint;

        public bool UsesMultiLength;
        public List<float> MLDistances = new List<float>();
        public int m_mlIndex;

        /// <summary>Folds or unfolds; folding also deactivates.</summary>
        public void Toggle()
        {
            m_isBipodExpanded = !m_isBipodExpanded;
            if (!m_isBipodExpanded) m_isBipodActive = false;
        }

        public void Activate() => m_isBipodActive = true;

        public void NextML()
        {
            if (MLDistances.Count == 0) return;
            m_mlIndex = (m_mlIndex + 1) % MLDistances.Count;
            UpdateML();
        }

        public void PrevML()
        {
            if (MLDistances.Count == 0) return;
            m_mlIndex = (m_mlIndex + MLDistances.Count - 1) % MLDistances.Count;
            UpdateML();
        }

        /// <summary>Sets no leg length here; the stage is m_mlIndex.</summary>
        public void UpdateML()
        {
        }

        public Vector3 GetOffsetSavedWorldPoint() => m_savedGroundPoint;

        public Vector3 GetUp() => transform.up;
    }
}
