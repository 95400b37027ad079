/*
 * Moves a figure so its camera-facing sprite stays clear of a ring segment's walls and listed
 * furniture, and finds free points and paths on the same segment. Keep caches the segment, the
 * sprite bounds and the camera, then repeatedly calls BestPush. BestPush asks Push for a
 * displacement at sample points over the sprite, and Keep shifts the weight by the largest one,
 * with a ring search if that does not settle. RoomNav reads the same RingSegment radii and angles
 * and the RoomBounds furniture lists. Free tests one point, NearestFree and RandomFree search with
 * it, and Path runs A* over a grid of cached Free results.
 */
using System;
using UnityEngine;

/// <summary>
/// Keeps a figure's sprite clear of the room's walls and furniture. Attach next
/// to a RingSegment. Arc blocks are given as radii and angles (degrees), circle
/// blocks as (x, z) centers, both in the segment's local space.
/// </summary>
[RequireComponent(typeof(RingSegment))]
public class RoomBounds : MonoBehaviour
{
    [Tooltip("Distance from wall axis to sprite edge, m (half wall thickness + gap)")]
    public float clearance = 0.25f;
    [Tooltip("Override for the inner wall (e.g. decor on it); < 0 = use clearance")]
    public float clearanceInner = -1f;
    [Tooltip("Override for the outer wall (e.g. decor on it); < 0 = use clearance")]
    public float clearanceOuter = -1f;
    [Tooltip("Gap between sprite and furniture, m")]
    public float furnitureClearance = 0.1f;
    /// <summary>
    /// Each flag turns on one wall test in Push; when a flag is off, Push sets no limit on that
    /// side.
    /// </summary>
    public bool wallInner, wallOuter;
    [Tooltip("Radial walls at the start/end angles")]
    public bool wallSides;
    public ArcBlock[] arcs = new ArcBlock[0];
    public CircleBlock[] circles = new CircleBlock[0];
    [Serializable] public class ArcBlock
    {
        public string name;
        public float innerRadius, outerRadius, startAngle, endAngle;
        [Tooltip("Sides that touch a wall: never push the figure that way")]
        public bool blockedInner, blockedOuter, blockedStart, blockedEnd;
        /// <summary>
        /// Samples higher than this above the top face ignore the block, so a tall sprite may
        /// overhang low furniture.
        /// </summary>
        public float height = 3.5f;
    }
    [Serializable] public class CircleBlock
    {
        public string name; public Vector2 center; public float radius = 1.4f, height = 1.5f;
    }

    RingSegment seg;
    float spriteTilt = 1f;             // taken from the figure's Billboard
    /// <summary>
    /// Sprite bounds around its pivot: the x range is the width sampled by BestPush, and max.y is
    /// the sprite's top.
    /// </summary>
    Bounds sb;
    /// <summary>
    /// BestPush sets camRight and camUp from the billboard rotation at the sampled feet position;
    /// Keep sets camPos before that.
    /// </summary>
    Vector3 camRight, camUp, camPos;
    Transform segT;

    // Largest push needed over a grid of sample points across the sprite as it
    // faces the camera: eleven height rows plus one row per block height.
    Vector2 BestPush(Vector3 feet)
    {
        Vector2 best = Vector2.zero;
        float bestSq = 0f;
        Quaternion fq = Billboard.FacingRotation(feet, camPos, spriteTilt);
        camRight = fq * Vector3.right;
        camUp = fq * Vector3.up;
        // Eleven rows go from the feet to the sprite top in tenths of its height, then one row per
        // arc and one per circle, in that order.
        int rings = 11 + (arcs?.Length ?? 0) + (circles?.Length ?? 0);
        float upCos = Mathf.Max(camUp.y, 0.1f);
        for (int ri = 0; ri < rings; ri++)
        {
            float h;
            if (ri < 11)
                h = sb.max.y * (ri / 10f);
            else
            {
                int k = ri - 11;
                // h runs along the tilted camUp, which rises camUp.y per meter, so dividing places
                // the row just under the block's top. For example, height 1.5 with camUp.y 0.5
                // gives 1.49 / 0.5 = 2.98, then the sprite top caps it. The 0.1 floor keeps a
                // nearly flat sprite from dividing by about zero.
                h = Mathf.Min(((k < arcs.Length ? arcs[k].height : circles[k - arcs.Length].height) - 0.01f) / upCos,
                              sb.max.y);
            }
            // Seven columns run evenly from the sprite's left edge to its right edge.
            for (int i = 0; i < 7; i++)
            {
                float d = Mathf.Lerp(sb.min.x, sb.max.x, i / 6f);
                // Samples move into the segment's local frame, and their height above the top face
                // decides which furniture they can touch.
                Vector3 lp = segT.InverseTransformPoint(feet + camRight * d + camUp * h);
                Vector2 push = Push(new Vector2(lp.x, lp.z), lp.y - seg.topY);
                float sq = push.sqrMagnitude;
                // Only the longest push is kept. Pushes are not summed, so Keep applies it and
                // samples again.
                if (sq > bestSq) { bestSq = sq; best = push; }
            }
        }
        return best;
    }

