using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using JigglePhysics;
using ModelReplacement;
using UnityEngine;

namespace ModelReplacement
{
    // Cloth/hair collision for the WuWa models: body capsules (mesh-fitted from a file or
    // built from the bone lengths) that the jiggle bones of the WuWa_* rigs are pushed out of.
    internal sealed class WuWaCapsule
    {
        /// <summary>
        /// The capsule axis runs from A.TransformPoint(LocalA) to B.TransformPoint(LocalB). The
        /// radius goes linearly from RadiusA to RadiusB along it, in model units, and is scaled by
        /// the root's world scale when used.
        /// </summary>
        public Transform A, B;
        public Vector3 LocalA, LocalB;
        public float RadiusA, RadiusB;
        public string Kind = "";
        // world-space cache, refreshed once per frame
        public Vector3 WorldA, WorldB;
        /// <summary>
        /// -1 matches no frame, so the first Refresh always computes the world points.
        /// </summary>
        public int Frame = -1;

        /// <summary>
        /// Many particles test the same capsule each frame, but the two TransformPoint calls happen
        /// once per frame. Returns false if a bone was destroyed, and the capsule is then skipped.
        /// </summary>
        public bool Refresh(int frame)
        {
            if (Frame == frame) return true;
            if (A == null || B == null) return false;
            WorldA = A.TransformPoint(LocalA);
            WorldB = B.TransformPoint(LocalB);
            Frame = frame;
            return true;
        }
    }

    // The capsule set shared by every rig of one model, plus what is needed to push particles.
    internal sealed class WuWaCapsuleSet
    {
        public WuWaCapsule[] Capsules;
        public Transform ModelRoot;              // the replacement model's root
        public bool Cloth;                       // rig uses a Cloth preset
        /// <summary>
        /// Each array is indexed like Capsules.
        /// </summary>
        public Dictionary<Transform, float[]> BoneFactor = new Dictionary<Transform, float[]>();  // per capsule: 1 = full, 0 = off
        public float[] Ones;                     // array shared by bone factors that are all 1
    }

    // Replaces JiggleBone.CollisionPass for rigs that have a capsule set: the particle is
    // pushed out of the body capsules, twice at its own position and once more at the
    // midpoint between it and its parent's working position.
    [HarmonyPatch(typeof(JiggleBone), "CollisionPass")]
    internal static class JiggleCollisionPatch
    {
        /// <summary>
        /// Keyed by the identity of the rig's collider list, not its contents. The entry goes away
        /// with the list, so destroyed models leave nothing behind.
        /// </summary>
        internal static readonly ConditionalWeakTable<List<Collider>, WuWaCapsuleSet> Sets =
            new ConditionalWeakTable<List<Collider>, WuWaCapsuleSet>();

        /// <summary>
        /// Reads the parent bone's private workingPosition, which the midpoint pass needs.
        /// </summary>
        private static readonly AccessTools.FieldRef<JiggleBone, Vector3> WorkingPos =
            AccessTools.FieldRefAccess<JiggleBone, Vector3>("workingPosition");
        internal static int Pushes;   // every capsule push (test counter)

        // Radius scale per capsule kind; cloth rigs and head capsules get their extra multipliers.
        internal static float KindScale(string kind, bool cloth)
        {
            float scale = Plugin.BodyColliderScale.Value;
            if (cloth) scale *= Plugin.ClothColliderScale.Value;
            return kind == "head" ? scale * Plugin.HeadColliderScale.Value : scale;
        }

        // Resolve one point against one capsule; returns the world-space move (zero if no overlap).
        private static Vector3 Push(WuWaCapsule c, Vector3 q, float r, float radiusScale, float gain)
        {
            Vector3 a = c.WorldA;
            Vector3 ab = c.WorldB - a;
            // The Max keeps a zero-length axis from dividing by zero; t is then 0 and the capsule
            // acts as a sphere.
            float t = Mathf.Clamp01(Vector3.Dot(q - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-8f));
            Vector3 outward = q - (a + ab * t);
            float dist = outward.magnitude;
            float radius = Mathf.Lerp(c.RadiusA, c.RadiusB, t) * radiusScale + r;
            // A point exactly on the axis has no outward direction and is left where it is.
            if (dist >= radius || dist < 1e-6f) return Vector3.zero;
            Pushes++;
            // Puts the point on the surface when gain is 1. Example: radius 0.10, dist 0.06 moves
            // it 0.04 outward.
            return outward * ((radius - dist) / dist * gain);
        }

