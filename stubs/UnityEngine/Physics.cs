// Stand-in for the Unity engine: LayerMask, Physics.Raycast (a real ray test against sphere colliders) and RaycastHit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // Invented fixed layer table.
        static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            { "character", 9 }, { "piece", 10 }, { "terrain", 11 }, { "item", 12 }, { "static_solid", 15 },
            { "Default_small", 16 }, { "piece_nonsolid", 17 }, { "character_net", 18 }, { "vehicle", 28 },
        };


        public static int NameToLayer(string layerName) => layerName != null && s_layers.TryGetValue(layerName, out var l) ? l : -1;
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames != null) foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
    }

    public static class Physics
    {

        // layerMask is ignored: every enabled SphereCollider on an active GameObject is tested.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return false;
            float best = float.PositiveInfinity;
            foreach (var o in Object.LiveSnapshot())
            {
                if (!(o is SphereCollider s) || !s.enabled || s.gameObject == null || !s.gameObject.activeInHierarchy) continue;
                var t = s.transform;
                Vector3 c = t.TransformPoint(s.center);
                var sc = t.localScale;
                float r = s.radius * Math.Max(Math.Abs(sc.x), Math.Max(Math.Abs(sc.y), Math.Abs(sc.z)));
                Vector3 oc = origin - c;
                float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - r * r;
                if (cc <= 0f) continue; // the ray starts inside: no hit, like Unity
                float disc = b * b - cc;
                if (disc < 0f) continue;
                float dist = -b - (float)Math.Sqrt(disc);
                if (dist < 0f || dist > maxDistance || dist >= best) continue;
                best = dist;
                // Only the collider is filled in. Unity's RaycastHit also reports point, normal
                // and distance, which this stub's RaycastHit lacks.
                hitInfo = new RaycastHit { collider = s };
            }
            return best < float.PositiveInfinity;
        }
    }
}
