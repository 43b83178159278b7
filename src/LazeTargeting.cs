/*
 * A handheld laser designator. Each FVRUpdate raycasts from LaserOrigin, places an arrow at the
 * hit, and reads the holding hand's input to toggle the laser or to cycle or open strike-type
 * selection. Holding the trigger on a hit for HoldTimeToConfirm seconds checks range and overhead
 * clearance, then starts a coroutine that spawns the chosen strike prefab above the point.
 * currentStrikeIndex is shared by cycling, SetStrikeIndex, the text, the knob visual and the
 * barrage. cooldownTimer blocks new lazing after a confirmed strike.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using FistVR;

public class LazeTargeting : FVRPhysicalObject
{
    [Header("Laze Settings")]
    public Transform LaserOrigin; // Assign a Transform at the muzzle of the laser model
    public LayerMask LazeLayerMask;
    public GameObject ArrowIndicator;
    public Image FillBar;
    public Text StatusText;
    public AudioEvent ConfirmedSound;
    public AudioEvent DeniedSound;
    public AudioEvent ErrorSound; // Optional: for "no sky" error
    [Tooltip("List of possible strike prefabs. First is default.")]
    public List<GameObject> StrikePrefabs;
    public LayerMask SkyObstructionMask; // Layers considered "sky" (e.g. canopy)
    [Header("Strike Type UI")]
    public GameObject StrikeTypeUI; // UI to open on long press
    [Header("Laser Visuals")]
    public LaserLight laserLight;
    public AudioEvent LaserOnSound;
    public AudioEvent LaserOffSound;

    [Header("Strike Type Text")]
    public GameObject TextRoot;
    public Text TextField;

    [Header("Strike Knob Visual")]
    public Transform StrikeKnobMesh;
    [Tooltip("Set true for translation, false for rotation, per strike type.")]
    public bool[] UseTranslationForStrike;
    public Vector3 KnobTranslation = new Vector3(0f, 0.02f, 0f); // Per-increment translation
    public Vector3 KnobRotation = new Vector3(0f, 30f, 0f); // Per-increment rotation

    [Header("Laser Button Visual")]
    public Transform LaserButtonMesh;
    public Vector3 LaserButtonDefaultLocalPos = Vector3.zero;
    public Vector3 LaserButtonPressedLocalPos = new Vector3(0f, -0.01f, 0f);

    /// <summary>
    /// Written by the raycast every frame and reused by the confirm checks for distance and impact
    /// point.
    /// </summary>
    private RaycastHit hit;
    private float holdTimer = 0f;
    private float cooldownTimer = 0f;
    private bool isLazing = false;
    private int currentStrikeIndex = 0;
    private bool isStrikeTypeUIActive = false;
    private bool isButtonHeld = false;
    /// <summary>
    /// hasEventFiredSincePress lets the long-press toggle fire once per press and keeps the release
    /// after it from also cycling the type.
    /// </summary>
    private float buttonHeldTime = 0f;
    private bool hasEventFiredSincePress = false;
    public float HoldTimeToConfirm = 2f;
    public float CooldownTime = 5f;
    /// <summary>
    /// Compared against the hit distance only; the designation ray itself always reaches 1000
    /// units, so farther hits still show but are rejected on confirm.
    /// </summary>
    public float MaxLazeDistance = 500f; // Configurable max target distance
    public float SpawnAltitude = 100f;    // Configurable strike altitude
    public int StrikeCount = 1;           // Number of strikes to call in (for beams, etc.)
    public float StrikeInterval = 0.2f;   // Time between strikes in a barrage
    public float StrikeSpread = 0f;       // Maximum random offset from target

    /// <summary>
    /// Press length in seconds that separates a short press (cycle type) from a long press (toggle
    /// the selection UI).
    /// </summary>
    private float holdToOpenStrikeUI = 0.6f;
    private bool m_isLaserOn = false;

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // --- Laser visual sync ---
        UpdateLaserVisual();

        // --- Raycast and Arrow Indicator ---
        Vector3 origin = LaserOrigin.position;
        Vector3 direction = LaserOrigin.forward;
        // The arrow is placed and shown every frame, even with the laser off; with no hit it sits
        // 1000 units along the beam, pointing up.
        float maxDist = 1000f;
        bool didHit = Physics.Raycast(origin, direction, out hit, maxDist, LazeLayerMask);

        Vector3 indicatorPos;
        Vector3 indicatorNormal;
        if (didHit)
        {
            indicatorPos = hit.point;
            indicatorNormal = hit.normal;
        }
        else
        {
            indicatorPos = origin + direction * maxDist;
            indicatorNormal = Vector3.up; // default up if no hit
        }

        if (ArrowIndicator != null)
        {
            ArrowIndicator.transform.position = indicatorPos;
            ArrowIndicator.transform.up = indicatorNormal;
            ArrowIndicator.SetActive(true);
        }
        // --- Laser Button Visual Sync ---
        if (LaserButtonMesh != null)
        {
            LaserButtonMesh.localPosition = m_isLaserOn ? LaserButtonPressedLocalPos : LaserButtonDefaultLocalPos;
        }

        FVRViveHand hand = m_hand;
        if (hand != null)
        {
            Vector2 touchpad = hand.Input.TouchpadAxes;
            // Streamlined mode maps actions to buttons; otherwise touchpad presses count by
            // direction, for example (0.3, 0.8) is about 20.6 degrees from up, so it is an up
            // press. Any touchpad release counts as the up release.
            bool upDown = (hand.IsInStreamlinedMode ? hand.Input.BYButtonDown :
                (hand.Input.TouchpadDown && Vector2.Angle(touchpad, Vector2.up) <= 45f));
            bool upUp = (hand.IsInStreamlinedMode ? hand.Input.BYButtonUp :
                hand.Input.TouchpadUp);
            bool leftDown = (hand.IsInStreamlinedMode ? hand.Input.AXButtonDown :
                (hand.Input.TouchpadDown && Vector2.Angle(touchpad, Vector2.left) < 45f));

            // Laser toggle (left swipe/button)
            if (leftDown)
            {
                ToggleLaser();
            }

            // Handle BY button pressed (start tracking press)
            if (upDown)
            {
                isButtonHeld = true;
                hasEventFiredSincePress = false;
                buttonHeldTime = 0f;
            }

            // If BY released and event hasn't fired (i.e., short press), cycle type
            if (upUp && isButtonHeld)
            {
                // A short press advances the index with wraparound: with 3 prefabs, index 2
                // becomes (2+1)%3 = 0.
                if (!hasEventFiredSincePress && buttonHeldTime < holdToOpenStrikeUI)
                {
                    if (StrikePrefabs != null && StrikePrefabs.Count > 0)
                    {
                        currentStrikeIndex = (currentStrikeIndex + 1) % StrikePrefabs.Count;
                        ShowStrikeText();
                        UpdateStrikeKnobVisual();
                    }
                }
                // Release also closes a UI opened by the long press, so the selection UI stays
                // open only while the button is still held.
                isButtonHeld = false;
                buttonHeldTime = 0f;

                // If the UI was open on long press, close it when released
                if (isStrikeTypeUIActive)
                {
                    isStrikeTypeUIActive = false;
                    if (StrikeTypeUI != null)
                        StrikeTypeUI.SetActive(false);
                }
            }

            // While holding BY, update timer, and check threshold for long press event
            if (isButtonHeld && !hasEventFiredSincePress)
            {
                // Time accumulates only until the long-press event has fired for this press.
                buttonHeldTime += Time.deltaTime;
                if (buttonHeldTime >= holdToOpenStrikeUI)
                {
                    hasEventFiredSincePress = true;
                    isStrikeTypeUIActive = !isStrikeTypeUIActive;
                    if (StrikeTypeUI != null)
                        StrikeTypeUI.SetActive(isStrikeTypeUIActive);

                    // Show strike type menu immediately
                    if (isStrikeTypeUIActive)
                    {
                        ShowStrikeText();
                    }
                }
            }

            // --- Trigger hold to confirm strike ---
            if (m_isLaserOn && hand.Input.TriggerPressed && cooldownTimer <= 0f && !isStrikeTypeUIActive)
            {
                if (didHit)
                {
                    holdTimer += Time.deltaTime;
                    // The fill bar shows the hold fraction, for example 1 s of a 2 s requirement
                    // gives 0.5.
                    FillBar.fillAmount = holdTimer / HoldTimeToConfirm;
                    StatusText.text = "Lazing...";
                    if (holdTimer >= HoldTimeToConfirm)
                    {
                        // Distance is checked before the sky test, so a far target reports too far
                        // even if covered. The sky test casts down from SpawnAltitude above the
                        // hit point over that same length against SkyObstructionMask.
                        bool isTooFar = hit.distance > MaxLazeDistance;
                        bool skyBlocked = Physics.Raycast(
                            hit.point + Vector3.up * SpawnAltitude,
                            Vector3.down,
                            SpawnAltitude,
                            SkyObstructionMask
                        );

                        if (isTooFar)
                        {
                            StatusText.text = "Target too far!";
                            FillBar.color = Color.red;
                            SM.PlayCoreSound(FVRPooledAudioType.UIChirp, DeniedSound, hit.point);
                            holdTimer = 0f;
                        }
                        else if (skyBlocked)
                        {
                            StatusText.text = "No sky sight!";
                            FillBar.color = Color.red;
                            SM.PlayCoreSound(FVRPooledAudioType.UIChirp, ErrorSound, hit.point);
                            holdTimer = 0f;
                        }
                        else
                        {
                            // The barrage runs as its own coroutine while the cooldown starts at
                            // once.
                            StartCoroutine(SpawnStrikeBarrage(hit.point, StrikeCount, StrikeInterval, StrikeSpread, SpawnAltitude));
                            SM.PlayCoreSound(FVRPooledAudioType.UIChirp, ConfirmedSound, hit.point);
                            StatusText.text = "Strike Confirmed!";
                            FillBar.color = Color.green;
                            cooldownTimer = CooldownTime;
                            holdTimer = 0f;
                        }
                    }
                }
                else
                {
                    StatusText.text = "No Target";
                    FillBar.color = Color.red;
                    FillBar.fillAmount = 0f;
                    holdTimer = 0f;
                }
            }
            else
            {
                // Letting go of the trigger with some progress outside cooldown reports a cancel;
                // in every case the hold progress and fill reset.
                if (holdTimer > 0f && cooldownTimer <= 0f)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.UIChirp, DeniedSound, transform.position);
                    StatusText.text = "Cancelled";
                    FillBar.color = Color.red;
                }
                holdTimer = 0f;
                FillBar.fillAmount = 0f;
            }
        }

        // Cooldown timer
        if (cooldownTimer > 0f)
        {
            cooldownTimer -= Time.deltaTime;
            StatusText.text = "Cooldown...";
            FillBar.color = Color.yellow;
        }
    }
    private void UpdateLaserVisual()
    {
        // Moves the LaserLight aperture onto LaserOrigin each frame and syncs its on state with
        // the toggle.
        if (laserLight == null || LaserOrigin == null) return;

        // Pin the LaserLight's aperture to our chosen muzzle
        laserLight.LaserAperture.position = LaserOrigin.position;
        laserLight.LaserAperture.rotation = LaserOrigin.rotation;

        // Set the LaserLight active state
        laserLight.IsActive = m_isLaserOn;
    }

    public void ToggleLaser()
    {
        // Flips the toggle; each sound plays only if assigned.
        m_isLaserOn = !m_isLaserOn;
        if (laserLight != null)
            laserLight.IsActive = m_isLaserOn;

        // Audio event at laser position
        if (m_isLaserOn && LaserOnSound != null)
            SM.PlayCoreSound(FVRPooledAudioType.UIChirp, LaserOnSound, transform.position);
        else if (!m_isLaserOn && LaserOffSound != null)
            SM.PlayCoreSound(FVRPooledAudioType.UIChirp, LaserOffSound, transform.position);
    }

    // Call this to set strike type by code/UI
    public void SetStrikeIndex(int idx)
    {
        if (StrikePrefabs == null || StrikePrefabs.Count == 0) return;
        // Out-of-range indices are clamped, for example 7 with 3 prefabs gives 2, and -1 gives 0.
        currentStrikeIndex = Mathf.Clamp(idx, 0, StrikePrefabs.Count - 1);
        ShowStrikeText();
        UpdateStrikeKnobVisual();
    }

    private void ShowStrikeText()
    {
        if (TextField != null && StrikePrefabs != null && StrikePrefabs.Count > 0)
        {
            TextField.text = "Strike: " + StrikePrefabs[currentStrikeIndex].name;
            if (TextRoot != null)
                TextRoot.SetActive(true);

            // The hide coroutine is stopped and restarted by name, so repeated changes keep the
            // text visible for a full second after the last one.
            StopCoroutine("HideStrikeText");
            StartCoroutine("HideStrikeText");
        }
        if (StatusText != null && StrikePrefabs != null && StrikePrefabs.Count > 0)
        {
            StatusText.text = "Strike: " + StrikePrefabs[currentStrikeIndex].name;
        }
    }

    private void UpdateStrikeKnobVisual()
    {
        if (StrikeKnobMesh == null || StrikePrefabs == null || StrikePrefabs.Count == 0) return;
        int idx = currentStrikeIndex;
        bool useTranslation = false;
        // Protect against array size
        if (UseTranslationForStrike != null && idx < UseTranslationForStrike.Length)
        {
            useTranslation = UseTranslationForStrike[idx];
        }
        if (useTranslation)
        {
            StrikeKnobMesh.localPosition = KnobTranslation * idx;
            StrikeKnobMesh.localRotation = Quaternion.identity;
        }
        else
        {
            StrikeKnobMesh.localRotation = Quaternion.Euler(KnobRotation * idx);
            StrikeKnobMesh.localPosition = Vector3.zero;
        }
    }

    IEnumerator HideStrikeText()
    {
        yield return new WaitForSeconds(1f);
        if (TextRoot != null)
            TextRoot.SetActive(false);
    }
    // Spawns a barrage of strikes at - and around - target position
    IEnumerator SpawnStrikeBarrage(Vector3 target, int count, float interval, float spread, float altitude)
    {
        // The prefab is read from currentStrikeIndex at each spawn, so changing the selection
        // mid-barrage changes later strikes.
        Debug.Log("SpawnStrikeBarrage called. Prefab count: " + (StrikePrefabs == null ? "null" : StrikePrefabs.Count.ToString()));
        for (int i = 0; i < count; i++)
        {
            // The offset is random on x and z within plus or minus spread; for example target (10,
            // 0, 5) with spread 0 and altitude 100 spawns at (10, 100, 5).
            Vector3 offset = spread > 0f ? new Vector3(Random.Range(-spread, spread), 0f, Random.Range(-spread, spread)) : Vector3.zero;
            Vector3 spawnPos = target + offset + Vector3.up * altitude;

            if (StrikePrefabs != null && StrikePrefabs.Count > 0 && StrikePrefabs[currentStrikeIndex] != null)
            {
                Debug.Log("Spawning prefab: " + StrikePrefabs[currentStrikeIndex].name + " at " + spawnPos);
                Instantiate(StrikePrefabs[currentStrikeIndex], spawnPos, Quaternion.identity);
            }
            else
            {
                Debug.LogError("Strike prefab is null or not assigned!");
            }

            // The wait follows every spawn, including the last; a count of zero or less spawns
            // nothing.
            yield return new WaitForSeconds(interval);
        }
    }
}
