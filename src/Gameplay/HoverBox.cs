using UnityEngine;

namespace PigRiding.Gameplay
{
    /// <summary>
    /// A cheap ray test against a box kept in the owner's local space. The ray is taken into
    /// that space for the test.
    /// </summary>
    internal sealed class HoverBox
    {
        public readonly GameObject Target;
        public readonly Transform Frame;
        public readonly Bounds Box;

        public HoverBox(GameObject target, Transform frame, Bounds box)
        {
            Target = target;
            Frame = frame;
            Box = box;
        }

        /// <summary>Hit distance of a world ray in world units; -1 on a miss.</summary>
        public float Hit(Ray world)
        {
            // Destroyed or hidden items never count as hovered.
            if (Target == null || Frame == null || !Target.activeInHierarchy) return -1f;

            Matrix4x4 w2l = Frame.worldToLocalMatrix;
            Vector3 dir = w2l.MultiplyVector(world.direction);
            float dirScale = dir.magnitude;
            // A zero-scaled frame collapses the direction, leaving nothing to divide by.
            if (dirScale < 1e-6f) return -1f;

            Ray local = new Ray(w2l.MultiplyPoint3x4(world.origin), dir);
            // Ray normalizes its direction, so dist is in local units; dividing by dirScale turns
            // it back into world units. With a frame scaled by 2, dirScale is 0.5 and a local 3
            // becomes 6.
            return Box.IntersectRay(local, out float dist) ? dist / dirScale : -1f;
        }
    }
}
