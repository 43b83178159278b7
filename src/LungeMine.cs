/*
 * An impact-fused capped grenade that keeps its own armed flag. Start forces the impact fuse type
 * and, when chosen, a single cap. Update arms or disarms it only when the observed cap state
 * changes. A collision explodes it when armed, past the minimum delay, on a matching layer, and
 * either on any contact or at ImpactFuseVelThreshold speed or more.
 */
using UnityEngine;
using FistVR;

public class LungeMine : FVRCappedGrenade
{
	[Header("Lunge Mine Settings")]
	public bool ExplodeOnAnyContactWhenArmed = false;
	public LayerMask TriggerLayers = ~0;
	public bool ForceArmOnPrimaryCap = true;
	public float MinArmedDelay = 0f;

	private bool m_isArmed = false;
	private float m_armedTime = -1f;
	private bool m_prevObservedArmedState = false;

	public override void Start()
	{
		base.Start();
		FuseType = CappedGrenadeFuseType.Impact;
		if (ForceArmOnPrimaryCap) UsesSecondaryCap = false;
	}

	private void Update()
	{
		bool observedArmed;
		// With ForceArmOnPrimaryCap only the primary cap matters; otherwise a secondary cap must
		// also be off when used.
		if (ForceArmOnPrimaryCap) observedArmed = IsPrimaryCapRemoved;
		else if (UsesSecondaryCap) observedArmed = IsPrimaryCapRemoved && IsSecondaryCapRemoved;
		else observedArmed = IsPrimaryCapRemoved;

		if (observedArmed && !m_prevObservedArmedState)
		{
			m_isArmed = true;
			m_armedTime = Time.time;
		}
		else if (!observedArmed && m_prevObservedArmedState)
		{
			m_isArmed = false;
			m_armedTime = -1f;
		}

		m_prevObservedArmedState = observedArmed;
	}

	public override void OnCollisionEnter(Collision col)
	{
		base.OnCollisionEnter(col);
		if (!m_isArmed) return;
		// For example, with MinArmedDelay 0.5 and arming at time 10, a collision at 10.3 is
		// ignored.
		if (MinArmedDelay > 0f && m_armedTime > 0f && (Time.time - m_armedTime) < MinArmedDelay) return;
		if (((1 << col.gameObject.layer) & TriggerLayers.value) == 0) return;

		if (ExplodeOnAnyContactWhenArmed)
		{
			Explode();
		}
		else
		{
			float impact = col.relativeVelocity.magnitude;
			if (impact >= ImpactFuseVelThreshold) Explode();
		}
	}

	public void Disarm()
	{
		// The cap state is still seen as armed, so it stays disarmed until the cap state changes
		// again.
		m_isArmed = false;
		m_armedTime = -1f;
	}

	public void ForceDetonate()
	{
		Explode();
	}
}
