/*
 * Splits a skinned body mesh along a plane. Region marks the vertices whose combined skin weight
 * on a given set of joints reaches a threshold. Clip takes such a mask, together with a hidden
 * mask, and walks the triangles: it drops any triangle touching a hidden vertex, removes region
 * triangles lying wholly on the positive side of the plane, and cuts the ones that straddle it.
 * Clip works on copies of the vertex streams and appends a new vertex at each crossed edge through
 * its local Cut function. Cut shares one edge-keyed dictionary, so two triangles sharing an edge
 * get the same new vertex.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// FaceOffSeam — the seam between the animated body and the generated face: find the body
// vertices in the cranium region and clip the triangles against the head centre's plane.

namespace Bars.Gameplay
{
    /// <summary>
    /// Plain mesh container. Carries only the per-vertex streams + triangle list the
    /// clip algorithm operates on.
    /// </summary>
    public sealed class FaceOffMeshData
    {
        /// <summary>
        /// Per-vertex strides as indexed by Clip: positions and normals 3, uvs 2, joints and
        /// weights 4; triangles holds index triples.
        /// </summary>
        public double[] positions;
        public double[] normals;
        public double[] uvs;
        public double[] weights;
        /// <summary>
        /// Clip carries tangents through only when there are exactly 4 values per vertex; otherwise
        /// the clipped mesh has null tangents.
        /// </summary>
        public double[]? tangents;
        public int[] joints;
        public int[] triangles;

        /// <summary>Number of vertices (positions.Length / 3).</summary>
        public int VertexCount => positions.Length / 3;
    }

    public sealed class FaceOffClipResult
    {
        public FaceOffMeshData mesh;
        /// <summary>
        /// Indices of the vertices Clip appended, which are contiguous from the original vertex
        /// count.
        /// </summary>
        public int[] cutVertices;
        public FaceOffClipCounts counts;
    }

    public static class FaceOffSeam
    {
        /// <summary>
        /// Sums the weights of a vertex's four influences whose joint is listed. For example,
        /// joints [3,4,9,0] with weights [0.5,0.3,0.2,0] and listed joints {3,9} give 0.7, so the
        /// vertex is in the region when minWeight ≤ 0.7.
        /// </summary>
        public static bool[] Region(FaceOffMeshData body, int[] regionJointIndices, double minWeight)
        {
            int count = body.VertexCount;
            var region = new bool[count];
            for (int i = 0; i < count; i++)
            {
                double w = 0.0;
                for (int k = 0; k < 4; k++)
                {
                    int j = body.joints[i * 4 + k];
                    if (System.Array.IndexOf(regionJointIndices, j) >= 0) w += body.weights[i * 4 + k];
                }
                region[i] = w >= minWeight;
            }
            return region;
        }

        // Cut vertices are deduplicated per edge, keyed by (min, max) → index; their joint
        // influences are the top 4 by weight, normalised.
        public static FaceOffClipResult Clip(FaceOffMeshData body, bool[] hidden, bool[] region, double[] point, double[] normal)
        {
            // Signed distance along the plane normal; it is scaled by the normal's length unless
            // the normal is unit length. A vertex counts as above only when its distance is
            // strictly positive, so vertices on the plane count as below.
            int n0 = body.VertexCount;
            double[] sd = new double[n0];
            for (int i = 0; i < n0; i++)
            {
                sd[i] =
                    (body.positions[i * 3 + 0] - point[0]) * normal[0] +
                    (body.positions[i * 3 + 1] - point[1]) * normal[1] +
                    (body.positions[i * 3 + 2] - point[2]) * normal[2];
            }

            var positions = new List<double>(body.positions);
            var normals = new List<double>(body.normals);
            var uvs = new List<double>(body.uvs);
            var joints = new List<int>(body.joints);
            var weights = new List<double>(body.weights);
            List<double>? tangents = body.tangents != null && body.tangents.Length == n0 * 4
                ? new List<double>(body.tangents) : null;

            var edgeVertex = new Dictionary<long, int>();
            int Cut(int a, int b)
            {
                // The key orders the endpoints, so edge (a,b) and edge (b,a) map to the same cut
                // vertex.
                long key = Math.Min(a, b) * 1000003L + Math.Max(a, b);
                if (edgeVertex.TryGetValue(key, out int existing)) return existing;
                // The endpoints always lie on opposite sides (one above zero, the other at or
                // below it), so the denominator is non-zero. For example, distances 0.3 and -0.1
                // give t = 0.75.
                double t = sd[a] / (sd[a] - sd[b]);
                for (int k = 0; k < 3; k++)
                    positions.Add(body.positions[a * 3 + k] + (body.positions[b * 3 + k] - body.positions[a * 3 + k]) * t);
                double x = body.normals[a * 3 + 0] + (body.normals[b * 3 + 0] - body.normals[a * 3 + 0]) * t;
                double y = body.normals[a * 3 + 1] + (body.normals[b * 3 + 1] - body.normals[a * 3 + 1]) * t;
                double z = body.normals[a * 3 + 2] + (body.normals[b * 3 + 2] - body.normals[a * 3 + 2]) * t;
                // The 1e-12 floor avoids dividing by zero when the two normals cancel out.
                double len = Math.Max(Math.Sqrt(x * x + y * y + z * z), 1e-12);
                normals.Add(x / len); normals.Add(y / len); normals.Add(z / len);
                for (int k = 0; k < 2; k++)
                    uvs.Add(body.uvs[a * 2 + k] + (body.uvs[b * 2 + k] - body.uvs[a * 2 + k]) * t);
                if (tangents != null)
                {
                    double tx = body.tangents![a * 4 + 0] + (body.tangents[b * 4 + 0] - body.tangents[a * 4 + 0]) * t;
                    double ty = body.tangents[a * 4 + 1] + (body.tangents[b * 4 + 1] - body.tangents[a * 4 + 1]) * t;
                    double tz = body.tangents[a * 4 + 2] + (body.tangents[b * 4 + 2] - body.tangents[a * 4 + 2]) * t;
                    double tl = Math.Max(Math.Sqrt(tx * tx + ty * ty + tz * tz), 1e-12);
                    tangents.Add(tx / tl); tangents.Add(ty / tl); tangents.Add(tz / tl);
                    // The handedness sign is copied from the nearer endpoint rather than
                    // interpolated.
                    tangents.Add(t <= 0.5 ? body.tangents[a * 4 + 3] : body.tangents[b * 4 + 3]);
                }
                // joint influences: sum both ends' interpolated weights per joint
                var jmap = new Dictionary<int, double>();
                for (int k = 0; k < 4; k++)
                {
                    int ja = body.joints[a * 4 + k];
                    int jb = body.joints[b * 4 + k];
                    jmap[ja] = (jmap.TryGetValue(ja, out double ea) ? ea : 0) + body.weights[a * 4 + k] * (1 - t);
                    jmap[jb] = (jmap.TryGetValue(jb, out double eb) ? eb : 0) + body.weights[b * 4 + k] * t;
                }
                // Keeps the four heaviest joints, breaking ties by lower joint index. For example,
                // a weighted only to joint 5 and b only to joint 7, with t = 0.25, give 5→0.75 and
                // 7→0.25.
                var six = jmap.OrderBy(kv => -kv.Value).ThenBy(kv => kv.Key).Take(4).ToList();
                double sixSum = six.Sum(kv => kv.Value);
                // An all-zero sum is replaced by 1 so the division cannot produce NaN.
                if (sixSum == 0) sixSum = 1;
                while (six.Count < 4) six.Add(new KeyValuePair<int, double>(0, 0)); // pad to 4
                foreach (var kv in six) { joints.Add(kv.Key); weights.Add(kv.Value / sixSum); }

                // Every new cut appends exactly one vertex to each stream, so the next index is
                // the original count plus the number of cuts made so far.
                int idx = n0 + edgeVertex.Count;
                edgeVertex[key] = idx;
                return idx;
            }

            var triangles = new List<int>();
            var counts = new FaceOffClipCounts();
            int[] oldTriangles = body.triangles;
            for (int i = 0; i < oldTriangles.Length; i += 3)
            {
                int[] tri = { oldTriangles[i], oldTriangles[i + 1], oldTriangles[i + 2] };
                // Hidden takes precedence over region: a triangle touching a hidden vertex is
                // dropped even if it is in the region.
                if (tri.Any(v => hidden[v])) { counts.dropped++; continue; }
                // Only triangles whose three vertices are all in the region are clipped; mixed
                // triangles stay intact.
                if (!tri.All(v => region[v])) { triangles.AddRange(tri); counts.kept++; continue; }
                var above = tri.Select(v => sd[v] > 0).ToArray();
                int aboveCount = above.Count(x => x);
                if (aboveCount == 0) { triangles.AddRange(tri); counts.kept++; continue; }
                if (aboveCount == 3) { counts.removedAbove++; continue; }
                counts.cut++;
                // exactly one vertex is on its own side: apex p is alone above or alone below
                int p = 0;
                // With one vertex above, the apex is that vertex; with two above, the apex is the
                // single vertex below.
                for (int k = 0; k < 3; k++) if ((aboveCount == 1 ? above[k] : !above[k])) { p = k; break; }
                // Taking q and r in cyclic order after the apex keeps the original winding.
                int pi = tri[p], q = tri[(p + 1) % 3], r = tri[(p + 2) % 3];
                int cq = Cut(pi, q), cr = Cut(pi, r);
                // With the apex above, the remaining part below the plane is a quad (cq,q,r,cr),
                // which is split into two triangles; with the apex below, only the apex corner
                // triangle is kept.
                if (aboveCount == 1) { triangles.Add(cq); triangles.Add(q); triangles.Add(r); triangles.Add(cq); triangles.Add(r); triangles.Add(cr); }
                else { triangles.Add(pi); triangles.Add(cq); triangles.Add(cr); }
            }
            counts.newVertices = edgeVertex.Count;

            var mesh = new FaceOffMeshData {
                positions = positions.ToArray(), normals = normals.ToArray(), uvs = uvs.ToArray(),
                joints = joints.ToArray(), weights = weights.ToArray(), triangles = triangles.ToArray(),
                tangents = tangents?.ToArray(),
            };
            return new FaceOffClipResult {
                mesh = mesh,
                cutVertices = Enumerable.Range(n0, edgeVertex.Count).ToArray(),
                counts = counts,
            };
        }
    }
}
