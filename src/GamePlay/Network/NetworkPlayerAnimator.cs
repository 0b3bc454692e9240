using UnityEngine;

namespace Assets.Scripts.GamePlay.Network
{
    /// <summary>
    /// Drives the Animator from scripted network movement.
    /// Parameter name defaults to <c>Speed</c> (float).
    /// </summary>
    [DisallowMultipleComponent]
    public class NetworkPlayerAnimator : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        [SerializeField] private string speedParameterName = "Speed";

        [SerializeField] private float speedSmooth = 10f;

        private int speedParamHash;
        private float currentSpeed01;
        private bool isMovingTarget;

        private void Awake()
        {
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            // Without an Animator or a parameter name the component disables itself, so Update
            // never runs and SetMoving only stores the flag.
            if (animator == null || string.IsNullOrEmpty(speedParameterName))
            {
                enabled = false;
                return;
            }

            // The hash is computed once here; changing speedParameterName at runtime has no effect
            // until Awake runs again.
            speedParamHash = Animator.StringToHash(speedParameterName);
            currentSpeed01 = 0f;
            animator.SetFloat(speedParamHash, 0f);
        }

        /// <summary>Update move intent only (transform tweening stays in <see cref="NetworkClient"/>).</summary>
        public void SetMoving(bool moving)
        {
            isMovingTarget = moving;
        }

        /// <summary>Force idle animation; use if movement output is cleared without a new SetMoving call.</summary>
        public void ResetToIdle()
        {
            isMovingTarget = false;
            // Zeroing the stored value too keeps the next Update from ramping back up from the old
            // speed.
            currentSpeed01 = 0f;
            if (animator != null)
            {
                animator.SetFloat(speedParamHash, 0f);
            }
        }

        /// <summary>Smooth Speed toward 0/1.</summary>
        private void Update()
        {
            if (!animator)
            {
                return;
            }

            float target = isMovingTarget ? 1f : 0f;
            // Speed ramps linearly rather than easing: with speedSmooth 10 a full 0 to 1 change
            // takes 0.1 s, e.g. 60 fps gives about 0.167 per frame.
            currentSpeed01 = Mathf.MoveTowards(currentSpeed01, target, speedSmooth * Time.deltaTime);
            animator.SetFloat(speedParamHash, currentSpeed01);
        }
    }
}
