// A stand-in for the game engine's physics (not the engine itself): rays against box colliders.
namespace UnityEngine
{
    public class Collider : Component
    {
    }

    // A box around its transform: its centre and size in the transform's own frame.
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        // The nearest box within the distance whose object's layer is in the mask.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            bool any = false;
            Vector3 d = direction.normalized;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Quaternion back = Quaternion.Inverse(box.transform.rotation);
                Vector3 o = back * (origin - box.transform.position) - box.center, v = back * d;
                float distance, axisSign;
                int axis;
                if (!Enter(o, v, box.size * 0.5f, out distance, out axis, out axisSign)) continue;
                if (distance > maxDistance || (any && distance >= hitInfo.distance)) continue;
                Vector3 n = new Vector3(axis == 0 ? axisSign : 0f, axis == 1 ? axisSign : 0f, axis == 2 ? axisSign : 0f);
                hitInfo = new RaycastHit { point = origin + d * distance, normal = box.transform.rotation * n, distance = distance };
                any = true;
            }
            return any;
        }

        // Slabs: where a ray from o along v first enters the box of half-size h about the origin, and through
        // which face. A ray that starts inside does not enter.
        private static bool Enter(Vector3 o, Vector3 v, Vector3 h, out float distance, out int axis, out float sign)
        {
            float near = float.MinValue, far = float.MaxValue;
            distance = 0f; axis = 0; sign = 0f;
            float[] os = { o.x, o.y, o.z }, vs = { v.x, v.y, v.z }, hs = { h.x, h.y, h.z };
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(vs[i]) < 1e-9f)
                {
                    if (os[i] < -hs[i] || os[i] > hs[i]) return false;
                    continue;
                }
                float a = (-hs[i] - os[i]) / vs[i], b = (hs[i] - os[i]) / vs[i];
                float s = -1f;
                if (a > b) { float t = a; a = b; b = t; s = 1f; }
                if (a > near) { near = a; axis = i; sign = s; }
                if (b < far) far = b;
            }
            if (near > far || near < 0f) return false;
            distance = near;
            return true;
        }
    }
}