    // Pushes the figure out of walls and furniture; if that does not settle,
    // searches rings around its position for a spot where the sprite is clear.
    public void Keep(SaucerWeight w, SpriteRenderer sr, Camera cam)
    {
        if (seg == null) seg = GetComponent<RingSegment>();
        // Without a sprite or a camera there is nothing to sample, and the figure stays where it
        // is.
        if (sr == null || sr.sprite == null || cam == null) return;
        sb = sr.sprite.bounds;
        segT = seg.transform;
        var bb = sr.GetComponent<Billboard>();
        camPos = cam.transform.position;
        // A figure without a Billboard is sampled with a tilt of 1.
        spriteTilt = bb != null ? bb.tilt : 1f;
        // Up to 40 rounds of push and resample run. Each round fixes the worst overlap, which may
        // uncover another, and the loop returns once the largest push is under 1 mm.
        for (int i = 0; i < 40; i++)
        {
            var push = BestPush(sr.transform.position);
            if (push.sqrMagnitude < 1e-6f) return;
            // The push lies in the segment's x/z plane and is added to the weight's local x and z.
            w.transform.localPosition += new Vector3(push.x, 0f, push.y);
        }
        // When the loop runs out, a looser tolerance of 1 cm still accepts the result.
        if (BestPush(sr.transform.position).sqrMagnitude < 1e-4f) return;
        Vector3 start = w.transform.localPosition, startWorld = sr.transform.position;
        // The fallback tries 24 rings from 0.5 m to 12 m in 24 directions 15° apart, nearest ring
        // first. The first candidate inside the segment with a clear sprite wins; otherwise the
        // position left by the push loop stays.
        for (int r = 1; r <= 24; r++)
        {
            float rad = r * 0.5f;
            for (int a = 0; a < 24; a++)
            {
                float ang = a * 15f * Mathf.Deg2Rad;
                Vector3 off = new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
                if (!seg.ContainsLocal(start + off)) continue;
                // Each candidate is tested at the sprite's world position plus the offset turned
                // into world space, without moving the weight.
                if (BestPush(startWorld + segT.TransformVector(off)).sqrMagnitude < 1e-4f)
                { w.transform.localPosition = start + off; return; }
            }
        }
    }

