/*
 * Builds a twisted four-sided crystal and a banded stone casing as meshes in code, then dresses a
 * prefab with them. Apply hides the prefab's largest mesh and puts the crystal, the casing and,
 * when needed, a light at its centre. Effects later finds those two parts by name and adds
 * textured inner layers, glowing veins and particle emitters. Icon draws the same two meshes into
 * a small sprite with its own rasteriser. Meshes, textures and materials that do not depend on a
 * core's kind are built on first use and kept in static fields, so every core shares them. Effects
 * changes nothing until Apply has run on the same prefab, because it returns when either named
 * part is absent.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lanvirio.Cores
{
    internal static class CoreShape
    {
        // --- The vein mesh and its effect -----------------------------------------

        private static Material _fxMaterial;

        /// <summary>
        /// Half the width of a vein's top face. Vein scales it per point by 0.65 to 1.25, so the
        /// top reaches from about 0.0078 to 0.015 either side of the path.
        /// </summary>
        private const float VeinHalf = 0.012f;
        /// <summary>
        /// How far a vein's top face stands out from its path along the outward direction. Its
        /// sides then reach 0.07 back in, so they end 0.06 beneath the path.
        /// </summary>
        private const float VeinProud = 0.01f;
        /// <summary>
        /// The largest sideways stray Vein gives a path point. The first and last points of each
        /// path get none, so consecutive paths still meet at their shared points.
        /// </summary>
        private const float VeinWander = 0.04f;
        /// <summary>
        /// Base emission multiplier for the veins. Veins lowers it for pale tints and for smothered
        /// cores.
        /// </summary>
        private const float VeinGlow = 2.2f;

        internal const float VeinIdle = 0f;

        /// <summary>
        /// Filled once by VeinMeshes with one mesh per side of the crystal, indexed like
        /// _veinLengths, and shared by the veins of every core.
        /// </summary>
        private static Mesh[] _veinMeshes;

        // The length of each vein, measured along the line it is drawn on
        private static float[] _veinLengths;

        // The shared emission map: a white band dying to black on either side of its middle
        private static Texture2D _veinPulse;

        internal const float SmokeGlow = 1.9f;
        internal const float LavaAcross = 0.004f;
        internal const float LavaDown = 0.05f;

        /// <summary>
        /// Sixteen jittered plate centres for PlateGap, one per cell of a 4 by 4 grid, each
        /// coordinate between 0.15 and 0.85 of its cell. They are filled from a fixed seed on the
        /// first call.
        /// </summary>
        private static Vector2[] _plateAt;
        private const int PlateCells = 4;

        /// <summary>
        /// Effects finds the parts Apply made by these exact names across the whole prefab, so a
        /// renamed part is not found and no effects are added.
        /// </summary>
        public const string CageName = "nif_core_cage";
        public const string CrystalName = "nif_core_crystal";

        /// <summary>
        /// The prefab whose largest material becomes the casing stone, and whose light is copied
        /// for cores that have no light of their own.
        /// </summary>
        private const string StoneSource = "SurtlingCore";
        private const int Seed = 7741;

        /// <summary>
        /// The casing radius is the largest half extent of the replaced mesh times this, so the
        /// casing stands 5% beyond the old mesh's widest axis.
        /// </summary>
        private const float WholeSize = 1.05f;
        /// <summary>
        /// The crystal's scale relative to the casing's. Icon draws the crystal at this same ratio
        /// so the sprite matches the placed model.
        /// </summary>
        private const float CoreSize = 0.8f;
        /// <summary>
        /// Base emission strength of the crystal in Apply. DarkGlowKeep, PaleGlowCut and TarGlow
        /// adjust it there, and CrystalBody scales the tint used as the crystal's diffuse colour.
        /// </summary>
        private const float CrystalGlow = 2f;
        private const float CrystalBody = 0.45f;
        private const float DarkGlowKeep = 0.15f;
        private const float PaleGlowCut = 0.45f;
        private const float TarGlow = 0.72f;
        /// <summary>
        /// Smothered cores take this factor on their vein glow and on the crystal shade in Icon.
        /// The crystal's own emission in Apply takes TarGlow instead.
        /// </summary>
        private const float SmotheredGlow = 0.8f;

        /// <summary>
        /// Degrees the body turns from its top ring to its bottom ring. The lower slope and the
        /// bottom cap are built turned by the full amount so they meet the body's lower end.
        /// </summary>
        private const float Twist = -60f;
        /// <summary>
        /// Corner radius of the body's top and bottom rings before the swell. Half is half the
        /// body's height, so the body runs from y 0.32 down to y -0.32.
        /// </summary>
        private const float Wide = 0.62f;
        private const float Half = 0.32f;
        /// <summary>
        /// Extra radius at the body's middle as a fraction of Wide. The sine in Strips peaks at 1
        /// halfway down, giving 0.62 × 1.06, about 0.657.
        /// </summary>
        private const float Swell = 0.06f;
        /// <summary>
        /// Height of the flat caps above and below the centre, and the radius of their corners. The
        /// slope strips join these corners to the body's ends.
        /// </summary>
        private const float CapAt = 0.86f;
        private const float CapWide = 0.25f;
        /// <summary>
        /// Rows along the body. Each body edge has Slices + 1 points, which is how Solid and Casing
        /// tell a body strip (more than two points) from a slope.
        /// </summary>
        private const int Slices = 14;
        private const float BandWide = 0.227f;
        /// <summary>
        /// A band's half width on body strips is the casing's lift times this, 0.1135 × 1.8, about
        /// 0.204 mesh units, before HalfBand turns it into a fraction of the strip width.
        /// </summary>
        private const float Girth = 1.8f;
        /// <summary>
        /// The space Reach leaves between an island and the gate it faces, as a fraction of the
        /// body strip's length.
        /// </summary>
        private const float Gap = 0.2f;
        /// <summary>
        /// Scale from mesh distance to UV on the casing, so one mesh unit spans 0.57 of the stone
        /// texture.
        /// </summary>
        private const float Grain = 0.57f;
        /// <summary>
        /// The grey the casing stone's _Color is set to when it is copied from the source prefab.
        /// </summary>
        private const float Shade = 0.32f;

        private static Mesh _crystal;   // the full crystal mesh
        private static Mesh _cage;      // the casing around it
        private static Material _stone;
        /// <summary>
        /// Set on Stone's first call whether or not a material was found. The choice made then,
        /// including the plain dark fallback, serves every later core.
        /// </summary>
        private static bool _stoneTried;

        /// <summary>
        /// One generated picture per picture kind, built by Picture on first request and reused by
        /// every skin that names the same kind.
        /// </summary>
        private static readonly Dictionary<SkinPicture, Texture2D> _pictures =
            new Dictionary<SkinPicture, Texture2D>();

        private static float Roll(System.Random rng)
        {
            // A uniform draw from -1 up to but not including 1. It uses one NextDouble call, so
            // each Roll moves the generator one step.
            return ((float)rng.NextDouble() * 2f) - 1f;
        }

        // A ring of 4 edge spots round a level, turned about the upright axis
        private static Vector3 Ring(float y, float radius, float turn, int corner)
        {
            // The four corners sit 90 degrees apart in the XZ plane. For example, corner 1 with
            // turn 0 lands at (0, y, radius), and corner 4 lands back on corner 0, which lets
            // Strips close the ring with i + 1.
            float angle = (turn + (corner * 90f)) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
        }

        // The strips of the unrolled surface, each a left edge and a right edge:
        // the upper cap slope, the twisted body, the lower cap slope, and the two flat caps
        private static void Strips(List<Vector3[]> lefts, List<Vector3[]> rights,
            List<Vector3[]> cuts)
        {
            // Each pass adds three strips for one side, in the order upper slope, body, lower
            // slope. Strip j therefore belongs to side j / 3, and side q's body sits at index 3q +
            // 1; Casing and VeinMeshes rely on this layout.
            for (int i = 0; i < 4; i++)
            {
                // The right edge lies on the next corner. For the last side j is 4, which Ring
                // maps back onto corner 0.
                int j = i + 1;
                lefts.Add(new[] { Ring(CapAt, CapWide, 0f, i), Ring(Half, Wide, 0f, i) });
                rights.Add(new[] { Ring(CapAt, CapWide, 0f, j), Ring(Half, Wide, 0f, j) });
                // Body edges run from the top ring down to the bottom ring, each point turned by
                // Twist times its fraction down, so the last point is turned by the whole Twist.
                var l = new Vector3[Slices + 1];
                var r = new Vector3[Slices + 1];
                for (int k = 0; k <= Slices; k++)
                {
                    float y = k / (float)Slices;
                    float radius = Wide
                        * (1f + (Swell * Mathf.Sin(y * Mathf.PI))); // the body swells toward its middle
                    l[k] = Ring(Mathf.Lerp(Half, -Half, y), radius, Twist * y, i);
                    r[k] = Ring(Mathf.Lerp(Half, -Half, y), radius, Twist * y, j);
                }
                lefts.Add(l);
                rights.Add(r);
                lefts.Add(new[] { Ring(-Half, Wide, Twist, i), Ring(-CapAt, CapWide, Twist, i) });
                rights.Add(new[] { Ring(-Half, Wide, Twist, j), Ring(-CapAt, CapWide, Twist, j) });
            }
            // The top cap is unturned, and the bottom cap is turned by Twist so its corners match
            // the lower slopes.
            cuts.Add(new[] { Ring(CapAt, CapWide, 0f, 0), Ring(CapAt, CapWide, 0f, 1),
                Ring(CapAt, CapWide, 0f, 2), Ring(CapAt, CapWide, 0f, 3) });
            cuts.Add(new[]
            {
                Ring(-CapAt, CapWide, Twist, 0),
                Ring(-CapAt, CapWide, Twist, 1),
                Ring(-CapAt, CapWide, Twist, 2),
                Ring(-CapAt, CapWide, Twist, 3),
            });
        }

        // The stretch of a body strip an island covers: even corners from past the gate to the end,
        // odd corners from the start to short of the gate
        private static void Reach(float end, int corner, out float from, out float to)
        {
            // For example, with end at 0.15 even corners cover 0.35 to 1 and odd corners cover 0
            // to 0.65, so Gap keeps each island clear of its gate.
            from = corner % 2 == 0 ? end + Gap : 0f;
            to = corner % 2 == 0 ? 1f : 1f - end - Gap;
        }

        /// <summary>
        /// Sums the length of the strip's midline, the average of its two edges, point by point. It
        /// returns the fraction of that length a fixed 0.1135 covers, the same distance as Casing's
        /// lift. For example, a midline 0.7 long gives about 0.162, and any midline shorter than
        /// about 0.284 is capped at 0.4.
        /// </summary>
        private static float End(Vector3[] l, Vector3[] r)
        {
            float s = 0f;
            for (int k = 0; k + 1 < l.Length; k++)
            {
                s += ((((l[k + 1] + r[k + 1]) - (l[k] + r[k])) * 0.5f)).magnitude;
            }
            return Mathf.Min(0.4f, 0.1135f / s);
        }

        private static Vector3 Along(Vector3[] line, float s)
        {
            // Walks the line by point index, not by distance: s is clamped to 0 to 1 and scaled to
            // the point count. On a 15-point line, s of 0.5 gives index 7 exactly. The Min keeps s
            // of 1 on the last segment at its far end instead of reading past the array; a
            // two-point line is a plain lerp.
            float at = Mathf.Clamp01(s) * (line.Length - 1);
            int k = Mathf.Min((int)at, line.Length - 2);
            return Vector3.Lerp(line[k], line[k + 1], at - k);
        }

        // The full crystal: every strip cut into quads, the body strips twelve across
        private static Mesh Solid()
        {
            var l = new List<Vector3[]>();
            var r = new List<Vector3[]>();
            var cut = new List<Vector3[]>();
            Strips(l, r, cut);
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<int>();
            for (int j = 0; j < l.Count; j++)
            {
                for (int k = 0; k + 1 < l[j].Length; k++)
                {
                    // Body strips are cut into 12 columns across and one row per slice, and slopes
                    // are a single quad each. In all that is 4 × (14 × 12 + 2) side quads plus 2
                    // caps, 682 quads of four vertices each.
                    int strands = l[j].Length > 2 ? 12 : 1;
                    for (int i = 0; i < strands; i++)
                    {
                        float a = i / (float)strands;
                        float b = (i + 1) / (float)strands;
                        Quad(v, n, t,
                            Vector3.Lerp(l[j][k], r[j][k], a), Vector3.Lerp(l[j][k], r[j][k], b),
                            Vector3.Lerp(l[j][k + 1], r[j][k + 1], b), Vector3.Lerp(l[j][k + 1], r[j][k + 1], a),
                            Vector3.zero);
                    }
                }
            }
            foreach (var q in cut)
            {
                Quad(v, n, t, q[0], q[1], q[2], q[3], Vector3.zero);
            }
            // No UVs are passed, so Build gives every vertex (0, 0). Inside writes its own UVs on
            // the copies it makes.
            return Build(CrystalName, v, n, t, null);
        }

        // The casing: bands along the strip edges, islands standing on the body strips
        private static Mesh Casing()
        {
            var left = new List<Vector3[]>();
            var right = new List<Vector3[]>();
            var cut = new List<Vector3[]>();
            Strips(left, right, cut);
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var triangles = new List<int>();
            var uvs = new List<Vector2>();
            var rng = new System.Random(7750);
            // Half the width of a slope band, and the distance End turns into the gate fraction.
            // Body bands use it times Girth.
            const float lift = 0.1135f;
            for (int j = 0; j < left.Count; j++)
            {
                var l = left[j];
                var r = right[j];
                int last = l.Length - 1;
                // Slopes have two points per edge, so last is 1. Only body strips get islands and
                // a cut at each slice line.
                bool bodyStrip = last > 1;
                // The strip's left edge lies on its own corner and its right edge on the next one.
                // Their parities differ, so Reach gives one island running from the start and the
                // other running to the end.
                int corner = j / 3;
                float exitAt = End(l, r);
                // Non-body strips keep both islands over the whole strip, 0 to 1, so both of their
                // edge bands run unbroken between the gates.
                var islandFrom = new float[2];
                var islandTo = new float[] { 1f, 1f };
                if (bodyStrip)
                {
                    Reach(exitAt, corner, out islandFrom[0], out islandTo[0]);
                    Reach(exitAt, (corner + 1) % 4, out islandFrom[1], out islandTo[1]);
                }
                // The cuts: the strip ends, the gates, the slice lines and the island ends
                var fractions = new List<float> { 0f, exitAt, 1f - exitAt, 1f };
                for (int k = 1; k < last; k++)
                {
                    fractions.Add(k / (float)last);
                }
                for (int k = 0; k < islandFrom.Length; k++)
                {
                    fractions.Add(islandFrom[k]);
                    fractions.Add(islandTo[k]);
                }
                // Sorts the cuts, then drops any cut within 0.0005 of the one before it. Walking
                // from the end means removals do not shift entries still to be checked, and of a
                // near pair the lower one stays.
                fractions.Sort();
                for (int k = fractions.Count - 1; k > 0; k--)
                {
                    if (fractions[k] - fractions[k - 1] < 0.0005f)
                    {
                        fractions.RemoveAt(k);
                    }
                }
                // The strip's centre and its unit directions across and along it. They are used
                // below to project each vertex into UV space.
                var middle = (Along(l, 0.5f) + Along(r, 0.5f)) * 0.5f;
                var acrossAt = (Along(r, 0.5f) - Along(l, 0.5f)).normalized;
                var downAt = (Along(l, 1f) + Along(r, 1f) - Along(l, 0f) - Along(r, 0f)).normalized;
                // grain shifts each strip's UVs by up to 0.2 either way around 0.5, so
                // neighbouring strips show different patches of stone. The seed is fixed, so the
                // casing is the same every run. Draws come one per strip in order and then one per
                // cap, so adding a draw moves every later offset.
                var grain = new Vector2(0.5f + (Roll(rng) * 0.2f), 0.5f + (Roll(rng) * 0.2f));
                // Marks where this strip's vertices begin, so the UV loop covers only them and uvs
                // stays as long as v.
                int firstVert = v.Count;
                // lowerAt holds four cross-strip fractions at the piece's start, and crownAt the
                // same at its end: left edge, inner side of the left band, inner side of the right
                // band, right edge.
                var lowerAt = new float[4];
                var crownAt = new float[4];
                for (int k = 0; k + 1 < fractions.Count; k++)
                {
                    float from = fractions[k];
                    float to = fractions[k + 1];
                    var baseLeft = Along(l, from);
                    var baseRight = Along(r, from);
                    var topLeft = Along(l, to);
                    var topRight = Along(r, to);
                    // A piece lying wholly inside either gate, within a 0.001 tolerance, becomes
                    // one face across the full width with no bands or walls.
                    if (to <= exitAt + 0.001f || from >= 1f - exitAt - 0.001f)
                    {
                        // Gate ground: plain
                        Quad(v, n, triangles, baseLeft, baseRight, topRight, topLeft, Vector3.zero);
                        continue;
                    }
                    // Across the strip at both ends of this piece: where the edge bands stop
                    for (int e = 0; e < 2; e++)
                    {
                        float f = e == 0 ? from : to;
                        var a = e == 0 ? baseLeft : topLeft;
                        var b = e == 0 ? baseRight : topRight;
                        // at refers to lowerAt or crownAt itself, so the writes below fill the
                        // chosen array.
                        var at = e == 0 ? lowerAt : crownAt;
                        // Body strips take the half width from HalfBand at the left edge (t 0) and
                        // the right edge (t 1), while slopes divide lift by this end's width. Both
                        // are capped at 0.42, so the two bands cover at most 0.84 of the width and
                        // an opening stays between them.
                        float half = bodyStrip
                            ? HalfBand(l, r, f, 0f, lift * Girth)
                            : lift / (b - a).magnitude;
                        float top = bodyStrip ? HalfBand(l, r, f, 1f, lift * Girth) : half;
                        at[0] = 0f;
                        at[1] = Mathf.Min(0.42f, half);
                        at[2] = 1f - Mathf.Min(0.42f, top);
                        at[3] = 1f;
                    }
                    // Cross fractions where the last band drawn ended, at the piece's start and at
                    // its end. They begin at the left edge, before any band.
                    float priorTop = 0f;
                    float priorTopRight = 0f;
                    // e 0 is the left band (island 0), e 1 the right band (island 1), and e 2 only
                    // closes the stretch after the last band. A band is drawn only where its
                    // island covers the whole piece.
                    for (int e = 0; e <= 2; e++)
                    {
                        bool spans = e < 2
                            && from >= islandFrom[e] - 0.001f
                            && to <= islandTo[e] + 0.001f;
                        if (e < 2 && !spans)
                        {
                            continue;
                        }
                        // For the left band this start is 0, so no open stretch comes before it.
                        // The right band starts at its inner side, and e 2 ends at the right edge.
                        float lowUp = e < 2 ? lowerAt[e * 2] : 1f;      // this island, or the end
                        float lowUpRight = e < 2 ? crownAt[e * 2] : 1f;
                        // The open stretch below it gets walls at the gates
                        if (lowUp - priorTop > 0.002f || lowUpRight - priorTopRight > 0.002f)
                        {
                            var belowLeft = Vector3.Lerp(baseLeft, baseRight, priorTop);
                            var aboveLeft = Vector3.Lerp(baseLeft, baseRight, lowUp);
                            var belowRight = Vector3.Lerp(topLeft, topRight, priorTopRight);
                            var aboveRight = Vector3.Lerp(topLeft, topRight, lowUpRight);
                            var centre = (belowLeft + aboveLeft + belowRight + aboveRight) / 4f;
                            // Walls go across only where the piece starts right at the first gate
                            // line or ends at the second, closing the opening where it meets the
                            // plain gate ground. Each wall faces the opening's centre.
                            if (Mathf.Abs(from - exitAt) < 0.001f)
                            {
                                Wall(v, n, triangles, belowLeft, aboveLeft, centre);
                            }
                            if (Mathf.Abs(to - (1f - exitAt)) < 0.001f)
                            {
                                Wall(v, n, triangles, belowRight, aboveRight, centre);
                            }
                        }
                        if (e == 2)
                        {
                            break;
                        }
                        // In these names Left and Right mean the piece's start and end, not the
                        // strip's edges. The bare names lie on the band's first side, and the Up
                        // names on its second.
                        var bottomLeft = Vector3.Lerp(baseLeft, baseRight, lowerAt[e * 2]);
                        var bottomRight = Vector3.Lerp(topLeft, topRight, crownAt[e * 2]);
                        var bottomUpLeft = Vector3.Lerp(baseLeft, baseRight, lowerAt[e * 2 + 1]);
                        var bottomUpRight = Vector3.Lerp(topLeft, topRight, crownAt[e * 2 + 1]);
                        var bandCentre = (bottomLeft + bottomUpLeft + bottomRight + bottomUpRight) / 4f;
                        Quad(v, n, triangles, bottomLeft, bottomUpLeft, bottomUpRight, bottomRight, Vector3.zero);
                        // This wall runs along the band's side toward the middle: the right band's
                        // first side, or below, the left band's second side. Mirroring bandCentre
                        // through the edge's midpoint puts the facing point on the open side, so
                        // Wall turns the face toward the opening.
                        if (e == 1)
                        {
                            Wall(v, n, triangles, bottomLeft, bottomRight,
                                bottomLeft + bottomRight - bandCentre);
                        }
                        if (e == 0)
                        {
                            Wall(v, n, triangles, bottomUpLeft, bottomUpRight,
                                bottomUpLeft + bottomUpRight - bandCentre);
                        }
                        // And at the island's own ends, where they stand clear of the gates
                        if (Mathf.Abs(from - islandFrom[e]) < 0.001f && islandFrom[e] > exitAt + 0.001f)
                        {
                            Wall(v, n, triangles, bottomLeft, bottomUpLeft,
                                bottomLeft + bottomUpLeft - bandCentre);
                        }
                        if (Mathf.Abs(to - islandTo[e]) < 0.001f && islandTo[e] < 1f - exitAt - 0.001f)
                        {
                            Wall(v, n, triangles, bottomRight, bottomUpRight,
                                bottomRight + bottomUpRight - bandCentre);
                        }
                        // The next open stretch starts at this band's far side.
                        priorTop = lowerAt[e * 2 + 1];
                        priorTopRight = crownAt[e * 2 + 1];
                    }
                }
                // The UVs of each new vertex, measured across and down from this strip's middle
                for (int k = firstVert; k < v.Count; k++)
                {
                    var d = v[k] - middle;
                    // The UV is the offset from the strip's middle projected on across and down,
                    // scaled by Grain and shifted by grain. Vertices at the same spot on one strip
                    // therefore get the same UV whichever face they belong to.
                    uvs.Add(grain + new Vector2(
                        Vector3.Dot(d, acrossAt),
                        Vector3.Dot(d, downAt)) * Grain);
                }
            }
            // The caps
            foreach (var q in cut)
            {
                int firstVert = v.Count;
                Quad(v, n, triangles, q[0], q[1], q[2], q[3], Vector3.zero);
                // Each cap takes its grain from the same generator after all the strips.
                var grain = new Vector2(0.5f + (Roll(rng) * 0.2f), 0.5f + (Roll(rng) * 0.2f));
                for (int k = firstVert; k < v.Count; k++)
                {
                    // The caps are level, so their UVs come straight from x and z.
                    uvs.Add(grain + new Vector2(v[k].x, v[k].z) * Grain);
                }
            }
            var mesh = Build(CageName, v, n, triangles, uvs);
            // Tangents are derived from the UVs and normals, so this must come after Build has set
            // both.
            mesh.RecalculateTangents();
            return mesh;
        }

        // A band's half width as a fraction of the strip's width at s, widened where the strip runs skew
        private static float HalfBand(Vector3[] l, Vector3[] r, float s, float t, float half)
        {
            // across is the direction of the line lying fraction t of the way across (0 the left
            // edge, 1 the right), taken from s - 0.03 to s + 0.03. Along clamps s, so the window
            // shortens near the ends. skew is the sine of its angle to the cross span, held at
            // 0.35 or more.
            var left = Along(l, s);
            var span = Along(r, s) - left;
            var across = Vector3.Lerp(Along(l, s + 0.03f), Along(r, s + 0.03f), t)
                - Vector3.Lerp(Along(l, s - 0.03f), Along(r, s - 0.03f), t);
            float skew = Mathf.Max(0.35f, (Vector3.Cross(across.normalized, span.normalized)).magnitude);
            // For example, a half width of 0.204 on a span 0.6 wide gives 0.34 where the edge
            // meets the span square on, and 0.68 at a skew of 0.5, before Casing's 0.42 cap.
            return half / (span.magnitude * skew);
        }

        // A wall from an edge inward toward the centre, facing the given point
        private static void Wall(
            List<Vector3> verts, List<Vector3> normals, List<int> tris,
            Vector3 a, Vector3 b, Vector3 window)
        {
            // The inner edge is the outer one scaled toward the mesh centre, 22% of the way in.
            const float depth = 1f - 0.22f;
            var aIn = a * depth;
            var bIn = b * depth;
            var centre = (a + b + aIn + bIn) / 4f;
            // The inside point handed to Quad is window mirrored through the wall's centre, so the
            // face's normal points toward window.
            Quad(verts, normals, tris, a, b, bIn, aIn, (centre * 2f) - window);
        }

        private static Mesh Build(
            string name, List<Vector3> verts, List<Vector3> normals, List<int> tris, List<Vector2> uvs)
        {
            // Normals are set as given, not recalculated, so each quad keeps its own flat normal
            // on its own four vertices. All triangles go to one submesh.
            var m = new Mesh { name = name };
            m.SetVertices(verts);
            m.SetNormals(normals);
            // Without UVs, every vertex gets (0, 0).
            m.SetUVs(0, uvs ?? new List<Vector2>(new Vector2[verts.Count]));
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        // One quad, its normal turned away from the inside point and its triangles wound to match
        private static void Quad(List<Vector3> verts, List<Vector3> normals, List<int> tris,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside)
        {
            // The normal comes from the first triangle. When it points toward inside, shown by a
            // negative dot product with the vector from inside to the quad's centre, both the
            // normal and the winding are flipped so the front face and normal agree. Vertices are
            // never shared between quads.
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
            bool back = Vector3.Dot(normal, ((a + b + c + d) / 4f) - inside) < 0f;
            if (back)
            {
                normal = -normal;
            }
            int k = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            verts.Add(d);
            for (int i = 0; i < 4; i++)
            {
                normals.Add(normal);
            }
            if (back)
            {
                tris.Add(k); tris.Add(k + 2); tris.Add(k + 1);
                tris.Add(k); tris.Add(k + 3); tris.Add(k + 2);
                return;
            }
            tris.Add(k); tris.Add(k + 1); tris.Add(k + 2);
            tris.Add(k); tris.Add(k + 2); tris.Add(k + 3);
        }

        // --- Effects: the inside, the veins and the particles of one prefab ---------

        public static void Effects(
            GameObject prefab, CoreKind kind)
        {
            Transform crystal = null;
            Transform cage = null;
            // Both parts are searched for through all children, inactive ones included. If a name
            // repeats, the last one found is kept.
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == CrystalName) { crystal = t; }
                if (t.name == CageName) { cage = t; }
            }
            // Without both parts, as before Apply has run or after it returned false, the prefab
            // is left as it was.
            if (crystal == null || cage == null) { return; }
            var glow = crystal.GetComponent<CoreDayGlow>();
            if (glow != null)
            {
                glow.Mood = kind.Mood;
                glow.Lamp = prefab.GetComponentInChildren<Light>(true);
            }
            // One inner layer per skin, each added as a new child of the crystal.
            foreach (var skin in kind.Skins)
            {
                Inside(crystal, skin);
            }
            Veins(cage, kind);
            // The particle material is borrowed once from a particle renderer on the prefab
            if (_fxMaterial == null)
            {
                Material borrowed = null;
                foreach (var r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    // Only a material with _TintColor qualifies, since the copy's tint is set
                    // below.
                    if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_TintColor"))
                    {
                        borrowed = r.sharedMaterial;
                        break;
                    }
                }
                // When none qualifies, the core stops here after its inside and veins are made,
                // and the next prefab to run Effects tries again.
                if (borrowed == null)
                {
                    CoresPlugin.Log.LogWarning(
                        kind.Prefab + ": no particle material to borrow; this core has no particle effects");
                    return;
                }
                // The copy is kept in a static field, so every later core's emitters use it,
                // whichever prefab it came from.
                _fxMaterial = new Material(borrowed);
                _fxMaterial.name = CoreInfo.FxName;
                _fxMaterial.SetTexture("_MainTex", Dot());
                _fxMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                if (_fxMaterial.HasProperty("_InvFade")) { _fxMaterial.SetFloat("_InvFade", 3f); }
                CoresPlugin.Log.LogInfo(
                    "particle effects on shader " + _fxMaterial.shader.name);
            }

            // The holder is unscaled: the effects follow the core's turn but not its size
            var holder = cage.parent;
            // Setting the inverse of the holder's world scale as fx's local scale undoes the
            // holder's scale on each axis, while fx still follows the holder's position and
            // rotation.
            var scale = holder.lossyScale;
            var fx = new GameObject(CoreInfo.FxName);
            fx.AddComponent<CoreFx>();
            fx.layer = cage.gameObject.layer;
            fx.transform.SetParent(holder, false);
            fx.transform.localPosition = cage.localPosition;
            fx.transform.localScale = new Vector3(
                1f / scale.x, 1f / scale.y, 1f / scale.z);
            // The cage's world size is its local scale times the holder's, and 0.6 of that becomes
            // the base radius of the emitters' spawn spheres.
            float radius = cage.localScale.x * scale.x * 0.6f;
            Color hue = WelmemexCore.Looks.Full(kind.Tint);
            foreach (var shed in kind.Sheds)
            {
                Fx(fx, shed, hue, radius);
            }
        }

        /// <summary>
        /// Adds the four shared vein meshes under the casing's parent with a material made for this
        /// core. Nothing is added when the casing has no renderer or material.
        /// </summary>
        private static void Veins(Transform cage, CoreKind kind)
        {
            var meshRenderer = cage.GetComponent<MeshRenderer>();
            if (meshRenderer == null || meshRenderer.sharedMaterial == null)
            {
                return;
            }
            // Paler tints glow less: a pure hue (Pale 0) gives 2.2 and white (Pale 1) gives 2.2 ×
            // 0.55 = 1.21. Smothered cores take 0.8 of that.
            float boost = VeinGlow * (1f - (PaleGlowCut * Pale(kind.Tint)))
                * (kind.Smothered ? SmotheredGlow : 1f);
            // The pulse texture and vein meshes are built for the first core and reused. The
            // material is new for each core, because its emission colour follows the tint.
            if (_veinPulse == null) { _veinPulse = Pulse(); }
            if (_veinMeshes == null) { VeinMeshes(); }
            var material = new Material(meshRenderer.sharedMaterial);
            WelmemexCore.Looks.StripTextures(material);
            material.name = "nif_core_vein";
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", new Color(0f, 0f, 0f, 1f)); // no diffuse of its own
            }
            material.SetTexture("_MainTex", _veinPulse);
            WelmemexCore.Looks.Fade(material, (int)RenderQueue.Transparent);
            var lit = WelmemexCore.Looks.Full(kind.Tint) * boost;
            lit.a = 1f;
            material.SetColor("_EmissionColor", lit);
            material.SetTexture("_EmissionMap", _veinPulse);
            material.EnableKeyword("_EMISSION");
            for (int i = 0; i < _veinMeshes.Length; i++)
            {
                var part = WelmemexCore.Looks.Part(
                    cage.parent, "nif_core_vein_" + i, cage.gameObject.layer,
                    _veinMeshes[i], new[] { material });
                // Each vein copies the cage's local position, rotation and scale under the same
                // parent, since the vein meshes are built in the casing's mesh units.
                part.transform.localPosition = cage.localPosition;
                part.transform.localRotation = cage.localRotation;
                part.transform.localScale = cage.localScale;
                var veinRenderer = part.GetComponent<MeshRenderer>();
                veinRenderer.shadowCastingMode = ShadowCastingMode.Off;
                veinRenderer.receiveShadows = false;
                var vein = part.AddComponent<CoreVeins>();
                // The length comes from the same index, so each vein gets its own total run.
                vein.Length = _veinLengths[i];
            }
        }

        // Two rows of texels: the first off, the second a bright band fading out either side of its middle
        private static Texture2D Pulse()
        {
            const int Size = 128;
            const float Soft = 0.12f;
            var painted = new Color[Size * 2];
            for (int i = 0; i < Size; i++)
            {
                // Row 1 is a Gaussian along U centred at 0.5 with width 0.12. For example, column
                // 79 sits at 0.621, about one width from the middle, and gets about 0.36. The
                // first and last columns are forced to 0, so clamped sampling past either end
                // reads nothing.
                float height = (i + 0.5f) / Size;
                float wide = Mathf.Exp(
                    -Mathf.Pow((height - 0.5f) / Soft, 2f));
                if (i == 0 || i == Size - 1) { wide = 0f; }
                painted[i] = new Color(0f, 0f, 0f, 0f);
                painted[Size + i] = new Color(wide, wide, wide, wide);
            }
            return WelmemexCore.Looks.Picture(
                "nif_core_pulse", Size, 2, painted, false,
                TextureWrapMode.Clamp, FilterMode.Bilinear);
        }

        // One vein for each body strip: maybe down from the top cap, along the upper slope,
        // along the body, down the lower slope and maybe on to the bottom cap
        private static void VeinMeshes()
        {
            var lefts = new List<Vector3[]>();
            var rights = new List<Vector3[]>();
            var cuts = new List<Vector3[]>();
            Strips(lefts, rights, cuts);
            // Fixed seed and fixed order of draws. Per side there are two for the cap runs, one
            // each for the slope runs when they are not forced, then the starts and ends, then the
            // strays and widths in Vein. Adding or removing a draw changes every later vein.
            var rng = new System.Random(7762);
            var top = new Vector3(0f, CapAt, 0f);
            var bottom = new Vector3(0f, -CapAt, 0f);
            _veinMeshes = new Mesh[4];
            _veinLengths = new float[4];
            for (int q = 0; q < 4; q++)
            {
                // Each vein follows the left edges of side q's three strips, which is the line on
                // corner q.
                var upper = lefts[q * 3];
                var body = lefts[q * 3 + 1];
                var lower = lefts[q * 3 + 2];
                var bodyRight = rights[q * 3 + 1];
                float from, to;
                // The body run keeps to the stretch Reach gives the island on corner q, which is
                // the left band of that side's body strip in Casing. It is pulled a further 0.03
                // away from its gate.
                Reach(End(body, bodyRight), q, out from, out to);
                if (q % 2 == 0)
                {
                    from += 0.03f;
                }
                else
                {
                    to -= 0.03f;
                }
                var paths = new List<List<Vector3>>();
                var outs = new List<Vector3>();
                // Each cap run has a 60% chance. A slope run is forced when its cap run is on, and
                // is otherwise taken 70% of the time.
                bool fromTop = rng.NextDouble() < 0.6;
                bool toBottom = rng.NextDouble() < 0.6;
                bool upperRun = fromTop || rng.NextDouble() < 0.7;
                bool lowerRun = toBottom || rng.NextDouble() < 0.7;
                if (fromTop)
                {
                    // A cap run goes from the cap's centre to the corner, using the cap's up or
                    // down as its outward direction. The zero outward given to the other paths
                    // tells Vein to point outward from the upright axis.
                    paths.Add(Line(top, upper[0], 4));
                    outs.Add(Vector3.up);
                }
                if (upperRun)
                {
                    // Without a cap run, the upper slope run starts at a random point in its first
                    // 60%.
                    float start = fromTop ? 0f : (float)rng.NextDouble() * 0.6f;
                    paths.Add(Line(Vector3.Lerp(upper[0], upper[1], start), upper[1], 6));
                    outs.Add(Vector3.zero);
                }
                // Without the slope run beside it, the body run starts somewhere in the first 40%
                // of its stretch or ends in the last 40%, so the vein stops short on that side.
                float begin = upperRun ? from : Mathf.Lerp(from, to, (float)rng.NextDouble() * 0.4f);
                float end = lowerRun ? to : Mathf.Lerp(from, to, 0.6f + ((float)rng.NextDouble() * 0.4f));
                var run = new List<Vector3>();
                for (int k = 0; k <= Slices; k++)
                {
                    run.Add(Along(body, Mathf.Lerp(begin, end, k / (float)Slices)));
                }
                paths.Add(run);
                outs.Add(Vector3.zero);
                if (lowerRun)
                {
                    // Without a bottom cap run, the lower slope run stops somewhere between 40%
                    // and all of the way down.
                    float stop = toBottom ? 1f : 0.4f + ((float)rng.NextDouble() * 0.6f);
                    paths.Add(Line(lower[0], Vector3.Lerp(lower[0], lower[1], stop), 6));
                    outs.Add(Vector3.zero);
                }
                if (toBottom)
                {
                    paths.Add(Line(lower[1], bottom, 4));
                    outs.Add(Vector3.down);
                }
                var verts = new List<Vector3>();
                var normals = new List<Vector3>();
                var tris = new List<int>();
                var uvs = new List<Vector2>();
                float length = 0f;
                // last starts at the first point, so the first path adds no jump to the length.
                // Later paths add the gap from where the previous one ended, such as the jump from
                // the body's top corner to the body run's start on even sides.
                var last = paths[0][0];
                for (int k = 0; k < paths.Count; k++)
                {
                    // length is passed through each path, so U keeps counting along the whole vein
                    // and the stored length is its total.
                    length = Vein(verts, normals, tris, uvs, paths[k], outs[k], rng, length, ref last);
                }
                _veinMeshes[q] = Build("nif_core_vein_" + q, verts, normals, tris, uvs);
                _veinLengths[q] = length;
            }
        }

        /// <summary>
        /// Returns pieces + 1 evenly spaced points from a to b, both ends included.
        /// </summary>
        private static List<Vector3> Line(Vector3 a, Vector3 b, int pieces)
        {
            var line = new List<Vector3>();
            for (int k = 0; k <= pieces; k++)
            {
                line.Add(Vector3.Lerp(a, b, k / (float)pieces));
            }
            return line;
        }

        // One stretch of vein along a path: a flat top standing proud of the surface and two
        // sides reaching under it, the U coordinate the length run so far
        private static float Vein(List<Vector3> verts, List<Vector3> normals, List<int> tris, List<Vector2> uvs,
            List<Vector3> path, Vector3 fixedOut, System.Random rng, float u, ref Vector3 last)
        {
            int count = path.Count;
            var at = new Vector3[count];
            var outward = new Vector3[count];
            var side = new Vector3[count];
            var leftTop = new Vector3[count];
            var rightTop = new Vector3[count];
            var leftDeep = new Vector3[count];
            var rightDeep = new Vector3[count];
            var along = new float[count];
            for (int k = 0; k < count; k++)
            {
                // Outward is the given direction, or else the horizontal direction from the
                // upright axis to the point. The side direction is square to outward and to the
                // path's heading, which comes from the neighbouring points, or from one side at
                // the ends.
                outward[k] = fixedOut != Vector3.zero
                    ? fixedOut
                    : new Vector3(path[k].x, 0f, path[k].z).normalized;
                var ahead = (path[Mathf.Min(k + 1, count - 1)] - path[Mathf.Max(k - 1, 0)]).normalized;
                side[k] = Vector3.Cross(outward[k], ahead).normalized;
                // Interior points move sideways by up to VeinWander, one Roll each.
                float stray = k == 0 || k == count - 1 ? 0f : Roll(rng) * VeinWander;
                at[k] = path[k] + (side[k] * stray);
            }
            // U first adds the jump from the previous stretch's end, then each step between
            // points, so along holds the distance run over the whole vein so far.
            u += (at[0] - last).magnitude;
            for (int k = 0; k < count; k++)
            {
                if (k > 0)
                {
                    u += (at[k] - at[k - 1]).magnitude;
                }
                along[k] = u;
                // One draw per point sets the width at that point.
                float half = VeinHalf * (0.65f + (0.6f * (float)rng.NextDouble()));
                leftTop[k] = at[k] + (outward[k] * VeinProud) - (side[k] * half);
                rightTop[k] = at[k] + (outward[k] * VeinProud) + (side[k] * half);
                leftDeep[k] = leftTop[k] - (outward[k] * 0.07f);
                rightDeep[k] = rightTop[k] - (outward[k] * 0.07f);
            }
            last = at[count - 1];
            for (int k = 0; k + 1 < count; k++)
            {
                // The inside point sits 0.1 inward of the segment's middle, so Quad turns the top
                // and both sides outward.
                var inside = ((at[k] + at[k + 1]) * 0.5f) - (outward[k] * 0.1f);
                // Every face has V fixed at 0.5 and U equal to the run length at each end. This
                // matches Quad's vertex order: the top takes A, A, B, B and each side A, B, B, A.
                var uvA = new Vector2(along[k], 0.5f);
                var uvB = new Vector2(along[k + 1], 0.5f);
                Quad(verts, normals, tris, leftTop[k], rightTop[k], rightTop[k + 1], leftTop[k + 1], inside);
                uvs.Add(uvA);
                uvs.Add(uvA);
                uvs.Add(uvB);
                uvs.Add(uvB);
                Quad(verts, normals, tris, leftTop[k], leftTop[k + 1], leftDeep[k + 1], leftDeep[k], inside);
                uvs.Add(uvA);
                uvs.Add(uvB);
                uvs.Add(uvB);
                uvs.Add(uvA);
                Quad(verts, normals, tris, rightTop[k], rightTop[k + 1], rightDeep[k + 1], rightDeep[k], inside);
                uvs.Add(uvA);
                uvs.Add(uvB);
                uvs.Add(uvB);
                uvs.Add(uvA);
            }
            return u;
        }

        /// <summary>
        /// Looks for a saturated colour on the Eitr prefab: first on its light, then on each
        /// renderer's materials in the order emission, tint, main colour. The first one found is
        /// passed through Looks.Full, and the blue is used when none is found. Nothing is cached,
        /// so each skin with a positive EitrGlow repeats the lookup and its log line.
        /// </summary>
        private static Color RefinedEitr()
        {
            var fallback = new Color(0.35f, 0.55f, 1f);
            var source = PrefabManager.Instance.GetPrefab("Eitr");
            if (source == null)
            {
                CoresPlugin.Log.LogWarning("no Eitr item to take the colour of refined eitr from; using a blue");
                return fallback;
            }

            var light = source.GetComponentInChildren<Light>(true);
            if (light != null && Saturated(light.color))
            {
                CoresPlugin.Log.LogInfo("refined eitr colour from its light: " + light.color);
                return WelmemexCore.Looks.Full(light.color);
            }
            foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in renderer.sharedMaterials)
                {
                    if (m == null)
                    {
                        continue;
                    }
                    foreach (var name in new[] { "_EmissionColor", "_TintColor", "_Color" })
                    {
                        if (!m.HasProperty(name))
                        {
                            continue;
                        }

                        var c = m.GetColor(name);
                        if (Saturated(c))
                        {
                            CoresPlugin.Log.LogInfo("refined eitr colour from " + renderer.name + " " + name + ": " + c);
                            return WelmemexCore.Looks.Full(c);
                        }
                    }
                }
            }
            CoresPlugin.Log.LogWarning("the Eitr item has no colour to its light or glow; using a blue");
            return fallback;
        }

        // A colour clear enough of grey and of black to call a hue
        private static bool Saturated(Color c)
        {
            float top = c.maxColorComponent;
            float low = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // The test compares the spread between the strongest and weakest channels with the
            // strongest. For example, (0.4, 0.4, 0.5) gives 0.2 and fails, while (0.2, 0.4, 0.5)
            // gives 0.6 and passes. Anything whose strongest channel is 0.05 or below fails.
            return top > 0.05f && (top - low) / top > 0.25f;
        }

        // How pale a colour is: its weakest channel against its strongest
        private static float Pale(Color c)
        {
            // Pure hues give 0, and greys and white give 1. Black gives 0 because the divisor is
            // held at 0.001. For example, (1, 0.5, 0.5) gives 0.5.
            return Mathf.Min(c.r, Mathf.Min(c.g, c.b)) / Mathf.Max(0.001f, c.maxColorComponent);
        }

        // One particle emitter under the effects holder
        private static void Fx(GameObject holder, Shed shed, Color hue, float radius)
        {
            var emitter = new GameObject("nif_core_fx_" + shed.Name);
            emitter.layer = holder.layer;
            emitter.transform.SetParent(holder.transform, false);
            var system = emitter.AddComponent<ParticleSystem>();
            var main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = shed.Life;
            // Particles start still and take all their motion from velocity over lifetime, a
            // random value between VelMin and VelMax on each world axis.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(shed.SizeMin, shed.SizeMax);
            main.startColor = shed.Colour(hue);
            main.gravityModifier = shed.Gravity;
            // World simulation leaves particles where they were shed when the core moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            // The cap is the steady count, rate times lifetime rounded up, plus four. For example,
            // a rate of 8 over 2.5 seconds gives 24.
            main.maxParticles = Mathf.CeilToInt(shed.Rate * shed.Life) + 4;
            var emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = shed.Rate;
            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // Particles spawn within a sphere of the effects radius times Spread.
            shape.radius = radius * shed.Spread;
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(shed.VelMin.x, shed.VelMax.x);
            velocity.y = new ParticleSystem.MinMaxCurve(shed.VelMin.y, shed.VelMax.y);
            velocity.z = new ParticleSystem.MinMaxCurve(shed.VelMin.z, shed.VelMax.z);
            var fade = system.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Alpha reaches 1 at 15% of life, holds until 70% and fades out.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(1f, 0.7f),
                    new GradientAlphaKey(0f, 1f),
                });
            fade.color = new ParticleSystem.MinMaxGradient(gradient);
            var renderer = emitter.GetComponent<ParticleSystemRenderer>();
            // Effects sets _fxMaterial before it calls Fx.
            renderer.sharedMaterial = _fxMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (shed.Streak)
            {
                // Streak particles are stretched along their velocity.
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.12f;
                renderer.lengthScale = 1.6f;
            }
        }

        // A soft round dot for the particles
        private static Texture2D Dot()
        {
            const int Size = 32;
            var pixels = new Color[Size * Size];
            for (int row = 0; row < Size; row++)
            {
                for (int col = 0; col < Size; col++)
                {
                    float far = Vector2.Distance(
                        new Vector2(col + 0.5f, row + 0.5f), new Vector2(16f, 16f)) / 16f;
                    // Alpha is the square of one minus the distance from the centre in half
                    // widths. That gives 1 at the middle, 0.25 at 8 texels out, and 0 from 16
                    // texels out, corners included.
                    float near = Mathf.Clamp01(1f - far);
                    pixels[(row * Size) + col] = new Color(1f, 1f, 1f, near * near);
                }
            }
            return WelmemexCore.Looks.Picture(
                "nif_core_dot", Size, Size, pixels, false,
                TextureWrapMode.Clamp, FilterMode.Bilinear);
        }

        // --- The icon ------------------------------------------------------------

        // The crystal and its casing drawn at 256 and boxed down to 64, over a soft halo of the hue
        public static Sprite Icon(CoreKind kind, float pixelsPerUnit)
        {
            // The meshes are built here too, so an icon can be made before any prefab is dressed.
            if (_crystal == null) { _crystal = Solid(); }
            if (_cage == null) { _cage = Casing(); }
            const int Big = 256;
            const int Small = 64;
            var colour = new Color[Big * Big];
            var depth = new float[Big * Big];
            for (int k = 0; k < depth.Length; k++)
            {
                depth[k] = float.MaxValue;
            }
            // IconHue overrides the tint when it is set.
            Color hue = kind.IconHue ?? WelmemexCore.Looks.Full(kind.Tint);
            float lit = kind.Smothered ? SmotheredGlow : 1f;
            var turn = Quaternion.Euler(-14f, 105f, 15f);
            var sun = new Vector3(-0.45f, 0.75f, -0.5f).normalized;
            // The farthest vertex of either mesh is a cap corner, 0.25 out and 0.86 up, about
            // 0.8956 from the centre. This scale puts it 110 pixels out, within the buffer's
            // 128-pixel half width at any turn.
            const float scale = 122.82828f;
            // The crystal is drawn first, then the casing. The shared depth buffer decides each
            // pixel, and on equal depth the one drawn first stays.
            Draw(colour, depth, Big, _crystal, turn, CoreSize, scale, normal =>
            {
                // Faces turned toward the viewer are lightened more, from 8% to 38% toward white,
                // and smothered cores are dimmed to 0.8.
                var c = Color.Lerp(hue, Color.white, 0.08f + (0.3f * Mathf.Abs(normal.z))) * lit;
                c.a = 1f;
                return c;
            });
            var stone = new Color(0.3f, 0.25f, 0.19f);
            Draw(colour, depth, Big, _cage, turn, 1f, scale, normal =>
            {
                // The stone shade is 0.45 of ambient plus up to 0.75 from the sun, with 7% of the
                // hue added.
                var c = (stone * (0.45f + (0.75f * Mathf.Max(0f, Vector3.Dot(normal, sun))))) + (hue * 0.07f);
                c.a = 1f;
                return c;
            });
            // Each icon pixel averages a 4 by 4 block of the big buffer, weighting colour by
            // alpha. Every drawn pixel has alpha 1, so cover is the share of the 16 that were
            // drawn.
            var pixels = new Color[Small * Small];
            for (int row = 0; row < Small; row++)
            {
                for (int col = 0; col < Small; col++)
                {
                    var sum = new Color(0f, 0f, 0f, 0f);
                    for (int dy = 0; dy < 4; dy++)
                    {
                        for (int dx = 0; dx < 4; dx++)
                        {
                            var p = colour[(((row * 4) + dy) * Big) + (col * 4) + dx];
                            sum.r += p.r * p.a;
                            sum.g += p.g * p.a;
                            sum.b += p.b * p.a;
                            sum.a += p.a;
                        }
                    }
                    float cover = sum.a / 16f;
                    // An empty block takes the hue, which then shows only as much as the halo
                    // allows.
                    var body = sum.a > 0f
                        ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, 1f)
                        : hue;
                    float far = Vector2.Distance(
                        new Vector2(col + 0.5f, row + 0.5f), new Vector2(32f, 32f)) / 32f;
                    // The halo falls off as the square of one minus the distance from the icon's
                    // centre. For example, a half-covered pixel halfway out has a halo of 0.25 ×
                    // 0.55 = 0.1375 and an alpha of 0.1375 + 0.8625 × 0.5, about 0.569.
                    float halo = Mathf.Pow(Mathf.Clamp01(1f - far), 2f) * (kind.Smothered ? 0.3f : 0.55f);
                    var glow = hue;
                    glow.a = halo;
                    var mixed = Color.Lerp(glow, body, cover);
                    mixed.a = Mathf.Lerp(halo, 1f, cover);
                    pixels[(row * Small) + col] = mixed;
                }
            }
            var texture = WelmemexCore.Looks.Picture(
                null, Small, Small, pixels, false, TextureWrapMode.Clamp, FilterMode.Bilinear);
            // The sprite covers the whole texture with a full-rect mesh and a centred pivot.
            return Sprite.Create(texture, new Rect(0f, 0f, Small, Small), new Vector2(0.5f, 0.5f),
                pixelsPerUnit, 0u, SpriteMeshType.FullRect);
        }

        // A mesh rasterised into a colour and depth buffer, each face one flat shade
        private static void Draw(Color[] colour, float[] depth, int big, Mesh mesh,
            Quaternion turn, float size, float scale, Func<Vector3, Color> shade)
        {
            var v = mesh.vertices;
            var t = mesh.triangles;
            var pixel = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // This is an orthographic projection: vertices are scaled by size, turned, and
                // mapped to pixels with x and y measured from the buffer's centre. z is kept as
                // depth, with smaller values nearer.
                var p = turn * (v[i] * size);
                pixel[i] = new Vector3(
                    (big * 0.5f) + (p.x * scale), (big * 0.5f) + (p.y * scale), p.z);
            }
            for (int i = 0; i < t.Length; i += 3)
            {
                var a = pixel[t[i]];
                var b = pixel[t[i + 1]];
                var c = pixel[t[i + 2]];
                float area = ((b.x - a.x) * (c.y - a.y)) - ((c.x - a.x) * (b.y - a.y));
                // Triangles seen edge on are skipped, since the weights below divide by their
                // area.
                if (Mathf.Abs(area) < 0.0001f) { continue; }
                var normal = Vector3.Cross(
                    turn * (v[t[i + 1]] - v[t[i]]), turn * (v[t[i + 2]] - v[t[i]])).normalized;
                // The normal is flipped so its z is at most 0, pointing toward the viewer, before
                // shading.
                if (normal.z > 0f) { normal = -normal; } // no winding is taken for granted
                var lit = shade(normal);
                int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
                int x1 = Mathf.Min(big - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
                int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
                int y1 = Mathf.Min(big - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
                for (int py = y0; py <= y1; py++)
                {
                    for (int px = x0; px <= x1; px++)
                    {
                        float cx = px + 0.5f;
                        float cy = py + 0.5f;
                        // u, w and k are the barycentric weights of a, b and c at the pixel
                        // centre. Dividing by the signed area makes all three non-negative inside
                        // the triangle for either winding, so no faces are culled.
                        float u = ((b.x - cx) * (c.y - cy) - ((c.x - cx) * (b.y - cy))) / area;
                        float w = ((c.x - cx) * (a.y - cy) - ((a.x - cx) * (c.y - cy))) / area;
                        float k = 1f - u - w;
                        if (u < 0f || w < 0f || k < 0f) { continue; }
                        // Depth is interpolated with the same weights and tested against the
                        // buffer.
                        float z = (a.z * u) + (b.z * w) + (c.z * k);
                        int idx = (py * big) + px;
                        if (z >= depth[idx]) { continue; } // something nearer is already drawn here
                        depth[idx] = z;
                        colour[idx] = lit;
                    }
                }
            }
        }

        // --- The heart's inside -----------------------------------------------------

        // One inner layer: a copy of the crystal mesh, its UVs warped, showing one picture
        private static void Inside(Transform crystal, Skin skin)
        {
            // The glow is the refined eitr colour scaled by EitrGlow when that is positive, and
            // otherwise the skin's own Light.
            Color glow = skin.EitrGlow > 0f ? RefinedEitr() * skin.EitrGlow : skin.Light;
            var filter = crystal.GetComponent<MeshFilter>();
            var renderer = crystal.GetComponent<MeshRenderer>();
            // Without a filter, mesh, renderer or material on the crystal, no layer is added.
            if (filter == null || filter.sharedMesh == null || renderer == null
                || renderer.sharedMaterial == null)
            {
                return;
            }
            var source = filter.sharedMesh;
            var vertices = source.vertices;
            var warp = new List<Vector2>(vertices.Length);
            foreach (var p in vertices)
            {
                // UVs come from a slanted planar projection of the crystal's own vertices, bent by
                // sine waves. Meander shifts across with height, Wander shifts down with across,
                // and Channel squeezes down where cos(across × 2.2) is positive; Size scales both.
                // With the three bends at zero and Size 1, this is the plain slanted projection.
                float across = p.x + (p.z * 0.56f);
                float down = p.y + (p.z * 0.37f);
                warp.Add(new Vector2(
                    across + (skin.Meander * Mathf.Sin((down * 4.2f) + skin.Bend)),
                    (down + (skin.Wander * Mathf.Sin((across * 4.5f) + 0.8f)))
                        * (1f - (skin.Channel * Mathf.Max(0f, Mathf.Cos(across * 2.2f))))) * skin.Size);
            }
            var mesh = new Mesh();
            mesh.name = "nif_core_" + skin.Name;
            // The new mesh reuses the source's vertices, normals and triangles, and only its UVs
            // differ.
            mesh.vertices = vertices;
            mesh.normals = source.normals;
            mesh.triangles = source.triangles;
            mesh.SetUVs(0, warp);
            mesh.RecalculateBounds();
            var picture = Picture(skin.Picture);
            // The layer glows only when some channel of the glow colour is above 0.001. Otherwise
            // its emission is black and it has no emission map.
            bool lights = glow.maxColorComponent > 0.001f;
            var material = new Material(renderer.sharedMaterial);
            WelmemexCore.Looks.StripTextures(material);
            material.name = "nif_core_" + skin.Name;
            var body = skin.Body;
            // The body colour goes to _Color and to CoreInside with an alpha of 0.
            body.a = 0f;
            if (material.HasProperty("_Color")) { material.SetColor("_Color", body); }
            if (material.HasProperty("_Glossiness")) { material.SetFloat("_Glossiness", 0f); }
            if (material.HasProperty("_Metallic")) { material.SetFloat("_Metallic", 0f); }
            material.SetTexture("_MainTex", picture);
            // The faded layer is queued after transparent by its Order, so higher orders draw
            // later.
            WelmemexCore.Looks.Fade(
                material, (int)RenderQueue.Transparent + skin.Order);
            // For Shift, Spread and Creep, the fade setup is replaced by a cutout one: no
            // blending, depth written, alpha test with a cutoff of 1, and the alpha-test queue
            // plus Order. Every other way keeps the faded setup.
            switch (skin.Way)
            {
                case SkinWay.Shift:
                case SkinWay.Spread:
                case SkinWay.Creep:
                    if (material.HasProperty("_Mode")) { material.SetFloat("_Mode", 1f); } // cutout
                    material.SetInt("_SrcBlend", (int)BlendMode.One);
                    material.SetInt("_DstBlend", (int)BlendMode.Zero);
                    material.SetInt("_ZWrite", 1);
                    material.EnableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.SetOverrideTag("RenderType", "TransparentCutout");
                    material.SetFloat("_Cutoff", 1f);
                    material.renderQueue = (int)RenderQueue.AlphaTest + skin.Order;
                    break;
            }
            glow.a = 1f;
            material.SetColor("_EmissionColor", lights ? glow : Color.black);
            material.SetTexture("_EmissionMap", lights ? picture : null);
            if (lights)
            {
                material.EnableKeyword("_EMISSION");
            }
            else
            {
                material.DisableKeyword("_EMISSION");
            }
            var inside = WelmemexCore.Looks.Part(
                crystal, "nif_core_" + skin.Name, crystal.gameObject.layer, mesh, new[] { material });
            // Each layer sits just outside the crystal and outside every lower order, a hundredth
            // further for each step. For example, order 2 gives 1.035.
            inside.transform.localScale = Vector3.one * (1.015f + (0.01f * skin.Order));
            var insideRenderer = inside.GetComponent<MeshRenderer>();
            insideRenderer.shadowCastingMode = ShadowCastingMode.Off;
            insideRenderer.receiveShadows = false;
            // CoreInside receives the skin's motion settings, plus the same body and light values
            // that were put on the material.
            var drawing = inside.AddComponent<CoreInside>();
            drawing.Way = skin.Way;
            drawing.Body = body;
            drawing.Most = skin.Most;
            drawing.DriftAcross = skin.DriftAcross;
            drawing.DriftDown = skin.DriftDown;
            drawing.Together = skin.Together;
            drawing.Light = lights ? glow : Color.black;
            drawing.Round = skin.Round;
            drawing.Swing = skin.Swing;
        }

        private static Texture2D Picture(SkinPicture kind)
        {
            if (_pictures.TryGetValue(kind, out var cached))
            {
                return cached;
            }
            // Dots use a 64-texel picture, and every other kind a 128-texel one.
            int size = kind == SkinPicture.Dots ? 64 : 128;

            var pixels = new Color[size * size];
            // Where the dots are: one spot per cell, some of them empty
            Vector3[] spots = null;
            if (kind == SkinPicture.Dots)
            {
                // The seed depends on the kind. The 36 spots are one per cell of a 6 by 6 grid,
                // each centred between 0.3 and 0.7 of its cell; 45% get a radius of 0.1 to 0.2
                // cells, and the rest get 0 and stay empty.
                var rng = new System.Random(7781 + (int)kind);
                spots = new Vector3[36];
                for (int k = 0; k < spots.Length; k++)
                {
                    spots[k] = new Vector3(
                        0.3f + (0.4f * (float)rng.NextDouble()),
                        0.3f + (0.4f * (float)rng.NextDouble()),
                        rng.NextDouble() < 0.45 ? 0.1f + (0.1f * (float)rng.NextDouble()) : 0f);
                }
            }
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    // u and v run from 0 to just under 1, so the Dots cell index stays within 0 to
                    // 5.
                    float u = col / (float)size;
                    float v = row / (float)size;
                    float alpha = 0f;
                    switch (kind)
                    {
                        case SkinPicture.Clouds:
                            {
                                // Three octaves of 3, 6 and 12 cells, weighted 0.55, 0.3 and 0.15,
                                // keep weave within 0 to 1. Alpha rises smoothly from 0 at 0.42 to
                                // 1 at 0.7.
                                float weave = (0.55f * Cloud(u, v, 3, 11f))
                                    + (0.3f * Cloud(u, v, 6, 47f))
                                    + (0.15f * Cloud(u, v, 12, 83f));
                                alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, 0.7f, weave));
                                break;
                            }
                        case SkinPicture.Runs:
                            {
                                // The noise has more cells across than down, 7 by 2 and 13 by 3,
                                // so its features stretch along V. Alpha ramps from 0.34 to 0.64.
                                var weave = (0.6f * Cloud(u, v, 7, 2, 23f))
                                    + (0.4f * Cloud(u, v, 13, 3, 71f));
                                alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.34f, 0.64f, weave));
                                break;
                            }
                        case SkinPicture.Frost:
                            {
                                // Bright ridges where the noise crosses its middle, brighter in patches
                                var weave = (0.5f * Cloud(u, v, 7, 19f))
                                    + (0.3f * Cloud(u, v, 14, 61f))
                                    + (0.2f * Cloud(u, v, 28, 97f));
                                // The ridge is 1 where weave is 0.5. For example, a weave of 0.45
                                // gives 0.9, and line is then about 0.53.
                                var ridge = 1f - Mathf.Abs((weave * 2f) - 1f);
                                float line = Mathf.InverseLerp(0.8f, 0.99f, ridge);
                                // Patches from a coarse 3-cell noise keep the dimmest ridges at
                                // 0.35 of full.
                                var patches = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.7f, Cloud(u, v, 3, 131f)));
                                alpha = line * (0.35f + (0.65f * patches));
                                break;
                            }
                        case SkinPicture.Dots:
                            {
                                // A scatter of bright dots over a clear ground
                                int cellCol = Mathf.FloorToInt(u * 6f);
                                int cellRow = Mathf.FloorToInt(v * 6f);
                                // Distances are in cell units from the cell's spot. Alpha is 1
                                // within 60% of the spot's radius and falls to 0 at the radius,
                                // and empty cells stay at 0. For example, a radius of 0.15 gives
                                // full alpha out to 0.09 and none past 0.15.
                                var spot = spots[(cellRow * 6) + cellCol];
                                float far = Vector2.Distance(
                                    new Vector2((u * 6f) - cellCol, (v * 6f) - cellRow),
                                    new Vector2(spot.x, spot.y));
                                alpha = spot.z > 0f
                                    ? Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(spot.z * 0.6f, spot.z, far))
                                    : 0f;
                                break;
                            }
                        case SkinPicture.Seam:
                            {
                                // Thin cracks where the noise crosses its middle
                                var weave = (0.55f * Cloud(u, v, 3, 11f))
                                    + (0.3f * Cloud(u, v, 6, 47f))
                                    + (0.15f * Cloud(u, v, 12, 83f));
                                // This uses the same weave as Clouds but a narrower ridge window,
                                // 0.88 to 0.995. Patches from a 2-cell noise keep the dimmest
                                // cracks at 0.45.
                                var ridge = 1f - Mathf.Abs((weave * 2f) - 1f);
                                float line = Mathf.InverseLerp(0.88f, 0.995f, ridge);
                                var patches = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.7f, Cloud(u, v, 2, 181f)));
                                alpha = line * (0.45f + (0.55f * patches));
                                break;
                            }
                        case SkinPicture.Streams:
                        case SkinPicture.Streams2:
                            {
                                // The same kind of runs either way, each with its own seeds and threshold
                                var first = kind == SkinPicture.Streams;
                                var weave = (0.6f * Cloud(u, v, 7, 2, first ? 223f : 331f))
                                    + (0.4f * Cloud(u, v, 13, 3, first ? 271f : 373f));
                                alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                                    first ? 0.5f : 0.45f, first ? 0.72f : 0.7f, weave));
                                break;
                            }
                        case SkinPicture.Plates:
                        case SkinPicture.Rim:
                            {
                                // Plates between the cracks of a jittered cell pattern, or their rims
                                float gap = PlateGap(u, v);
                                if (kind == SkinPicture.Rim)
                                {
                                    // Rim is 0 where gap is below 0.15 and full above 0.27.
                                    alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.27f, gap));
                                }
                                else
                                {
                                    // For plates, reach varies from 0.26 to 0.36 with noise. Alpha
                                    // is 0.5 at gap equal to reach and climbs 6 per unit, so it is
                                    // full about 0.083 past reach and empty 0.083 short of it. For
                                    // example, a gap of 0.3 with reach 0.31 gives 0.44.
                                    float reach = 0.26f + (0.1f * Cloud(u, v, 3, 311f));
                                    alpha = Mathf.Clamp01((gap - reach) * 6f + 0.5f);
                                }
                                break;
                            }
                        case SkinPicture.Curtain:
                        case SkinPicture.Curtain2:
                        case SkinPicture.Fringe:
                            {
                                // Vertical streaks, hanging from a line and fading below it
                                var seedA = kind == SkinPicture.Curtain2 ? 211f : 29f;
                                var seedB = kind == SkinPicture.Curtain2 ? 263f : 67f;
                                // The 18 by 1 and 37 by 2 noise gives many narrow columns that
                                // change little with V.
                                var mass = Mathf.SmoothStep(
                                    0f, 1f, Mathf.InverseLerp(0.42f, 0.8f, (0.6f * Cloud(u, v, 18, 1, seedA))
                                        + (0.4f * Cloud(u, v, 37, 2, seedB))));
                                // lean is v - 0.835 wrapped into 0 to 1. It is 0 at v 0.835, grows
                                // with v to 0.165 at the top edge, and carries on from 0.165 at v
                                // 0.
                                float lean = v - 0.835f;
                                lean -= Mathf.Floor(lean);
                                if (kind == SkinPicture.Fringe)
                                {
                                    // A Fringe is a band from lean about 0.132 to 0.66, full
                                    // between 0.36 and 0.45, scaled by the streak mass.
                                    alpha = mass
                                        * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.132f, 0.36f, lean))
                                        * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 0.66f, lean)));
                                }
                                else
                                {
                                    // A Curtain rises from 0 to full over the first 0.035 of lean,
                                    // then falls as (1 - lean / 0.6) to the power 1.5, reaching
                                    // nothing at 0.6. The 0.04 floor keeps a faint fill between
                                    // streaks; for example, a lean of 0.3 keeps about 0.35 of the
                                    // streak value.
                                    alpha = (0.04f + (0.96f * mass))
                                        * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.035f, lean))
                                        * Mathf.Pow(Mathf.Clamp01(1f - (lean / 0.6f)), 1.5f);
                                }
                                break;
                            }
                    }
                    // The picture carries only alpha, and its white colour leaves the hue to the
                    // material.
                    pixels[(row * size) + col] = new Color(1f, 1f, 1f, alpha);
                }
            }
            // Repeat wrap suits these pictures, since the noise, the plate grid, the dot cells and
            // the wrapped lean all wrap at the square's edges.
            var texture = WelmemexCore.Looks.Picture(
                "nif_core_picture_" + ((int)kind), size, size, pixels, false,
                TextureWrapMode.Repeat, FilterMode.Bilinear);
            _pictures[kind] = texture;
            return texture;
        }

        // The band between the nearest and the next nearest plate centre, on a wrapping
        // 4 by 4 grid of jittered centres, its lookup point wavered a little
        private static float PlateGap(float u, float v)
        {
            if (_plateAt == null)
            {
                var rng = new System.Random(7818);
                _plateAt = new Vector2[PlateCells * PlateCells];
                for (int k = 0; k < _plateAt.Length; k++)
                {
                    _plateAt[k] = new Vector2(0.15f + (0.7f * (float)rng.NextDouble()),
                        0.15f + (0.7f * (float)rng.NextDouble()));
                }
            }
            // Noise shifts the lookup point by up to 0.025 on each axis before it is scaled to
            // cells, which bends the crack lines.
            float px = (u + (0.05f * (Cloud(u, v, 5, 137f) - 0.5f))) * PlateCells;
            float py = (v + (0.05f * (Cloud(u, v, 5, 151f) - 0.5f))) * PlateCells;
            int cellU = Mathf.FloorToInt(px);
            int cellV = Mathf.FloorToInt(py);
            // Both start well above any distance the 3 by 3 search can find, so the first centre
            // checked replaces them.
            float near = 9f;
            float next = 9f;
            // Searches the 3 by 3 block of cells around the point. The double modulo wraps indices
            // both ways, which handles the -1 and 4 that the edges and the shift can give.
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    int cu = cellU + i;
                    int cv = cellV + j;
                    var at = _plateAt[((((cv % PlateCells) + PlateCells) % PlateCells) * PlateCells)
                        + (((cu % PlateCells) + PlateCells) % PlateCells)];
                    float d = Vector2.Distance(new Vector2(px, py), new Vector2(cu + at.x, cv + at.y));
                    if (d < near)
                    {
                        next = near;
                        near = d;
                    }
                    else if (d < next)
                    {
                        next = d;
                    }
                }
            }
            // Returns next minus near, which is 0 on the border between two plates.
            return next - near;
        }

        private static float Cloud(float u, float v, int cells, float seed)
        {
            // The square-grid form, with the same cell count across and down.
            return Cloud(u, v, cells, cells, seed);
        }

        // Smoothed value noise on a wrapping grid of across by down cells
        private static float Cloud(float u, float v, int across, int down, float seed)
        {
            // This is value noise: hashes at the four surrounding grid corners are blended with a
            // smoothstep fade. Corner indices wrap with %, so for u and v in 0 to 1 the last cell
            // blends back into the first and the noise tiles.
            float at = u * across;
            float to = v * down;
            int x = Mathf.FloorToInt(at);
            int y = Mathf.FloorToInt(to);
            float fx = at - x;
            float fy = to - y;
            fx = fx * fx * (3f - (2f * fx));
            fy = fy * fy * (3f - (2f * fy));
            float a = Hash(x % across, y % down, seed);
            float b = Hash((x + 1) % across, y % down, seed);
            float c = Hash(x % across, (y + 1) % down, seed);
            float d = Hash((x + 1) % across, (y + 1) % down, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        private static float Hash(int x, int y, float seed)
        {
            // The fractional part of a large multiple of a sine, which lies in 0 to 1. The same
            // cell and seed always give the same value, so the pictures come out the same on every
            // run.
            float raw = Mathf.Sin((x * 127.1f) + (y * 311.7f) + seed) * 43758.5453f;
            return raw - Mathf.Floor(raw);
        }

        internal static Color With(Color c, float alpha)
        {
            // Color is a struct, so the caller's colour is untouched and only the returned copy
            // carries the new alpha.
            c.a = alpha;
            return c;
        }

        // --- Setup: one call for one prefab ------------------------------------------

        // Hides the prefab's largest mesh and puts the crystal, its casing and, if it has none, a light in its place
        public static bool Apply(GameObject prefab, CoreKind kind)
        {
            string name = kind.Prefab;
            MeshFilter target = null;
            float biggest = 0f;
            // The largest mesh is the one with the longest bounds half extents in its own local
            // space, among filters with both a mesh and a renderer, inactive ones included. On a
            // tie, the first one found stays.
            foreach (var f in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null || f.GetComponent<MeshRenderer>() == null)
                {
                    continue;
                }
                float extent = f.sharedMesh.bounds.extents.magnitude;
                if (extent > biggest)
                {
                    biggest = extent;
                    target = f;
                }
            }
            // Returning false leaves the prefab unchanged.
            if (target == null)
            {
                CoresPlugin.Log.LogWarning(name + ": no mesh found on the clone; it keeps the shape it was cloned from");
                return false;
            }
            var renderer = target.GetComponent<MeshRenderer>();
            var original = renderer.sharedMaterial;
            if (original == null)
            {
                CoresPlugin.Log.LogWarning(name + ": the clone has no material; it keeps the shape it was cloned from");
                return false;
            }
            var bounds = target.sharedMesh.bounds;
            // The radius is the longest half extent times WholeSize. For example, half extents of
            // (0.2, 0.3, 0.25) give 0.315 for the casing and 0.252 for the crystal.
            float radius = Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z)) * WholeSize;
            var centre = bounds.center;
            if (_crystal == null) { _crystal = Solid(); }
            if (_cage == null) { _cage = Casing(); }
            // Only the first call's material and name reach Stone; later calls get the material it
            // made then.
            var stone = Stone(original, name);
            var glow = new Material(original);
            WelmemexCore.Looks.StripTextures(glow);
            // The crystal's diffuse colour is the tint times 0.45 times Darken.
            var tint = kind.Tint * (CrystalBody * kind.Darken);
            tint.a = 1f;
            if (glow.HasProperty("_Color"))
            {
                glow.SetColor("_Color", tint);
            }
            if (glow.HasProperty("_EmissionColor"))
            {
                // For a pure hue with Darken 1 this gives 2. Darken 0.5 gives 2 × 0.5^0.15 / 0.5,
                // about 3.6, so emission rises as the diffuse tint darkens. White takes 0.55 of
                // the value, and smothered cores 0.72.
                float strength = CrystalGlow * (1f - (PaleGlowCut * Pale(kind.Tint)))
                    * Mathf.Pow(kind.Darken, DarkGlowKeep) / Mathf.Max(0.001f, kind.Darken);
                if (kind.Smothered)
                {
                    strength *= TarGlow;
                }
                glow.SetColor("_EmissionColor", Color.white * strength);
            }
            // The emission keyword is enabled even when the shader has no _EmissionColor.
            glow.EnableKeyword("_EMISSION");
            var crystal = WelmemexCore.Looks.Part(
                target.transform, CrystalName, target.gameObject.layer, _crystal, new[] { glow });
            // Both parts are children of the replaced mesh's transform, placed at its bounds
            // centre, so they take on its position, rotation and scale.
            crystal.transform.localPosition = centre;
            crystal.transform.localScale = Vector3.one * (radius * CoreSize);
            var crystalRenderer = crystal.GetComponent<MeshRenderer>();
            crystalRenderer.shadowCastingMode = renderer.shadowCastingMode;
            crystalRenderer.receiveShadows = renderer.receiveShadows;
            // Effects later fills in this component's Mood and Lamp.
            crystal.AddComponent<CoreDayGlow>();
            // A light is added only when the prefab has none anywhere. Its type, strength, range,
            // shadows and culling follow SurtlingCore's light, but its colour is the core's tint.
            if (prefab.GetComponentInChildren<Light>(true) == null)
            {
                var source = PrefabManager.Instance.GetPrefab(StoneSource);
                var model = source != null ? source.GetComponentInChildren<Light>(true) : null;
                if (model == null)
                {
                    CoresPlugin.Log.LogWarning(name + ": no light on SurtlingCore to copy; this core gives no light");
                }
                else
                {
                    var holder = new GameObject("nif_core_light") { layer = target.gameObject.layer };
                    holder.transform.SetParent(target.transform, false);
                    holder.transform.localPosition = centre;
                    var lamp = holder.AddComponent<Light>();
                    lamp.type = model.type;
                    lamp.color = kind.Tint;
                    lamp.intensity = model.intensity;
                    lamp.range = model.range;
                    lamp.shadows = model.shadows;
                    lamp.shadowStrength = model.shadowStrength;
                    lamp.renderMode = model.renderMode;
                    lamp.cullingMask = model.cullingMask;
                }
            }
            var cage = WelmemexCore.Looks.Part(
                target.transform, CageName, target.gameObject.layer, _cage, new[] { stone });
            cage.transform.localPosition = centre;
            cage.transform.localScale = Vector3.one * radius;
            var cageRenderer = cage.GetComponent<MeshRenderer>();
            cageRenderer.shadowCastingMode = renderer.shadowCastingMode;
            cageRenderer.receiveShadows = renderer.receiveShadows;
            // The old renderer is disabled, not removed, so its mesh stays on the prefab but is
            // not drawn.
            renderer.enabled = false;
            CoresPlugin.Log.LogInfo(name + ": casing of radius " + radius.ToString("0.000")
                + " in place of '" + target.name + "'");
            return true;
        }

        // The casing material, taken once from the largest mesh of the source prefab
        private static Material Stone(Material fallback, string label)
        {
            if (_stoneTried)
            {
                return _stone;
            }
            _stoneTried = true;
            Material found = null;
            // The largest mesh is chosen by the same rule as in Apply, among filters whose
            // renderer also has a material.
            var source = PrefabManager.Instance.GetPrefab(StoneSource);
            if (source != null)
            {
                float biggest = 0f;
                foreach (var f in source.GetComponentsInChildren<MeshFilter>(true))
                {
                    var r = f.GetComponent<MeshRenderer>();
                    if (f.sharedMesh == null || r == null || r.sharedMaterial == null)
                    {
                        continue;
                    }
                    float extent = f.sharedMesh.bounds.extents.magnitude;
                    if (extent > biggest)
                    {
                        biggest = extent;
                        found = r.sharedMaterial;
                    }
                }
            }
            if (found != null)
            {
                // The copy gets the grey Shade colour, no gloss and no emission map.
                _stone = new Material(found);
                if (_stone.HasProperty("_Color"))
                {
                    _stone.SetColor("_Color", new Color(Shade, Shade, Shade, 1f));
                }
                if (_stone.HasProperty("_Glossiness"))
                {
                    _stone.SetFloat("_Glossiness", 0f);
                }
                if (_stone.HasProperty("_EmissionMap"))
                {
                    _stone.SetTexture("_EmissionMap", null);
                }
            }
            else
            {
                CoresPlugin.Log.LogWarning(label + ": no SurtlingCore to take the casing stone from; the casing is plain dark");
                // The fallback copies the calling prefab's material, strips its textures and gives
                // it a near-black colour. The warning names only the first core.
                _stone = new Material(fallback);
                WelmemexCore.Looks.StripTextures(_stone);
                if (_stone.HasProperty("_Color"))
                {
                    _stone.SetColor("_Color", new Color(0.09f, 0.09f, 0.1f, 1f));
                }
            }
            _stone.name = "nif_core_stone";
            // Both paths end with black emission and the emission keyword off.
            if (_stone.HasProperty("_EmissionColor"))
            {
                _stone.SetColor("_EmissionColor", Color.black);
            }
            _stone.DisableKeyword("_EMISSION");
            return _stone;
        }

        /// <summary>
        /// Settings for one particle emitter in Fx. Rate is read as particles per second and Life
        /// as seconds. Spread scales the spawn sphere's radius, VelMin and VelMax bound the
        /// world-space velocity on each axis, and Streak switches to stretched particles.
        /// </summary>
        internal sealed class Shed
        {
            public string Name;
            public Func<Color, Color> Colour; // from the core's own hue
            public float Rate, Life, SizeMin, SizeMax, Spread;
            public Vector3 VelMin, VelMax;
            public float Gravity;
            public bool Streak;
        }

        /// <summary>
        /// Settings for one inner layer in Inside. Body and Light default to black, so a skin with
        /// no Light and no positive EitrGlow adds no emission, and Order raises both the render
        /// queue and the layer's scale.
        /// </summary>
        internal sealed class Skin
        {
            public string Name;
            public SkinPicture Picture;
            public float EitrGlow;
            public SkinWay Way;
            public float DriftAcross;
            public float DriftDown;
            public float Most;
            public float Size;
            public int Order;
            public float Wander;
            public bool Together;
            public float Swing;
            public float Meander;
            public float Channel;
            public float Bend;
            public Color Body = Color.black;
            public Color Light = Color.black;
            public float Round = 13f;
        }
    }
}
