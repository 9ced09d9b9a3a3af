// Stand-in for JigglePhysics (shipped with ModelReplacementAPI): a rig that drops its bones by a
// fixed gravity step each frame and runs CollisionPass on each. Not the real simulation.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JigglePhysics
{
    public class JiggleSettingsBase : ScriptableObject
    {
        internal float radius;
        /// <summary>
        /// This ignores the index, whereas JigglePhysics scales the radius by a curve along the
        /// chain.
        /// </summary>
        public float GetRadius(float normalizedIndex) => radius;
    }

    public class JiggleRigBuilder : MonoBehaviour
    {
        internal const float Gravity = 0.05f;
        internal Transform rootBone;
        public JiggleSettingsBase jiggleSettings;
        public List<Collider> colliders = new List<Collider>();

        public Transform GetRootTransform() => rootBone;

        // Every bone below the root, in hierarchy order, so a parent is stepped before its children.
        private void LateUpdate()
        {
            if (rootBone == null) return;
            var depth = new Dictionary<Transform, int> { [rootBone] = 0 };
            var chain = rootBone.GetComponentsInChildren<Transform>(true);
            foreach (var t in chain) if (t != rootBone) depth[t] = depth[t.parent] + 1;
            float length = Mathf.Max(1f, depth.Values.Max());
            var bones = new Dictionary<Transform, JiggleBone> { [rootBone] = new JiggleBone(rootBone, null, 0f) };
            foreach (var t in chain)
            {
                if (t == rootBone) continue;
                var bone = bones[t] = new JiggleBone(t, bones[t.parent], depth[t] / length);
                bone.Step(this);
            }
        }
    }

    public class JiggleBone
    {
        public Transform transform;
        public JiggleBone parent;
        private Vector3 workingPosition;
        private float normalizedIndex;

        internal JiggleBone(Transform transform, JiggleBone parent, float normalizedIndex)
        {
            this.transform = transform;
            this.parent = parent;
            this.normalizedIndex = normalizedIndex;
            workingPosition = transform.position;
        }

        internal void Step(JiggleRigBuilder rig)
        {
            workingPosition = transform.position - new Vector3(0f, JiggleRigBuilder.Gravity, 0f);
            CollisionPass(rig.jiggleSettings, rig.colliders);
            transform.position = workingPosition;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollisionPass(JiggleSettingsBase jiggleSettings, List<Collider> colliders) { }
    }
}
