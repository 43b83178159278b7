/*
 * Tests two grenade-style components by sending them hand-built collisions and stepping scene
 * frames. CappedGrenadeCapExtendedTests checks three things: the first grab activates
 * EnableOnRemove, a hard hit on a trigger layer then spawns ExplosionPrefab where the cap was, and
 * the cap is destroyed. LungeMineTests checks that removing caps arms the mine, and covers the
 * impact-speed threshold, the layer mask, the armed delay, any-contact mode, Disarm and
 * ForceDetonate. Collisions reach the components through SendMessage of OnCollisionEnter rather
 * than through physics.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class CappedGrenadeCapExtendedTests : SceneTest
{
    private readonly FVRCappedGrenadeCapExtended cap;
    /// <summary>
    /// The object the cap switches on at its first grab.
    /// </summary>
    private readonly GameObject enabled;
    /// <summary>
    /// Sits on layer 8, inside TriggerLayers, so its hits count.
    /// </summary>
    private readonly GameObject wall;
    private readonly FVRViveHand hand;

    public CappedGrenadeCapExtendedTests()
    {
        cap = Make<FVRCappedGrenadeCapExtended>("Cap");
        // The test at C1 expects the blast to appear at exactly this point.
        cap.transform.position = new Vector3(1f, 2f, 3f);
        enabled = new GameObject("Fuse");
        // Starts inactive so that the test can see the grab switch it on.
        enabled.SetActive(false);
        cap.EnableOnRemove = enabled;
        cap.ExplosionPrefab = new GameObject("Blast");
        // Only bit 8 is set, so the wall (layer 8) counts and the layer-0 floor does not.
        cap.TriggerLayers = 1 << 8;
        wall = new GameObject("Wall") { layer = 8 };
        hand = Make<FVRViveHand>("Hand");
        // One frame lets each component run its start-up before a test acts on it.
        Frames(1);
    }

    /// <summary>
    /// Relative velocity points straight down with magnitude speed; the tests below treat 5 as hard
    /// enough and 2 as too soft.
    /// </summary>
    private void Hit(float speed, GameObject other) =>
        cap.gameObject.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0f, -speed, 0f), gameObject = other });

    /// <summary>
    /// Instantiated copies of the "Blast" prefab carry Unity's "(Clone)" suffix, which is what this
    /// counts.
    /// </summary>
    private int Blasts() => System.Array.FindAll(Object.FindObjectsOfType<GameObject>(), g => g.name == "Blast(Clone)").Length;

    [Fact]
    public void C1_FirstGrabEnablesObjectThenHardHitExplodesTheCap()
    {
        cap.BeginInteraction(hand);
        Frames(1);
        Assert.True(enabled.activeSelf);

        Hit(5f, wall);
        Frames(1);
        GameObject blast = System.Array.Find(Object.FindObjectsOfType<GameObject>(), g => g.name == "Blast(Clone)");
        Assert.NotNull(blast);
        Near(new Vector3(1f, 2f, 3f), blast.transform.position);
        // Unity's overloaded == makes a destroyed component compare equal to null.
        Assert.True(cap == null);
    }

    [Fact]
    public void NoChargeBeforeGrabOnSoftHitOrOtherLayer()
    {
        // Before any grab, even a hard hit on the wall does nothing.
        Hit(5f, wall);
        Assert.True(cap != null);

        cap.BeginInteraction(hand);
        // After the grab, a soft hit on the right layer and a hard hit on a layer outside the mask
        // both leave the cap whole.
        Hit(2f, wall);
        Hit(5f, new GameObject("Floor") { layer = 0 });
        Assert.True(cap != null);
        Assert.Equal(0, Blasts());
    }

    [Fact]
    public void OnlyTheFirstGrabEnablesTheObject()
    {
        cap.BeginInteraction(hand);
        // Switched off again by hand, so any second activation would show.
        enabled.SetActive(false);
        cap.EndInteraction(hand);
        cap.BeginInteraction(hand);
        Assert.False(enabled.activeSelf);
    }
}

public class LungeMineTests : SceneTest
{
    private readonly LungeMine mine;

    public LungeMineTests()
    {
        mine = Make<LungeMine>("Mine");
        // Contact(4f) explodes an armed mine and Contact(3.9f) does not, so a speed equal to this
        // threshold counts.
        mine.ImpactFuseVelThreshold = 4f;
        Frames(1);
    }

    /// <summary>
    /// Relative velocity along z with magnitude speed, against a new "Tank" object on the given
    /// layer.
    /// </summary>
    private void Contact(float speed, int layer = 0) =>
        mine.gameObject.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = new Vector3(0f, 0f, speed), gameObject = new GameObject("Tank") { layer = layer } });

    [Fact]
    public void M1_RemovingThePrimaryCapArmsAndAContactExplodes()
    {
        Assert.Equal(CappedGrenadeFuseType.Impact, mine.FuseType);
        Assert.False(mine.UsesSecondaryCap);
        // Unarmed, even a 10 m/s contact does nothing.
        Contact(10f);
        Assert.True(mine != null);

        mine.IsPrimaryCapRemoved = true;
        // A frame passes so that the mine picks up the change of cap state before the contact.
        Frames(1);
        Contact(4f);
        Assert.True(mine == null);
    }

    [Fact]
    public void CapBackDisarmsAndSoftOrOtherLayerContactsDoNothing()
    {
        // Only layer 9 triggers: the 10 m/s contact on layer 0 is off-mask, and the 3.9 contact on
        // layer 9 is under the threshold of 4.
        mine.TriggerLayers = 1 << 9;
        mine.IsPrimaryCapRemoved = true;
        Frames(1);
        Contact(10f, 0);
        Contact(3.9f, 9);
        Assert.True(mine != null);

        // Putting the cap back disarms the mine, so even a fast contact on layer 9 is then
        // ignored.
        mine.IsPrimaryCapRemoved = false;
        Frames(1);
        Contact(10f, 9);
        Assert.True(mine != null);
    }

    [Fact]
    public void MinArmedDelayHoldsOffContactsAfterArming()
    {
        mine.MinArmedDelay = 0.5f;
        mine.IsPrimaryCapRemoved = true;
        // 10 frames of 0.02 s is 0.2 s after arming, under the 0.5 s delay; the 20 frames below
        // bring it to 0.6 s.
        Frames(10);
        Contact(10f);
        Assert.True(mine != null);
        Frames(20);
        Contact(10f);
        Assert.True(mine == null);
    }

    [Fact]
    public void AnyContactExplodesWhenSetAndBothCapsArmWithoutPrimaryForcing()
    {
        // Resets again so that the mine made by the constructor plays no part in this test.
        Engine.Reset();
        var anyContact = Make<LungeMine>("Mine");
        anyContact.ExplodeOnAnyContactWhenArmed = true;
        anyContact.ForceArmOnPrimaryCap = false;
        Frames(1);
        anyContact.IsPrimaryCapRemoved = true;
        Frames(1);
        // A zero-speed contact with only the primary cap off does nothing, because
        // ForceArmOnPrimaryCap is false.
        anyContact.gameObject.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = Vector3.zero, gameObject = new GameObject("Tank") });
        Assert.True(anyContact != null);

        anyContact.IsSecondaryCapRemoved = true;
        Frames(1);
        // With both caps off the mine is armed, and any contact, even at zero speed, explodes it.
        anyContact.gameObject.SendMessage("OnCollisionEnter", new Collision { relativeVelocity = Vector3.zero, gameObject = new GameObject("Tank") });
        Assert.True(anyContact == null);
    }

    [Fact]
    public void DisarmStopsItAndForceDetonateExplodesIt()
    {
        mine.IsPrimaryCapRemoved = true;
        Frames(1);
        // Disarm undoes the arming, so the next fast contact is ignored.
        mine.Disarm();
        Contact(10f);
        Assert.True(mine != null);

        // Explodes at once, with no frame stepped.
        mine.ForceDetonate();
        Assert.True(mine == null);
    }
}
