/*
 * Plays a character's death in one of two ways: it hands straight to ActorAnimator's ragdoll, or,
 * when scripted death is on, runs a coroutine that tilts the pelvis bone toward the hit and then
 * triggers the ragdoll. IsSequenceActive stays true while the coroutine runs, so repeated calls
 * cannot start a second tilt.
 */
using UnityEngine;

public class ScriptedDeathAnimation : MonoBehaviour
{
    public bool useScriptedDeath = true;
    public float collapseDuration = 0.1f;
    public float fallForwardDegrees = 10f;

    private ActorAnimator actorAnimator;

    public bool IsSequenceActive { get; private set; }

    public void BeginDeathSequence(Vector3 direction)
    {
        // The component is looked up again in case it was missing at Awake; without one the call
        // does nothing.
        if (actorAnimator == null)
        {
            actorAnimator = GetComponent<ActorAnimator>();
        }
        if (actorAnimator == null)
        {
            return;
        }
        if (!useScriptedDeath)
        {
            actorAnimator.ApplyDeathRagdoll(direction);
        }
        else if (!IsSequenceActive)
        {
            // Calls made while a tilt is already running are dropped, so the first hit's direction
            // is the one used.
            StartCoroutine(RunDeathSequence(direction));
        }
    }

    private void Awake()
    {
        actorAnimator = GetComponent<ActorAnimator>();
    }

    private System.Collections.IEnumerator RunDeathSequence(Vector3 direction)
    {
        Vector3 deathDirection = direction;

        IsSequenceActive = true;

        UnityEngine.Animation animation = GetComponent<Animation>();
        Transform pivotTransform = transform.Find("Bip01 Pelvis");
        if (pivotTransform == null)
        {
            pivotTransform = transform.FindChild("Bip01 Pelvis");
        }

        if (animation != null)
        {
            // Disabled so that playing clips do not overwrite the pelvis rotation driven below.
            animation.enabled = false;
        }

        if (pivotTransform == null)
        {
            actorAnimator.ApplyDeathRagdoll(deathDirection);
            IsSequenceActive = false;
            yield break;
        }

        Quaternion startRotation = pivotTransform.localRotation;
        float yawOffset = 0f;
        Vector3 flatDirection = new Vector3(deathDirection.x, 0f, deathDirection.z);
        if (flatDirection.sqrMagnitude > 0.0001f)
        {
            flatDirection.Normalize();
            // The horizontal hit angle in degrees is scaled to 18%; for example, a hit along +x
            // gives 90 * 0.18 = 16.2 degrees of yaw, and a purely vertical direction gives none.
            yawOffset = Mathf.Atan2(flatDirection.x, flatDirection.z) * 57.29578f * 0.18f;
        }
        Quaternion endRotation = startRotation * Quaternion.Euler(fallForwardDegrees, yawOffset, 0f);

        // The 0.08 second floor keeps the divisor positive, so a zero or negative duration still
        // ends the loop.
        float collapseTime = Mathf.Max(0.08f, collapseDuration);
        float elapsed = 0f;

        while (elapsed < 1f)
        {
            elapsed += Time.deltaTime / collapseTime;
            float easedProgress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed));
            pivotTransform.localRotation = Quaternion.Slerp(startRotation, endRotation, easedProgress);
            yield return null;
        }

        actorAnimator.ApplyDeathRagdoll(deathDirection);
        IsSequenceActive = false;
    }
}
