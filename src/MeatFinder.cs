/*
 * Picks an aim point on one Sosig limb where a melee hit would not be stopped by a wearable.
 * TryFindSoftSpot builds a square of parallel rays facing the limb's bounds centre from the origin
 * side, and keeps only the nearest hit on that limb for each ray. CanPenetrate then marks each hit
 * as passable or blocked. Patches groups the passable cells, and Centre averages the hit points of
 * the largest group that meets minCells. ResolveMask and LimbBounds must both succeed first, or
 * nothing is cast.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace ThrowAssist
{
    /// <summary>
    /// Finds where a Sosig limb can be struck without being stopped by a wearable.
    ///
    /// A grid of rays is cast along the line from the origin to the centre of the limb's bounds. A cell counts
    /// as passable when its nearest hit on the limb can be penetrated. The largest connected patch of passable
    /// cells that reaches the requested size wins, and the average of its hit points is the aim point.
    /// </summary>
    public static class MeatFinder
    {
        /// <summary>
        /// Cells per side, so each search casts 10 × 10 = 100 rays.
        /// </summary>
        private const int   Grid      = 10;
        private const float Padding   = 0.04f;
        private const int   HitBuffer = 16;

        /// <summary>
        /// One buffer is shared by every cast and read before the next cast overwrites it. Hits
        /// past 16 on a single ray are dropped by RaycastNonAlloc.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[HitBuffer];

        private struct Cell
        {
            public bool    Hit;
            public bool    Through;
            public Vector3 Point;
            public Vector3 Normal;
        }

        public static bool TryFindSoftSpot(Sosig s, SosigLink link, Vector3 origin, int minCells, out Vector3 aim, out int cells)
        {
            aim   = Vector3.zero;
            cells = 0;
            if (s == null || link == null) return false;

            Bounds bounds;
            if (!LimbBounds(link, out bounds)) return false;

            Vector3 centre = bounds.center;
            Vector3 dir    = centre - origin;
            // An origin at the bounds centre gives no usable direction, so the search fails
            // instead of normalizing a zero vector.
            if (dir.sqrMagnitude < 0.0001f) return false;
            dir.Normalize();

            // Grid axes perpendicular to the blow.
            Vector3 right = Vector3.Cross(dir, Vector3.up);
            // When the blow is straight up or down, crossing with up gives zero, so forward is
            // used as the fallback axis.
            if (right.sqrMagnitude < 1e-06f) right = Vector3.Cross(dir, Vector3.forward);
            right.Normalize();
            Vector3 up = Vector3.Cross(right, dir).normalized;

            // The grid covers the whole bounds diagonal plus padding, and rays start a further
            // 0.25 behind it. For extents of magnitude 0.1: radius 0.14, span 0.28, cells 0.028
            // apart, depth 0.39, ray length 0.78.
            float radius = bounds.extents.magnitude + Padding;
            float span   = radius * 2f;
            float depth  = radius + 0.25f;

            int mask = ResolveMask();
            if (mask == 0) return false;

            var grid = new Cell[Grid, Grid];
            int through = 0;

            bool draw = Plugin.DebugDrawTargeting.Value;
            var drawPoints  = draw ? new List<Vector3>() : null;
            var drawNormals = draw ? new List<Vector3>() : null;
            var drawColors  = draw ? new List<Color>()   : null;

            for (int x = 0; x < Grid; x++)
            {
                for (int y = 0; y < Grid; y++)
                {
                    // Cell centres run from -0.45 to +0.45 of span. For example, x = 0 gives 0.05
                    // - 0.5.
                    float u = (x + 0.5f) / Grid - 0.5f;
                    float v = (y + 0.5f) / Grid - 0.5f;
                    Vector3 from = centre - dir * depth + right * (u * span) + up * (v * span);
                    // Triggers are included, so trigger colliders on the limb or its wearables can
                    // count as the nearest hit.
                    int count = Physics.RaycastNonAlloc(from, dir, Hits, depth * 2f, mask, QueryTriggerInteraction.Collide);

                    float   nearest    = float.MaxValue;
                    bool    hit        = false;
                    bool    penetrable = false;
                    Vector3 point      = Vector3.zero;
                    // A cell with no hit keeps -dir as its normal, which is only used for debug
                    // drawing.
                    Vector3 normal     = -dir;
                    for (int i = 0; i < count; i++)
                    {
                        var col = Hits[i].collider;
                        // RaycastNonAlloc results are not ordered, so the nearest limb hit is
                        // tracked by distance. Colliders on other limbs or the scene are skipped.
                        if (col == null || !BelongsToLimb(col, s, link) || Hits[i].distance >= nearest) continue;
                        nearest    = Hits[i].distance;
                        point      = Hits[i].point;
                        normal     = Hits[i].normal;
                        // Penetration is judged only for the nearest limb hit. A wearable farther
                        // along the ray does not change the cell through this collider.
                        penetrable = CanPenetrate(col, link, from, dir, depth * 2f);
                        hit        = true;
                    }

                    grid[x, y].Hit     = hit;
                    grid[x, y].Through = hit & penetrable;
                    grid[x, y].Point   = point;
                    grid[x, y].Normal  = normal;
                    if (grid[x, y].Through) through++;

                    if (hit & draw)
                    {
                        drawPoints.Add(point);
                        drawNormals.Add(normal);
                        // Green marks passable hits and red marks blocked ones.
                        drawColors.Add(penetrable ? new Color(0.15f, 1f, 0.3f, 0.6f) : new Color(1f, 0.2f, 0.15f, 0.6f));
                    }
                }
            }

            if (draw && drawPoints.Count > 0)
                DebugDraw.Points(link.transform, drawPoints, drawNormals, drawColors, span / Grid * 0.5f, Plugin.MeatScanDrawSeconds.Value);

            // With no passable cells, the flood fill is skipped.
            if (through == 0) return false;

            var patches = Patches(grid);
            int best     = -1;
            int bestSize = 0;
            for (int i = 0; i < patches.Count; i++)
            {
                // Strictly greater keeps the first patch of a tied size in scan order. A minCells
                // of zero or less accepts any patch, since every patch has at least one cell.
                if (patches[i].Count >= minCells && patches[i].Count > bestSize)
                {
                    bestSize = patches[i].Count;
                    best     = i;
                }
            }
            if (best < 0) return false;

            // Every patch has at least one cell, so the average never divides by zero.
            aim   = Centre(grid, patches[best]);
            cells = patches[best].Count;
            return true;
        }

        // A hit is penetrable unless it meets a wearable whose piercing multiplier is below PenetrateThreshold.
        private static bool CanPenetrate(Collider c, SosigLink link, Vector3 from, Vector3 dir, float dist)
        {
            var wearable = c.GetComponentInParent<SosigWearable>();
            // When no wearable is found above the collider, the full ray is handed to
            // link.HitsWearable, which can fill in wearable by ref.
            if (wearable == null && link != null) link.HitsWearable(from, dir, dist, ref wearable);
            if (wearable == null) return true;
            // A multiplier equal to the threshold still counts as penetrable.
            return wearable.MeleeDamMult_Piercing >= Plugin.PenetrateThreshold.Value;
        }

        private static bool LimbBounds(SosigLink link, out Bounds b)
        {
            b = default(Bounds);
            bool any = false;
            var colliders = link.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] == null || !colliders[i].enabled) continue;
                // The first enabled collider seeds the bounds. Encapsulating into a default Bounds
                // would stretch it to the world origin. A limb with no enabled colliders makes the
                // search fail.
                if (!any) { b = colliders[i].bounds; any = true; }
                else      b.Encapsulate(colliders[i].bounds);
            }
            return any;
        }

        private static bool BelongsToLimb(Collider c, Sosig s, SosigLink link)
        {
            var wearable = c.GetComponentInParent<SosigWearable>();
            // A wearable attached to a link belongs to that link alone. Casting to object compares
            // references and bypasses Unity's overloaded equality.
            if (wearable != null && wearable.L != null) return (object)wearable.L == (object)link;
            // A wearable without an L falls through to the SosigLink above the collider.
            var owner = c.GetComponentInParent<SosigLink>();
            return owner != null && (object)owner == (object)link;
        }

        // Connected groups (4-neighbour) of passable cells, each as a list of cell indices.
        private static List<List<int>> Patches(Cell[,] grid)
        {
            var result = new List<List<int>>();
            // A cell is marked seen when it is pushed, so it joins exactly one patch once.
            var seen   = new bool[Grid, Grid];
            var stack  = new List<int>();
            for (int x = 0; x < Grid; x++)
            {
                for (int y = 0; y < Grid; y++)
                {
                    if (seen[x, y] || !grid[x, y].Through) continue;
                    var patch = new List<int>();
                    stack.Clear();
                    // Cells are stored as x * Grid + y. For example, (3, 7) becomes 37 and decodes
                    // back with / and %.
                    stack.Add(x * Grid + y);
                    seen[x, y] = true;
                    while (stack.Count > 0)
                    {
                        int idx = stack[stack.Count - 1];
                        stack.RemoveAt(stack.Count - 1);
                        patch.Add(idx);
                        int cx = idx / Grid;
                        int cy = idx % Grid;
                        Push(grid, seen, stack, cx + 1, cy);
                        Push(grid, seen, stack, cx - 1, cy);
                        Push(grid, seen, stack, cx, cy + 1);
                        Push(grid, seen, stack, cx, cy - 1);
                    }
                    result.Add(patch);
                }
            }
            return result;
        }

        private static void Push(Cell[,] grid, bool[,] seen, List<int> stack, int x, int y)
        {
            // Neighbours off the grid edge are ignored, so patches never wrap.
            if (x < 0 || y < 0 || x >= Grid || y >= Grid) return;
            if (seen[x, y] || !grid[x, y].Through) return;
            seen[x, y] = true;
            stack.Add(x * Grid + y);
        }

        private static Vector3 Centre(Cell[,] grid, List<int> patch)
        {
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < patch.Count; i++)
                sum += grid[patch[i] / Grid, patch[i] % Grid].Point;
            return sum / patch.Count;
        }

        private static int ResolveMask()
        {
            int mask = 0;
            foreach (var part in Plugin.TargetLayers.Value.Split(','))
            {
                var name = part.Trim();
                if (name.Length == 0) continue;
                // Unknown layer names give -1 and are skipped. If every name is unknown, the mask
                // is 0 and TryFindSoftSpot returns false. For example, "Default" alone gives 1 <<
                // 0 = 1.
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
