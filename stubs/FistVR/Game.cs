// Stand-in for the host game's globals and small parts (namespace FistVR): the options and the
// player body on GM, the sound manager SM (it remembers the last event instead of playing it),
// the laser light, WaggleJoint's signed angle and the capped grenade with its caps.
using UnityEngine;

namespace FistVR
{
    public class QuickbeltOptions
    {
        public enum BoltActionMode
        {
            Slidebolting,
            Quickbolting
        }

        public BoltActionMode BoltActionModeSetting;
    }

    public class ControlOptions
    {
        public bool UseGunRigMode2;
    }

    public class GameOptions
    {
        public QuickbeltOptions QuickbeltOptions = new QuickbeltOptions();
        public ControlOptions ControlOptions = new ControlOptions();
    }

    public class FVRPlayerBody : MonoBehaviour
    {
    }

    public static class GM
    {
        public static GameOptions Options = new GameOptions();
        public static FVRPlayerBody CurrentPlayerBody;
    }

    public class AudioEvent
    {
    }

    public enum FVRPooledAudioType
    {
        UIChirp
    }

    public static class SM
    {
        public static AudioEvent LastPlayed;

        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent audioEvent, Vector3 position) => LastPlayed = audioEvent;
    }

    public class LaserLight : MonoBehaviour
    {
        public Transform LaserAperture;
        public bool IsActive;
    }

    public class WaggleJoint : MonoBehaviour
    {
        /// <summary>The angle from one vector to another, positive when it turns clockwise about the axis.</summary>
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float angle = Vector3.Angle(from, to);
            return Vector3.Dot(axis, Vector3.Cross(from, to)) < 0f ? -angle : angle;
        }
    }

    public enum CappedGrenadeFuseType
    {
        Timed,
        Impact
    }

    /// <summary>The caller sets the cap flags as the player takes the caps off or puts them back.</summary>
    public class FVRCappedGrenade : FVRPhysicalObject
    {
        public CappedGrenadeFuseType FuseType;
        public bool UsesSecondaryCap = true;
        public bool IsPrimaryCapRemoved;
        public bool IsSecondaryCapRemoved;
        public float ImpactFuseVelThreshold = 3f;

        public virtual void Start()
        {
        }

        public virtual void OnCollisionEnter(Collision col)
        {
        }

        public void Explode()
        {
            Debug.Log(name + " explodes at " + transform.position);
            Destroy(gameObject);
        }
    }

    public class FVRCappedGrenadeCap : FVRPhysicalObject
    {
    }
}
