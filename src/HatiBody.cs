/*
 * Keeps one shared copy of the wolf prefab's collision capsule and works out its world endpoints
 * for overlap checks. Configure makes the prefab capsule slimmer. Capture records the current
 * prefab capsule's shape into static fields. CapsuleAt reads those fields, falling back to the
 * built-in defaults until Capture has run. Calling Capture after Configure records the slimmed
 * shape.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiBody
    {
        private static Vector3 center = new Vector3(0, .6f, 0);
        private static float radius = .4f;
        private static float height = 1.6f;
        private static int direction = 2;

        internal static void Configure(GameObject prefab)
        {
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
            if (capsule == null) return;
            Vector3 axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
            // The capsule's lower end on its axis before resizing; the center is moved below so
            // this end stays in place.
            float lower = Vector3.Dot(capsule.center, axis) - capsule.height * .5f;
            float middle = Vector3.Dot(capsule.center, axis);
            capsule.radius = .3f;
            capsule.height = .95f;
            // Example along the up axis: center 0.6 and height 1.6 give a lower end of -0.2. With
            // height 0.95 the center moves to -0.2 + 0.475 = 0.275, a shift of -0.325.
            capsule.center += axis * (lower + capsule.height * .5f - middle);
        }

        internal static void Capture(GameObject prefab)
        {
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
            if (capsule == null) return;
            center = capsule.center;
            radius = capsule.radius;
            height = capsule.height;
            direction = capsule.direction;
        }

        internal static void CapsuleAt(Vector3 foot, Quaternion rotation, out Vector3 a, out Vector3 b, out float width)
        {
            // Defaults to twice the recorded size.
            CapsuleAt(foot, rotation, 2f, out a, out b, out width);
        }

        internal static void CapsuleAt(Vector3 foot, Quaternion rotation, float scale, out Vector3 a, out Vector3 b, out float width)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            Vector3 c = foot + rotation * (center * scale);
            // The endpoints are the centers of the end spheres, half the height minus the radius
            // away from the middle. With the defaults and scale 2, the center sits 1.2 above the
            // foot, the endpoints lie 0.8 either way along forward, and the width is 0.8 + 0.12 =
            // 0.92.
            Vector3 offset = rotation * axis * (Mathf.Max(0, height * .5f - radius) * scale);
            a = c - offset;
            b = c + offset;
            // Scales under 2 add 0.06 of padding, and scales of 2 or more add 0.12.
            width = radius * scale + (scale < 2f ? .06f : .12f);
        }
    }
}