        /// <summary>
        /// Returning true runs the original CollisionPass; returning false skips it.
        /// </summary>
        private static bool Prefix(JiggleBone __instance, JiggleSettingsBase jiggleSettings,
            List<Collider> colliders, ref Vector3 ___workingPosition, float ___normalizedIndex)
        {
            if (colliders == null || !Sets.TryGetValue(colliders, out WuWaCapsuleSet set)) return true;  // vanilla path for everything else
            // With no root or no parent, the bone gets no collision at all, vanilla or capsule.
            if (set.ModelRoot == null || __instance.parent == null) return false;

            // Per-bone capsule factors from the rest pose; bones without an entry use full collision.
            Transform source = __instance.transform != null ? __instance.transform : __instance.parent.transform;
            if (source == null || !set.BoneFactor.TryGetValue(source, out float[] bw)) bw = set.Ones;

            int frame = Time.frameCount;
            // Only the vertical world scale is used for every radius.
            float rootScale = set.ModelRoot.lossyScale.y;
            float radius = jiggleSettings.GetRadius(___normalizedIndex) * rootScale * Plugin.ParticleRadiusMultiplier.Value;
            var caps = set.Capsules;
            Vector3 pos = ___workingPosition;

            // Two passes of the particle against every capsule.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < caps.Length; i++)
                {
                    var c = caps[i];
                    // 0.05 is the same cutoff Setup counts as "off".
                    if (bw[i] <= 0.05f || !c.Refresh(frame)) continue;
                    pos += Push(c, pos, radius, rootScale * KindScale(c.Kind, set.Cloth) * bw[i], 1f);
                }

            // Then the midpoint between the parent's working position and the particle, with double gain.
            if (__instance.parent.parent != null)
            {
                Vector3 pd = WorkingPos(__instance.parent);
                for (int i = 0; i < caps.Length; i++)
                {
                    var c = caps[i];
                    if (bw[i] <= 0.05f || !c.Refresh(frame)) continue;
                    // Catches a segment that passes through a thin capsule while both of its ends
                    // are outside. Moving the particle by d moves the midpoint by d/2, so gain 2
                    // brings the midpoint onto the surface.
                    pos += Push(c, (pd + pos) * 0.5f, radius, rootScale * KindScale(c.Kind, set.Cloth) * bw[i], 2f);
                }
            }
            ___workingPosition = pos;
            return false;
        }
    }

    public static class WuWaColliders
    {
        // Capsule kinds used by cloth rigs; hair rigs use every capsule.
        private static readonly HashSet<string> ClothKinds = new HashSet<string> { "leg", "foot", "hip", "body" };
        private const string PresetPrefix = "WuWa_";

