/*
 * Base for all scene tests: each instance resets the engine and the GM and SM globals, and the
 * helpers build components, step frames, send one-frame presses and compare floats or vectors
 * within a tolerance. The assembly attribute runs tests one at a time, since they all share that
 * static state.
 */
using FistVR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from an empty scene in edit mode, with the game's globals new.</summary>
public abstract class SceneTest
{
    protected SceneTest()
    {
        Engine.Reset();
        GM.Options = new GameOptions();
        GM.CurrentPlayerBody = null;
        SM.LastPlayed = null;
    }

    protected static T Make<T>(string name, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    protected static void Frames(int count, float deltaTime = 0.02f)
    {
        // Each step advances deltaTime seconds (0.02 s by default); a count of 0 steps nothing.
        for (int i = 0; i < count; i++) Engine.Step(deltaTime);
    }

    /// <summary>One frame with the Down edges that the setter raised, cleared after it.</summary>
    protected static void Press(FVRViveHand hand, System.Action<HandInput> set, float deltaTime = 0.02f)
    {
        set(hand.Input);
        Engine.Step(deltaTime);
        // Only the edge flags are cleared; held flags such as TouchpadPressed and TriggerPressed
        // stay as the setter left them.
        hand.Input.TouchpadDown = hand.Input.TouchpadUp = false;
        hand.Input.BYButtonDown = hand.Input.BYButtonUp = hand.Input.AXButtonDown = false;
    }

    protected static void Near(float expected, float actual, float tolerance = 1e-3f) =>
        Assert.InRange(actual, expected - tolerance, expected + tolerance);

    /// <summary>
    /// Checks the distance between the two points against the tolerance, not each axis separately.
    /// </summary>
    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True((expected - actual).magnitude <= tolerance, "expected " + expected + " but was " + actual);
}
