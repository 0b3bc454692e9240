/*
 * Keeps a perspective camera at a fixed angle and distance from a target, jumping there first and
 * then gliding after it, and zooms by changing field of view with the mouse wheel. LateUpdate
 * reapplies the rotation before placing the camera, because placement depends on
 * transform.forward. SetTarget clears hasSnapped, so a new target is jumped to rather than glided
 * to.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Assets.Scripts.GamePlay
{
    [DisallowMultipleComponent]
    public class CameraFollow : MonoBehaviour
    {
        public Transform target;

        public float pitch;
        public float yaw;
        public float roll;
        public float distance;
        public float smoothSpeed;
        public float zoomSpeed;
        public float minFOV;
        public float maxFOV;

        Camera cameraComponent;

        bool hasSnapped;

        void Awake()
        {
            cameraComponent = GetComponent<Camera>();
            if (!cameraComponent)
                cameraComponent = Camera.main;

            // Values left at zero or below get defaults, except pitch, which is replaced only when
            // exactly 0, so a negative pitch is kept.
            if (pitch == 0f) pitch = 45f;
            if (distance <= 0f) distance = 32f;
            if (smoothSpeed <= 0f) smoothSpeed = 5f;
            if (zoomSpeed <= 0f) zoomSpeed = 10f;
            if (minFOV <= 0f) minFOV = 35f;
            if (maxFOV <= 0f) maxFOV = 45f;

            cameraComponent.orthographic = false;
            cameraComponent.nearClipPlane = 0.1f;
            cameraComponent.farClipPlane = 500f;
            cameraComponent.fieldOfView = Mathf.Clamp((minFOV + maxFOV) * 0.5f, minFOV, maxFOV);
            transform.rotation = Quaternion.Euler(pitch, yaw, roll);

            if (target != null)
                SnapNow();
            else
                hasSnapped = false;
        }

        void LateUpdate()
        {
            if (!cameraComponent) return;

            transform.rotation = Quaternion.Euler(pitch, yaw, roll);

            if (target != null)
            {
                if (!hasSnapped)
                {
                    SnapNow();
                }
                else
                {
                    // With pitch 45, yaw 0 and distance 32, the camera sits about 22.6 units above
                    // the target and 22.6 units back along -z.
                    Vector3 desiredPos = target.position - transform.forward * distance;
                    // Covers smoothSpeed * deltaTime of the remaining gap per frame, for example 5
                    // * 0.016 = 8%; Lerp clamps its factor, so a factor of 1 or more lands exactly
                    // on the spot.
                    transform.position = Vector3.Lerp(transform.position, desiredPos, smoothSpeed * Time.deltaTime);
                }
            }

            if (Mouse.current != null)
            {
                float scroll = Mouse.current.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    // Positive scroll lowers the FOV to zoom in; with zoomSpeed 10, one unit of
                    // scroll moves it 1 degree, kept within minFOV..maxFOV.
                    cameraComponent.fieldOfView = Mathf.Clamp(
                        cameraComponent.fieldOfView - scroll * (zoomSpeed * 0.1f),
                        minFOV, maxFOV);
                }
            }
        }

        public void SnapNow()
        {
            if (target == null) return;
            Vector3 desiredPos = target.position - transform.forward * distance;
            transform.position = desiredPos;
            hasSnapped = true;
        }

        public void SetTarget(Transform targetTransform)
        {
            target = targetTransform;
            hasSnapped = false;
        }
    }
}