        /// <summary>
        /// Runs once per built model. It does nothing when the model is null or EnableBodyColliders
        /// is off.
        /// </summary>
        public static void Setup(GameObject model)
        {
            if (model == null || !Plugin.EnableColliders.Value) return;

            var bones = new Dictionary<string, Transform>();
            // If bone names repeat, the first transform found with that name is used.
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;

            // Mesh-fitted capsules from colliders/<id>.txt; the procedural capsules are only
            // the fallback when that file is missing or has no usable line.
            string id = model.name;
            int paren = id.IndexOf('(');
            if (paren > 0) id = id.Substring(0, paren);                 // "name(Clone)" -> "name"
            var capsules = LoadFitted(id, bones, out bool fitted);
            if (!fitted) capsules = Procedural(model.transform, bones);

            // Cloth rigs get only the leg/foot/hip/body capsules. Hair rigs get all of them, arm
            // and head included.
            var clothCaps = new List<WuWaCapsule>();
            foreach (var c in capsules)
                if (ClothKinds.Contains(c.Kind)) clothCaps.Add(c);
            var clothArray = clothCaps.ToArray();
            var hairArray = capsules.ToArray();

            // One disabled dummy collider per model; the rig's collider list is the key the
            // patch above uses to find the capsule set.
            var dummyGo = new GameObject("WuWaJiggleDummyCollider");
            dummyGo.transform.SetParent(model.transform, false);
            var dummyCol = dummyGo.AddComponent<SphereCollider>();
            dummyCol.isTrigger = true;
            dummyCol.radius = 0.0001f;
            dummyCol.center = new Vector3(0f, -10000f, 0f);
            dummyCol.enabled = false;

            int clothRigs = 0, hairRigs = 0;
            int shrunkBones = 0, freeBones = 0;
            foreach (var rig in model.GetComponentsInChildren<JiggleRigBuilder>(true))
            {
                var preset = rig.jiggleSettings;
                if (preset == null || !preset.name.StartsWith(PresetPrefix)) continue;   // other presets keep vanilla collision
                // A preset whose name contains both "Cloth" and "Hair" counts as cloth.
                bool cloth = preset.name.Contains("Cloth");
                if (!cloth && !preset.name.Contains("Hair")) continue;
                WuWaCapsule[] caps = cloth ? clothArray : hairArray;
                // A rig with no capsules keeps its own colliders and the vanilla collision.
                if (caps.Length == 0) continue;

                // Each rig gets its own bone factors. The capsule objects are shared, so their
                // per-frame cache is shared too.
                var set = new WuWaCapsuleSet { Capsules = caps, ModelRoot = model.transform, Cloth = cloth };
                set.Ones = new float[caps.Length];
                for (int i = 0; i < caps.Length; i++) set.Ones[i] = 1f;
                RestFactors(set, rig, preset);
                foreach (var arr in set.BoneFactor.Values)
                    foreach (var f in arr)
                    {
                        if (f <= 0.05f) freeBones++;
                        else if (f < 0.999f) shrunkBones++;
                    }
                // This drops the rig's own colliders. The patch finds the set only through this
                // exact list instance.
                rig.colliders = new List<Collider> { dummyCol };
                JiggleCollisionPatch.Sets.Add(rig.colliders, set);
                if (cloth) clothRigs++; else hairRigs++;
            }

            Plugin.Log?.LogInfo($"[WuWa] {model.name}: {(fitted ? "mesh-fitted" : "procedural")} " +
                $"capsules, {clothArray.Length} for cloth / {hairArray.Length} for hair, " +
                $"{clothRigs} cloth / {hairRigs} hair rigs; rest-pose fit: {shrunkBones} capsule uses shrunk, {freeBones} off.");
        }