    // Smallest displacement that keeps the point (XZ plane; `height` above the
    // disk's top face) clear of walls and furniture. Zero if nothing to fix.
    Vector2 Push(Vector2 p, float height)
    {
        // Every wall and block proposes its own push and Bigger keeps the longest, so the result
        // fixes the single worst overlap.
        Vector2 best = Vector2.zero;
        float r = p.magnitude;
        // At the exact center there is no radial direction, so +x is used.
        Vector2 dir = r > 1e-4f ? p / r : Vector2.right;
        float co = clearanceOuter >= 0f ? clearanceOuter : clearance;
        float ci = clearanceInner >= 0f ? clearanceInner : clearance;
        if (wallOuter)
        {
            // Beyond this radius the point is pulled toward the center by the excess distance.
            float lim = seg.outerRadius - co;
            if (r > lim) best = Bigger(best, -dir * (r - lim));
        }
        if (wallInner)
        {
            float lim = seg.innerRadius + ci;
            if (r < lim) best = Bigger(best, dir * (lim - r));
        }
        if (wallSides && !seg.IsFull)
        {
            // Radial edges: push inward along each edge's normal
            float a0 = seg.startAngle * Mathf.Deg2Rad, a1 = seg.endAngle * Mathf.Deg2Rad;
            // n0 is the start edge turned toward increasing angle, and n1 is the end edge turned
            // the other way, so both point into the sector. s is the distance from the edge line,
            // negative outside it.
            Vector2 u0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)), n0 = new Vector2(-u0.y, u0.x);
            Vector2 u1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)), n1 = new Vector2(u1.y, -u1.x);
            // Only points on the edge's own side of the center are tested against that edge. Side
            // walls use clearance without the inner or outer overrides.
            if (Vector2.Dot(p, u0) > 0f)                       // along the start edge
            { float s = Vector2.Dot(p, n0); if (s < clearance) best = Bigger(best, n0 * (clearance - s)); }
            if (Vector2.Dot(p, u1) > 0f)                       // along the end edge
            { float s = Vector2.Dot(p, n1); if (s < clearance) best = Bigger(best, n1 * (clearance - s)); }
        }
        float fc = furnitureClearance;
        if (arcs != null)
            foreach (var a in arcs)
            {
                if (a == null || height > a.height) continue;
                float iR = a.innerRadius - fc, oR = a.outerRadius + fc;
                if (r < iR || r > oR || r < 1e-3f) continue;
                float ang = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
                // Furniture clearance is also applied along the arc, converted to degrees at this
                // radius; 0.1 m at r = 2 widens each end by about 2.86°.
                float aFc = fc / r * Mathf.Rad2Deg;
                // rel is the angle past the widened start, wrapped into [0, 360), so arcs that
                // cross 0° still match.
                float rel = Mathf.Repeat(ang - (a.startAngle - aFc), 360f);
                float span = a.endAngle - a.startAngle + 2f * aFc;
                if (rel > span) continue;
                // Shortest way out through a side that does not touch a wall.
                Vector2 rim = new Vector2(-dir.y, dir.x);
                // rim is the tangent toward increasing angle. The start and end exits use arc
                // length, radians times r, as their push length.
                Vector2 bestOut = Vector2.zero; float bestLen = float.MaxValue;
                void Try(bool blocked, Vector2 v) { if (blocked) return; float l = v.magnitude; if (l < bestLen) { bestLen = l; bestOut = v; } }
                Try(a.blockedInner, -dir * (r - iR));
                Try(a.blockedOuter, dir * (oR - r));
                Try(a.blockedStart, -rim * (rel * Mathf.Deg2Rad * r));
                Try(a.blockedEnd, rim * ((span - rel) * Mathf.Deg2Rad * r));
                // If all four sides are blocked, this arc adds no push.
                if (bestLen < float.MaxValue) best = Bigger(best, bestOut);
            }
        if (circles != null)
            foreach (var c in circles)
            {
                if (c == null || height > c.height) continue;
                Vector2 v = p - c.center;
                float d = v.magnitude, ra = c.radius + fc;
                // Circles push straight away from their center out to radius plus clearance; a
                // point exactly on the center is pushed along +x.
                if (d < ra) best = Bigger(best, (d > 1e-4f ? v / d : Vector2.right) * (ra - d));
            }
        return best;
    }

    /// <summary>
    /// When both lengths are equal, the first argument is kept.
    /// </summary>
    static Vector2 Bigger(Vector2 a, Vector2 b) => b.sqrMagnitude > a.sqrMagnitude ? b : a;
}

/// <summary>
/// Navigation on the ring sector: a coarse grid over the bounding square of the
/// outer circle, free cells are inside the sector, inside the wall margins and
/// outside all furniture; the path is A* over free cells, reduced to its corners.
/// </summary>
public static class RoomNav
{
    const float Cell = 0.6f;   // grid step, m

