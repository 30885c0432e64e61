/*
 * Spawns short-lived line, arrow, cone, arc, quad and point-cloud objects for visual diagnostics,
 * each with a SelfDestruct component that removes it after a set number of seconds. Lines and
 * arrows all go through Polyline, which gives a LineRenderer the lazily built shared material.
 * Quads use materials cached per colour, while point clouds bake their quads into one
 * vertex-coloured mesh. Every spawned object goes into one shared list, and Prune trims that list
 * after each spawn so that no more than 240 objects are kept.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ThrowAssist
{
    /// <summary>Throwaway world-space debug geometry (diagnostic build).
    /// LineRenderers with tiny constant width: the scene is metres, so ~1cm
    /// lines read at any distance. Everything self-destructs after its life.</summary>
    public static class DebugDraw
    {
        const float Width = 0.012f;

        static Material _mat;
        /// <summary>
        /// Built on first use and built again if Unity has destroyed it; it tries Sprites/Default
        /// and falls back to Particles/Additive.
        /// </summary>
        static Material Mat
        {
            get
            {
                if (_mat == null)
                {
                    Shader sh = Shader.Find("Sprites/Default");
                    if (sh == null) sh = Shader.Find("Particles/Additive");
                    _mat = new Material(sh) { renderQueue = 4000 };
                }
                return _mat;
            }
        }

        /// <summary>
        /// Spawn order is kept so that Prune can destroy the oldest objects first.
        /// </summary>
        static readonly List<GameObject> Live = new List<GameObject>();
        /// <summary>
        /// Keyed by the colour packed into RGBA bytes, so colours that round to the same bytes
        /// share one material.
        /// </summary>
        static readonly Dictionary<int, Material> Tinted = new Dictionary<int, Material>();

        public static void Line(Vector3 from, Vector3 to, Color color, float seconds)
        {
            // A single line is a two-point polyline, so every call to Line adds one object to the
            // pruned list.
            Polyline(new Vector3[] { from, to }, color, seconds);
        }

        public static void Polyline(Vector3[] points, Color color, float seconds)
        {
            // Fewer than two points cannot form a line, so nothing is spawned.
            if (points == null || points.Length < 2) return;
            GameObject go = new GameObject("ThrowAssist_DebugLine");
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = Mat;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.SetVertexCount(points.Length);
            for (int i = 0; i < points.Length; i++) lr.SetPosition(i, points[i]);
            lr.SetWidth(Width, Width);
            lr.SetColors(color, color);
            go.AddComponent<SelfDestruct>().Seconds = seconds;
            Live.Add(go);
            Prune();
        }

        /// <summary>Wire cone: rings out to `length` ahead, radius = dist * tan(half).</summary>
        public static void Cone(Vector3 origin, Vector3 dir, float halfAngleDeg, float length, Color color, float seconds, int segments = 24)
        {
            // A near-zero direction has no axis, so nothing is drawn.
            if (dir.sqrMagnitude < 1e-6f) return;
            dir = dir.normalized;
            Vector3 a = Vector3.Cross(dir, Vector3.up);
            // When dir is parallel to up the first cross product is zero, so forward supplies the
            // perpendicular axis instead.
            if (a.sqrMagnitude < 1e-6f) a = Vector3.Cross(dir, Vector3.forward);
            a = a.normalized;
            Vector3 b = Vector3.Cross(a, dir).normalized;
            // The angle is clamped to 89 degrees so the tangent stays finite.
            float t = Mathf.Tan(Mathf.Clamp(halfAngleDeg, 0f, 89f) * Mathf.Deg2Rad);

            // Three rings spaced evenly up to the full length.
            int rings = 3;
            for (int r = 1; r <= rings; r++)
            {
                // Example: with length 3 and a half angle of 30 degrees, rings sit at 1, 2 and 3 m
                // with radii of about 0.58, 1.15 and 1.73 m.
                float d = length * r / rings;
                float ring = d * t;
                Vector3 c = origin + dir * d;
                // One point more than the segment count repeats the first point and closes the
                // ring.
                Vector3[] pts = new Vector3[segments + 1];
                for (int i = 0; i <= segments; i++)
                {
                    float ang = (float)i / segments * Mathf.PI * 2f;
                    pts[i] = c + (a * Mathf.Cos(ang) + b * Mathf.Sin(ang)) * ring;
                }
                Polyline(pts, color, seconds);
            }
        }

        /// <summary>Arrow shaft plus a two-line head at the end.</summary>
        public static void Arrow(Vector3 from, Vector3 to, Color color, float seconds)
        {
            Line(from, to, color, seconds);
            Head(from, to, color, seconds);
        }

        /// <summary>Point-to-point path with a head on the final segment.</summary>
        public static void ArrowPath(List<Vector3> points, Color color, float seconds)
        {
            if (points == null || points.Count < 2) return;
            Polyline(points.ToArray(), color, seconds);
            // The head follows the direction of the last segment only.
            Head(points[points.Count - 2], points[points.Count - 1], color, seconds);
        }

        static void Head(Vector3 from, Vector3 to, Color color, float seconds)
        {
            Vector3 d = to - from;
            if (d.sqrMagnitude < 1e-6f) return;
            d.Normalize();
            Vector3 side = Vector3.Cross(d, Vector3.up);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(d, Vector3.forward);
            side = side.normalized;
            // Each barb reaches 0.12 m back along the shaft and 0.06 m to the side.
            float h = 0.12f;
            Line(to, to - d * h + side * h * 0.5f, color, seconds);
            Line(to, to - d * h - side * h * 0.5f, color, seconds);
        }

        /// <summary>Analytic ballistic arc (powered force throw).</summary>
        public static void Arc(Vector3 origin, Vector3 launch, float flightTime, Color color, float seconds, int steps = 16)
        {
            if (flightTime <= 0f) return;
            Vector3[] pts = new Vector3[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                float t = flightTime * i / steps;
                // Constant-gravity position at time t; with 16 steps the arc holds 17 points, from
                // launch to flightTime.
                pts[i] = origin + launch * t + 0.5f * Physics.gravity * t * t;
            }
            Polyline(pts, color, seconds);
        }

        /// <summary>Small tinted quad lying on a surface, facing out along its
        /// normal.</summary>
        public static void Quad(Vector3 at, Vector3 normal, float size, Color color, float seconds)
        {
            if (normal.sqrMagnitude < 1e-6f) normal = Vector3.up;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "ThrowAssist_DebugQuad";
            Collider c = go.GetComponent<Collider>();
            if (c != null) Object.Destroy(c);
            // Lifted 5 mm off the surface so that it does not share the surface's depth.
            go.transform.position = at + normal.normalized * 0.005f;
            // Points the quad's local +Z into the surface, so its front face, which looks along
            // local -Z, faces out along the normal.
            go.transform.rotation = Quaternion.LookRotation(-normal.normalized);
            go.transform.localScale = new Vector3(size, size, size);
            Renderer r = go.GetComponent<Renderer>();
            r.sharedMaterial = TintedMat(color);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.AddComponent<SelfDestruct>().Seconds = seconds;
            Live.Add(go);
            Prune();
        }

        static Material TintedMat(Color color)
        {
            Color32 c32 = color;
            int key = (c32.r << 24) | (c32.g << 16) | (c32.b << 8) | c32.a;
            Material m;
            // The extra null test rebuilds a cached material that Unity has destroyed.
            if (Tinted.TryGetValue(key, out m) && m != null) return m;
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Particles/Additive");
            m = new Material(sh) { renderQueue = 4000 };
            m.color = color;
            Tinted[key] = m;
            return m;
        }

        /// <summary>One mesh of small quads at the given surface points, each
        /// with its own vertex colour (white when colors is null or short).
        /// normals give each quad the face of the surface it rests on; a null or
        /// short normals list falls back to facing up.</summary>
        public static void Points(Transform parent, List<Vector3> worldPoints, List<Vector3> normals, List<Color> colors, float size, float seconds)
        {
            if (worldPoints == null || worldPoints.Count == 0) return;
            GameObject go = new GameObject("ThrowAssist_DebugPoints");
            // Parented without keeping world position, so the vertices below are converted into
            // the parent's local space and the cloud then follows the parent.
            if (parent != null) go.transform.SetParent(parent, false);
            int n = worldPoints.Count;
            Vector3[] verts = new Vector3[n * 4];
            Color[] cols = new Color[n * 4];
            int[] tris = new int[n * 6];
            float h = size * 0.5f;
            for (int i = 0; i < n; i++)
            {
                // Quad in the surface plane: tangents from the normal.
                Vector3 nrm = (normals != null && i < normals.Count) ? normals[i] : Vector3.up;
                if (nrm.sqrMagnitude < 1e-6f) nrm = Vector3.up;
                nrm.Normalize();
                // Example: a normal pointing straight up makes this cross product zero, so forward
                // is used, which gives right as r and forward as u.
                Vector3 r = Vector3.Cross(nrm, Vector3.up);
                if (r.sqrMagnitude < 1e-6f) r = Vector3.Cross(nrm, Vector3.forward);
                r = r.normalized * h;
                Vector3 u = Vector3.Cross(r.normalized, nrm).normalized * h;
                // Raised 4 mm along the normal so that each quad sits just off its surface.
                Vector3 at = worldPoints[i] + nrm * 0.004f;
                Vector3 lc = parent != null ? parent.InverseTransformPoint(at) : at;
                Vector3 lr = parent != null ? parent.InverseTransformVector(r) : r;
                Vector3 lu = parent != null ? parent.InverseTransformVector(u) : u;
                int vi = i * 4;
                verts[vi + 0] = lc - lr - lu;
                verts[vi + 1] = lc + lr - lu;
                verts[vi + 2] = lc + lr + lu;
                verts[vi + 3] = lc - lr + lu;
                Color col = (colors != null && i < colors.Count) ? colors[i] : Color.white;
                cols[vi + 0] = col;
                cols[vi + 1] = col;
                cols[vi + 2] = col;
                cols[vi + 3] = col;
                int ti = i * 6;
                // The two triangles share vertices 0 and 2 and cover the quad in the same winding
                // order.
                tris[ti + 0] = vi + 0; tris[ti + 1] = vi + 2; tris[ti + 2] = vi + 1;
                tris[ti + 3] = vi + 0; tris[ti + 4] = vi + 3; tris[ti + 5] = vi + 2;
            }
            Mesh mesh = new Mesh();
            mesh.vertices = verts;
            mesh.colors = cols;
            mesh.triangles = tris;
            // The bounds are needed once the vertices are set so that the mesh is culled
            // correctly.
            mesh.RecalculateBounds();
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.mesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            SelfDestruct sd = go.AddComponent<SelfDestruct>();
            sd.Seconds = seconds;
            // The mesh is handed to SelfDestruct, which frees it when the object goes.
            sd.Mesh = mesh;
            Live.Add(go);
            Prune();
        }

        /// <summary>World-space cross-hair marker at a point.</summary>
        public static void Cross(Vector3 at, float size, Color color, float seconds)
        {
            Line(at - Vector3.right * size, at + Vector3.right * size, color, seconds);
            Line(at - Vector3.up * size, at + Vector3.up * size, color, seconds);
            Line(at - Vector3.forward * size, at + Vector3.forward * size, color, seconds);
        }

        class SelfDestruct : MonoBehaviour
        {
            public float Seconds = 3f;
            /// <summary>A mesh made for this drawing. Destroying the object does not free it.</summary>
            public Mesh Mesh;
            float _born;
            void Awake() { _born = Time.time; }
            void Update()
            {
                // Lifetime is measured from Awake, so it starts when the component is added.
                if (Time.time - _born >= Seconds) Destroy(gameObject);
            }
            // Runs for the lifetime's end and for Prune alike.
            void OnDestroy() { if (Mesh != null) Destroy(Mesh); }
        }

        static void Prune()
        {
            for (int i = Live.Count - 1; i >= 0; i--) if (Live[i] == null) Live.RemoveAt(i);
            // Once more than 240 objects are live, the oldest are destroyed until 240 remain; a
            // Cross call alone adds three.
            while (Live.Count > 240)
            {
                if (Live[0] != null) Object.Destroy(Live[0]);
                Live.RemoveAt(0);
            }
        }
    }
}
