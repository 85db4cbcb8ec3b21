// Stand-in for the Unity engine: Transform and the built-in components (Renderer, colliders, Rigidbody, Light, AudioSource, Animator, Camera).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform ue_parent;
        internal List<Transform> ue_children = new List<Transform>();
        Vector3 ue_position;
        Quaternion ue_rotation = Quaternion.identity;
        Vector3 ue_scale = Vector3.one;

        internal Transform() { }

        /// <summary>
        /// position is stored as given and never combined with the parent's, unlike Unity, where it
        /// is world space derived from all parents.
        /// </summary>
        public Vector3 position { get => ue_position; set => ue_position = value; }
        public Quaternion rotation { get => ue_rotation; set => ue_rotation = value; }
        public Vector3 localScale { get => ue_scale; set => ue_scale = value; }
        public Vector3 forward => ue_rotation * Vector3.forward;


        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.ue_children) if (!c.ue_destroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// worldPositionStays is ignored: positions are not parent-relative here, so reparenting
        /// never moves the object, whereas Unity with false keeps local values and shifts the world
        /// position.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p) p = null; // a destroyed parent counts as none
            if ((object)p == ue_parent) return;
            if (p != null && p.IsChildOf(this)) return;
            ue_parent?.ue_children.Remove(this);
            ue_parent = p;
            p?.ue_children.Add(this);
            if (ue_gameObject != null) GameObject.AwakeTree(ue_gameObject);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; (object)t != null; t = t.ue_parent) if ((object)t == p) return true;
            return false;
        }

        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - ue_position;
            if (d.sqrMagnitude > 1e-12f) ue_rotation = Quaternion.LookRotation(d);
        }
        /// <summary>
        /// Uses only this transform's rotation and scale, not those of its parents as Unity does.
        /// </summary>
        public Vector3 TransformVector(Vector3 v) => ue_rotation * Vector3.Scale(v, ue_scale);
        public Vector3 TransformPoint(Vector3 p) => ue_position + TransformVector(p);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { ue_position = position; ue_rotation = rotation; }
    }

    public class Renderer : Component
    {
        public bool forceRenderingOff { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class Rigidbody : Component
    {
        public RigidbodyConstraints constraints { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public class Light : Behaviour { }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public class Animator : Behaviour
    {
        List<AnimatorControllerParameter> ue_parameters = new List<AnimatorControllerParameter>();
        Dictionary<int, float> ue_floats = new Dictionary<int, float>();

        public bool applyRootMotion { get; set; } = true;
        public bool fireEvents { get; set; } = true;
        public AnimatorControllerParameter[] parameters => ue_parameters.ToArray();

        public void AddParameter(string name, AnimatorControllerParameterType type)
            => ue_parameters.Add(new AnimatorControllerParameter { name = name, type = type });

        public void SetFloat(int id, float value) => ue_floats[id] = value;

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        protected override void OnCloned(Object original)
        {
            ue_parameters = new List<AnimatorControllerParameter>();
            foreach (var p in ((Animator)original).ue_parameters) ue_parameters.Add(new AnimatorControllerParameter { name = p.name, type = p.type });
            ue_floats = new Dictionary<int, float>(ue_floats);
        }
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Does nothing, unlike Unity, which renders the camera's view into its target.
        /// </summary>
        public void Render() { }
    }
}