        // At the rig's rest pose, a bone that already lies inside a capsule (plus its own
        // radius) gets a reduced factor for that capsule (0 = off), so it is allowed as close
        // as it is at rest. Capsules with a missing bone are off.
        private static void RestFactors(WuWaCapsuleSet set, JiggleRigBuilder rig, JiggleSettingsBase setting)
        {
            Transform rootT = rig.GetRootTransform();
            if (rootT == null) return;
            float rootScale = set.ModelRoot.lossyScale.y;
            // One mid-chain particle radius (index 0.5) is used for every bone of the rig.
            float radius = setting.GetRadius(0.5f) * rootScale * Plugin.ParticleRadiusMultiplier.Value;

            int n = set.Capsules.Length;
            var surface = new (Vector3 A, Vector3 AB, float scale, bool ok)[n];
            for (int i = 0; i < n; i++)
            {
                var c = set.Capsules[i];
                if (c.A == null || c.B == null) { surface[i] = (Vector3.zero, Vector3.zero, 0f, false); continue; }
                Vector3 a = c.A.TransformPoint(c.LocalA);
                surface[i] = (a, c.B.TransformPoint(c.LocalB) - a, rootScale * JiggleCollisionPatch.KindScale(c.Kind, set.Cloth), true);
            }

            // The rig root gets no entry and therefore uses full collision.
            foreach (var tr in rootT.GetComponentsInChildren<Transform>(true))
            {
                if (tr == rootT) continue;
                var arr = new float[n];
                Vector3 p = tr.position;
                for (int i = 0; i < n; i++)
                {
                    arr[i] = 1f;
                    var (a, ab, s, ok) = surface[i];
                    if (!ok) { arr[i] = 0f; continue; }
                    float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-8f));
                    float dist = (p - (a + ab * t)).magnitude;
                    float radiusAt = Mathf.Lerp(set.Capsules[i].RadiusA, set.Capsules[i].RadiusB, t) * s;
                    if (radiusAt <= 1e-6f || dist >= radiusAt + radius) continue;          // bone not inside at rest
                    // Example: radiusAt 0.10, particle radius 0.02, dist 0.07 gives free 0.05 and
                    // factor 0.5. At runtime, 0.10 × 0.5 + 0.02 = 0.07, so the bone rests on the
                    // surface. A bone deeper than its own radius gets 0, which is off.
                    float free = dist - radius;
                    arr[i] = Mathf.Max(0f, free / radiusAt);
                }
                set.BoneFactor[tr] = arr;
            }
        }

        // --- data-fitted collider file ---------------------------------------
        // colliders/<id>.txt, one capsule per line, space-separated:
        //   kind  boneA  localA(xyz)  boneB  localB(xyz)  radiusA  radiusB
        // Lines starting with # and lines with unknown bones are skipped.
        private static List<WuWaCapsule> LoadFitted(string id, Dictionary<string, Transform> bones, out bool ok)
        {
            var list = new List<WuWaCapsule>();
            ok = false;
            // id is the model name without "(Clone)". Numbers are parsed with the invariant
            // culture, so the decimal separator is always '.'.
            string path = Path.Combine(WuWaCharacters.Dir, "colliders", id + ".txt");
            if (!File.Exists(path)) return list;
            var ci = CultureInfo.InvariantCulture;
            foreach (var raw in File.ReadAllLines(path))
            {
                var f = raw.Trim().Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                // A line needs exactly 11 fields. A commented line is skipped even when it has 11.
                if (f.Length != 11 || f[0].StartsWith("#")) continue;  // comment or malformed
                if (!bones.TryGetValue(f[1], out Transform a) || !bones.TryGetValue(f[5], out Transform b)) continue;
                float F(int r) => float.Parse(f[r], NumberStyles.Float, ci);
                list.Add(new WuWaCapsule
                {
                    Kind = f[0], A = a, B = b,
                    LocalA = new Vector3(F(2), F(3), F(4)),
                    LocalB = new Vector3(F(6), F(7), F(8)),
                    RadiusA = F(9), RadiusB = F(10),
                });
            }
            // A file with no usable line counts as missing, so the procedural capsules are used.
            ok = list.Count > 0;
            return list;
        }

        // ---------------------------------------------------------------------

        private static List<WuWaCapsule> Procedural(Transform root, Dictionary<string, Transform> bones)
        {
            var list = new List<WuWaCapsule>();
            Transform T(string n) => bones.TryGetValue(n, out Transform t) ? t : null;

            // Radius = fraction of the segment length, measured in model root space
            // (so every character uses its own size).
            void Cap(string kind, Transform a, Transform b, float frac,
                Transform refA = null, Transform refB = null)
            {
                if (a == null || b == null) return;
                // The axis runs between the two bone origins. The length is measured in root
                // space, so it does not depend on the root's scale. Example: thigh 0.45 × 0.16
                // gives radius 0.072.
                Vector3 la = root.InverseTransformPoint((refA ?? a).position), ra = root.InverseTransformPoint((refB ?? b).position);
                float r = (ra - la).magnitude * frac;
                list.Add(new WuWaCapsule { Kind = kind, A = a, B = b, LocalA = Vector3.zero, LocalB = Vector3.zero, RadiusA = r, RadiusB = r });
            }

            foreach (var side in new[] { "L", "R" })
            {
                Cap("leg", T("Bip001" + side + "Thigh"), T("Bip001" + side + "Calf"), Plugin.ThighRadius.Value);
                Cap("leg", T("Bip001" + side + "Calf"), T("Bip001" + side + "Foot"), Plugin.CalfRadius.Value);
                Cap("arm", T("Bip001" + side + "UpperArm"), T("Bip001" + side + "Forearm"), Plugin.ArmRadius.Value);
                Cap("arm", T("Bip001" + side + "Forearm"), T("Bip001" + side + "Hand"), Plugin.ArmRadius.Value * 0.85f);
            }
            // Hip: one capsule across both hip joints, its radius measured from the left thigh length.
            Cap("hip", T("Bip001LThigh"), T("Bip001RThigh"), Plugin.HipRadius.Value,
                refA: T("Bip001LThigh"), refB: T("Bip001LCalf"));
            Cap("body", T("Bip001Spine1"), T("Bip001Neck"), Plugin.TorsoRadius.Value);
            return list;
        }
    }
}