    /// <summary>
    /// Returns true when lp lies inside the sector shrunk by margin and at least margin away from
    /// every circle and arc in rb. Heights and blocked flags are ignored, so all furniture counts
    /// as solid for navigation.
    /// </summary>
    public static bool Free(RingSegment seg, RoomBounds rb, Vector3 lp, float margin)
    {
        float r = new Vector2(lp.x, lp.z).magnitude;
        float ang = Mathf.Atan2(lp.z, lp.x) * Mathf.Rad2Deg;
        if (ang < 0f) ang += 360f;
        if (r < seg.innerRadius + margin || r > seg.outerRadius - margin) return false;
        if (!seg.IsFull)
        {
            float a0 = seg.startAngle, a1 = seg.endAngle;
            // rel is moved into [a0, a0 + 360], so sectors whose end angle exceeds 360 work. For
            // example, start 300, end 420 and a point at 30° give rel 390, which is inside.
            float rel = ang;
            while (rel < a0) rel += 360f;
            while (rel > a0 + 360f) rel -= 360f;
            // The margin becomes an angle as margin/r radians in degrees, with r floored at 0.1 so
            // the value stays bounded near the center.
            float m = margin / Mathf.Max(r, 0.1f) * Mathf.Rad2Deg;
            if (rel < a0 + m || rel > a1 - m) return false;
        }
        if (rb != null)
        {
            foreach (var c in rb.circles)
            {
                if (c == null) continue;
                if ((new Vector2(lp.x, lp.z) - c.center).magnitude < c.radius + margin) return false;
            }
            foreach (var ar in rb.arcs)
            {
                if (ar == null) continue;
                float m = margin / Mathf.Max(r, 0.1f) * Mathf.Rad2Deg;
                // The angle is moved to within 180° of the arc's start before it is compared with
                // the arc's start and end.
                float a = ang;
                while (a < ar.startAngle - 180f) a += 360f;
                while (a > ar.startAngle + 180f) a -= 360f;
                if (r > ar.innerRadius - margin && r < ar.outerRadius + margin &&
                    a > ar.startAngle - m && a < ar.endAngle + m) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Searches rings 0.4 m apart out to just under 12 m, in 16 directions each, and returns the
    /// first free point. If none is free, lp comes back unchanged, so callers must test the result.
    /// </summary>
    public static Vector3 NearestFree(RingSegment seg, RoomBounds rb, Vector3 lp, float margin)
    {
        if (Free(seg, rb, lp, margin)) return lp;
        for (float r = 0.4f; r < 12f; r += 0.4f)
            for (int a = 0; a < 16; a++)
            {
                float ang = a * Mathf.PI / 8f;
                var c = lp + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                if (Free(seg, rb, c, margin)) return c;
            }
        return lp;
    }

    /// <summary>
    /// Makes up to 60 tries with radius and angle drawn within the segment. The fallback, the
    /// sector's middle at mid radius, is returned without a Free check.
    /// </summary>
    public static Vector3 RandomFree(RingSegment seg, RoomBounds rb, float margin)
    {
        for (int i = 0; i < 60; i++)
        {
            float r = UnityEngine.Random.Range(seg.innerRadius, seg.outerRadius);
            float a = seg.IsFull ? UnityEngine.Random.Range(0f, 360f)
                                 : UnityEngine.Random.Range(seg.startAngle, seg.endAngle);
            var p = new Vector3(Mathf.Cos(a * Mathf.Deg2Rad) * r, 0f, Mathf.Sin(a * Mathf.Deg2Rad) * r);
            if (Free(seg, rb, p, margin)) return p;
        }
        float ca = seg.IsFull ? 0f : (seg.startAngle + seg.endAngle) * 0.5f;
        float cr = (seg.innerRadius + seg.outerRadius) * 0.5f;
        return new Vector3(Mathf.Cos(ca * Mathf.Deg2Rad) * cr, 0f, Mathf.Sin(ca * Mathf.Deg2Rad) * cr);
    }

    // Path from `from` to `to` skirting blocked cells; the end is snapped to free space.
    // Empty when no path exists.
    public static System.Collections.Generic.List<Vector3> Path(RingSegment seg, RoomBounds rb,
                                                                Vector3 from, Vector3 to, float margin)
    {
        var res = new System.Collections.Generic.List<Vector3>();
        float R = seg.outerRadius;
        // The grid has n by n cells over the outer circle's bounding square, with cell (0,0) at
        // (-R, -R).
        int n = Mathf.CeilToInt(2f * R / Cell) + 1;
        // Positions outside the square clamp to border cells.
        Func<Vector3, Vector2Int> toCell = p => new Vector2Int(
            Mathf.Clamp(Mathf.RoundToInt((p.x + R) / Cell), 0, n - 1),
            Mathf.Clamp(Mathf.RoundToInt((p.z + R) / Cell), 0, n - 1));
        Func<Vector2Int, Vector3> toPos = c => new Vector3(c.x * Cell - R, 0f, c.y * Cell - R);
        // Snap the end to a free cell with a straight line of sight: a cell in
        // a neighboring room's pocket can be free yet unreachable from here.
        to = NearestFree(seg, rb, to, margin);
        // If no free point was found near to, there is no path.
        if (!Free(seg, rb, to, margin)) return res;
        var a = toCell(from); var b = toCell(to);
        // Free is evaluated at most once per cell in each call.
        var freeCache = new System.Collections.Generic.Dictionary<Vector2Int, bool>();
        Func<Vector2Int, bool> free = c =>
        {
            if (!freeCache.TryGetValue(c, out bool ok)) { ok = Free(seg, rb, toPos(c), margin); freeCache[c] = ok; }
            return ok;
        };
        Vector2Int end0 = b;
        float best = float.MaxValue; bool found = false;
        // The end cell is chosen from the 7x7 block around the cell of to. It must be free,
        // nearest to to, and have a free straight line from its center to to, checked every 0.15 m
        // or less. Distance is checked first, so only nearer candidates pay for the line test.
        for (int dx = -3; dx <= 3; dx++)
            for (int dz = -3; dz <= 3; dz++)
            {
                var c = new Vector2Int(end0.x + dx, end0.y + dz);
                if (c.x < 0 || c.y < 0 || c.x >= n || c.y >= n || !free(c)) continue;
                var wp = toPos(c);
                float sq = (wp - to).sqrMagnitude;
                if (sq >= best) continue;
                int steps = Mathf.Max(1, Mathf.CeilToInt((wp - to).magnitude / 0.15f));
                bool cleared = true;
                for (int s = 1; s <= steps; s++)
                    if (!Free(seg, rb, Vector3.Lerp(wp, to, (float)s / steps), margin))
                    { cleared = false; break; }
                if (!cleared) continue;
                b = c; best = sq; found = true;
            }
        if (!found) return res;
        // A* over the free grid (8-connected, diagonals cost extra)
        var pending = new System.Collections.Generic.List<Vector2Int> { a };
        var from_ = new System.Collections.Generic.Dictionary<Vector2Int, Vector2Int>();
        var dist = new System.Collections.Generic.Dictionary<Vector2Int, float> { [a] = 0f };
        var closed = new System.Collections.Generic.HashSet<Vector2Int>();
        int guard = 0;
        // pending is a plain list scanned for the lowest cost plus straight-line distance to b.
        // Steps cost 1 or 1.414, so this estimate never exceeds the true cost. The guard caps the
        // loop at 20000 iterations.
        while (pending.Count > 0 && guard++ < 20000)
        {
            int bi = 0; float bd = float.MaxValue;
            for (int i = 0; i < pending.Count; i++)
            {
                float d = dist[pending[i]] + Vector2Int.Distance(pending[i], b);
                if (d < bd) { bd = d; bi = i; }
            }
            var cur = pending[bi]; pending.RemoveAt(bi);
            if (cur == b) break;
            closed.Add(cur);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    var nb = new Vector2Int(cur.x + dx, cur.y + dz);
                    if (nb.x < 0 || nb.y < 0 || nb.x >= n || nb.y >= n) continue;
                    if (closed.Contains(nb) || !free(nb)) continue;
                    // A diagonal step needs both orthogonal neighbors free, so paths never cut
                    // across a blocked corner.
                    if (dx != 0 && dz != 0 && (!free(new Vector2Int(cur.x + dx, cur.y)) ||
                                               !free(new Vector2Int(cur.x, cur.y + dz)))) continue;
                    float nd = dist[cur] + ((dx != 0 && dz != 0) ? 1.414f : 1f);
                    if (!dist.TryGetValue(nb, out float old) || nd < old)
                    {
                        dist[nb] = nd; from_[nb] = cur;
                        if (!pending.Contains(nb)) pending.Add(nb);
                    }
                }
        }
        // If b has no predecessor, it was never reached, unless the start and the end share a
        // cell.
        if (!from_.ContainsKey(b) && a != b) return res;
        var cells = new System.Collections.Generic.List<Vector2Int>();
        var step = b; cells.Add(step);
        while (from_.TryGetValue(step, out var prev) && step != a) { step = prev; cells.Add(step); }
        cells.Reverse();
        Vector2Int prevDir = Vector2Int.zero;
        // Keeps only cells where the step direction changes, and never adds the start cell. For
        // example, cells (0,0),(1,0),(2,0),(2,1) add just (2,0), and then b and to follow.
        for (int i = 1; i < cells.Count; i++)
        {
            var d = cells[i] - cells[i - 1];
            if (d != prevDir && i > 1) res.Add(toPos(cells[i - 1]));   // corner
            prevDir = d;
        }
        var endPos = toPos(b);
        // The last entry is always the snapped to, and the center of b comes before it unless the
        // two coincide.
        if ((endPos - to).sqrMagnitude > 1e-6f) res.Add(endPos);
        res.Add(to);
        return res;
    }
}
