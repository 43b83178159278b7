/*
 * A grenade cap that marks itself removed on its first grab and turns on an optional object; after
 * that, a hard enough collision with a layer in TriggerLayers spawns ExplosionPrefab at the cap
 * and destroys it.
 */
using UnityEngine;
using FistVR;

public class FVRCappedGrenadeCapExtended : FVRCappedGrenadeCap
{
    [Header("Extra Behaviours")]
    public GameObject EnableOnRemove;
    public GameObject ExplosionPrefab;
    public LayerMask TriggerLayers;
    public float ImpactVelocity = 2f;

    private bool _isRemoved = false;

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        if (!_isRemoved)
        {
            _isRemoved = true;
            if (EnableOnRemove != null)
            {
                EnableOnRemove.SetActive(true);
            }
        }
    }

    private void OnCollisionEnter(Collision col)
    {
        if (!_isRemoved) return;

        // The impact must exceed ImpactVelocity in relative speed, and the hit object's layer bit
        // must be set in TriggerLayers.
        if (col.relativeVelocity.magnitude > ImpactVelocity && (1 << col.gameObject.layer & TriggerLayers.value) != 0)
        {
            if (ExplosionPrefab != null)
            {
                Instantiate(ExplosionPrefab, transform.position, Quaternion.identity);
            }
            Destroy(gameObject);
        }
    }
}
