/*
 * Keeps a world-space text label floating above a character and turned to face the main camera.
 * Each LateUpdate places the label heightAboveHead units above an anchor. The anchor is the
 * humanoid head bone when one was found, and otherwise the target transform. The label is then
 * rotated to look along the camera-to-label direction. The head bone is resolved in Awake and
 * again each time SetTarget changes the target.
 */
using UnityEngine;
using TMPro;

namespace Assets.Scripts.UserInterface.Game
{
    /// <summary>
    /// World-space nametag with billboard behavior.
    /// </summary>
    public class NameTag : MonoBehaviour
    {
        [Header("Target")]
        [SerializeField] private Transform target;
        [SerializeField] private bool useHeadBone = true;
        [SerializeField] private float heightAboveHead = 0.4f;

        [Header("UI")]
        [SerializeField] private TextMeshProUGUI label;

        private Camera cam;
        private Transform headBone;

        /// <summary>
        /// Falls back to the target when no head bone was resolved, for example when useHeadBone is
        /// off or the target's Animator is not humanoid.
        /// </summary>
        private Transform Anchor => headBone != null ? headBone : target;

        private void Awake()
        {
            if (target == null)
            {
                // Defaults to the top of this object's hierarchy, so a tag placed under a
                // character follows that character.
                target = transform.root;
            }

            if (label == null)
            {
                label = GetComponentInChildren<TextMeshProUGUI>();
            }

            cam = Camera.main;
            TryResolveHeadBone();
        }

        /// <summary>
        /// LateUpdate runs after Update and animation, so the anchor's position, including an
        /// animated head bone, is final for the frame before the tag is placed.
        /// </summary>
        private void LateUpdate()
        {
            if (cam == null)
            {
                // Camera.main is looked up again each frame while it is null, which covers a
                // camera that appears after Awake.
                cam = Camera.main;
                if (cam == null)
                {
                    return;
                }
            }

            Transform anchor = Anchor;
            if (anchor == null)
            {
                return;
            }

            Vector3 pos = anchor.position + Vector3.up * heightAboveHead;
            transform.position = pos;

            // Facing along the camera-to-tag direction, not toward the camera, keeps the text
            // readable rather than mirrored. The length check skips LookRotation when the camera
            // is practically at the tag and the direction is close to zero.
            Vector3 dir = transform.position - cam.transform.position;
            if (dir.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
        }

        public void SetNickname(string nick)
        {
            if (label != null)
            {
                label.text = nick;
            }
        }

        public void SetTarget(Transform newTarget)
        {
            target = newTarget;
            // Cleared first, so a bone from the old target is not kept when the new target has no
            // humanoid Animator or is null.
            headBone = null;
            TryResolveHeadBone();
        }

        private void TryResolveHeadBone()
        {
            if (!useHeadBone || target == null)
            {
                return;
            }

            Animator anim = target.GetComponentInChildren<Animator>();
            if (anim != null && anim.isHuman)
            {
                headBone = anim.GetBoneTransform(HumanBodyBones.Head);
            }
        }
    }
}
