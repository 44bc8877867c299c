/*
 * Reads Wavefront OBJ text, from an embedded resource or a given string, into one Unity mesh per
 * named group. Parse collects positions, normals and fan-triangulated face corners per group in
 * one pass, then drops groups without faces. It moves everything to an origin below the head
 * group's centre on the model's floor, swaps x and z, and scales to metres. Each mesh is then
 * built around its own centre. Every corner becomes its own vertex, and triangles whose winding
 * disagrees with the file's normals are reversed; triangle and flip counts are kept on the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace VesperMod.Assets
{
    /// <summary>Wavefront OBJ reader for VESPER's body.
    ///
    /// Every named group becomes its own mesh, centred on its own bounds, so parts can carry
    /// their own material and the head can move on its own. Each triangle's winding is
    /// reversed where its geometric normal points against the file's normals.</summary>
    internal static class ObjModel
    {
        internal const string ResourceName = "VesperMod.Assets.VESPER.obj";
        internal const string HeadGroup = "Head1";

        internal sealed class Part
        {
            internal string Name;
            internal Mesh Mesh;
            /// <summary>
            /// This is relative to the model origin. The mesh vertices are relative to Center, so
            /// placing the part at Center restores the layout.
            /// </summary>
            internal Vector3 Center;   // the part's own pivot, in metres
            internal Vector3 Size;
        }

        internal sealed class Model
        {
            /// <summary>
            /// The vertical extent of all faces times metersPerStud.
            /// </summary>
            internal float Height;                 // metres, y axis only
            internal int Triangles;
            internal int FlippedTriangles;
            internal readonly List<Part> Parts = new();

            /// <summary>
            /// Returns null when no part has that name.
            /// </summary>
            internal Part Find(string name) => Parts.Find(p => p.Name == name);
        }

        internal static Model Load(float metersPerStud)
        {
            string text;
            using (var stream = typeof(ObjModel).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null) throw new InvalidOperationException($"embedded model '{ResourceName}' missing");
                using (var reader = new StreamReader(stream)) { text = reader.ReadToEnd(); }
            }
            return Parse(text, metersPerStud);
        }

        internal static Model Parse(string text, float metersPerStud)
        {
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var groups = new List<Group>();
            Group current = null;

            // Splitting on '\n' and then trimming also handles "\r\n" line endings.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // A null separator splits on any whitespace.
                var tok = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (tok[0])
                {
                    case "v": positions.Add(new Vector3(F(tok[1]), F(tok[2]), F(tok[3]))); break;
                    case "vn": normals.Add(new Vector3(F(tok[1]), F(tok[2]), F(tok[3]))); break;
                    case "g":
                    // A "g" or "o" line with no name becomes "Part" plus the number of groups so
                    // far. Faces that come before any group land in a Part0 group.
                    case "o": current = new Group { Name = tok.Length > 1 ? tok[1] : $"Part{groups.Count}" }; groups.Add(current); break;
                    case "f":
                        if (current == null) { current = new Group { Name = "Part0" }; groups.Add(current); }
                        var fan = new List<int[]>();
                        // Indices resolve against the counts read so far, so negative indices
                        // refer to data above this face.
                        for (var i = 1; i < tok.Length; i++) fan.Add(Corner(tok[i], positions.Count, normals.Count));
                        // Fans from the first corner: a quad a b c d gives triangles a b c and a c
                        // d. A face with fewer than three corners adds nothing.
                        for (var i = 1; i + 1 < fan.Count; i++) { current.Corners.Add(fan[0]); current.Corners.Add(fan[i]); current.Corners.Add(fan[i + 1]); }
                        break;
                }
            }

            // Every remaining group has at least one triangle, which pos[0] below relies on.
            groups.RemoveAll(g => g.Corners.Count == 0);
            if (groups.Count == 0) throw new FormatException("OBJ contains no faces");

            var whole = BoundsOf(groups, positions);
            var head = groups.Find(g => g.Name == HeadGroup);
            // Without a head group, the pivot falls back to the centre of the whole model.
            var pivot = head != null ? BoundsOf(new List<Group> { head }, positions).center : whole.center;
            // The model's origin: under the head's centre, on the floor of the whole model
            var origin = new Vector3(pivot.x, whole.min.y, pivot.z);

            var model = new Model { Height = whole.size.y * metersPerStud };
            foreach (var g in groups)
            {
                var pos = new List<Vector3>(g.Corners.Count);
                var nrm = new List<Vector3>(g.Corners.Count);
                foreach (var c in g.Corners)
                {
                    // Offsetting happens before the axis swap and scaling, since origin is in file
                    // units.
                    pos.Add(ToUnity(positions[c[0]] - origin) * metersPerStud);
                    // A missing or out-of-range normal becomes the zero vector, which later makes
                    // the part use computed normals.
                    nrm.Add(c[1] >= 0 && c[1] < normals.Count ? ToUnity(normals[c[1]]).normalized : Vector3.zero);
                }
                var partBounds = new Bounds(pos[0], Vector3.zero);
                foreach (var p in pos) partBounds.Encapsulate(p);
                var centre = partBounds.center;
                var triangles = new int[pos.Count];
                var uvs = new Vector2[pos.Count];
                for (var i = 0; i < pos.Count; i += 3)
                {
                    var v0 = pos[i]; var v1 = pos[i + 1]; var v2 = pos[i + 2];
                    // Compares the face normal from the file's corner order with the sum of the
                    // given normals. A zero sum, meaning no normals, leaves the triangle as
                    // written.
                    var n = Vector3.Cross(v1 - v0, v2 - v0);
                    var given = nrm[i] + nrm[i + 1] + nrm[i + 2];
                    var flip = given.sqrMagnitude > 1e-6f && Vector3.Dot(n, given) < 0f;
                    triangles[i] = i;
                    // Flipping swaps the second and third corners, reversing the winding without
                    // moving any vertex.
                    triangles[i + 1] = flip ? i + 2 : i + 1;
                    triangles[i + 2] = flip ? i + 1 : i + 2;
                    if (flip) model.FlippedTriangles++;
                }
                // Planar uvs: 2 * (x + z) across, 2 * y up
                for (var i = 0; i < pos.Count; i++) { pos[i] -= centre; uvs[i] = new Vector2(pos[i].x + pos[i].z, pos[i].y) * 2f; }

                var mesh = new Mesh { name = $"meshVesper{g.Name}" };
                mesh.SetVertices(pos);
                mesh.SetTriangles(triangles, 0);
                mesh.uv = uvs;
                // File normals are used only when every corner has one. Normalized vectors have
                // squared length 1 and the zero fallback has 0.
                if (nrm.TrueForAll(v => v.sqrMagnitude > 0.5f)) mesh.SetNormals(nrm); else mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                model.Triangles += pos.Count / 3;
                // Center is the part's centre before its vertices were shifted; the shift leaves
                // Size unchanged.
                model.Parts.Add(new Part { Name = g.Name, Mesh = mesh, Center = centre, Size = partBounds.size });
            }
            return model;
        }

        // Swaps x and z. Handedness is fixed per face by the winding check above.
        private static Vector3 ToUnity(Vector3 v) => new Vector3(v.z, v.y, v.x);

        private static Bounds BoundsOf(List<Group> groups, List<Vector3> positions)
        {
            // The first corner starts a zero-size box. With no corners at all, the default zero
            // Bounds is returned.
            var first = true;
            var b = new Bounds();
            foreach (var g in groups) foreach (var c in g.Corners)
            {
                if (first) { b = new Bounds(positions[c[0]], Vector3.zero); first = false; }
                else b.Encapsulate(positions[c[0]]);
            }
            return b;
        }

        private static int[] Corner(string token, int positionCount, int normalCount)
        {
            var parts = token.Split('/');
            var v = Index(parts[0], positionCount);
            // The forms "v" and "v/vt" give -1, while "v//vn" and "v/vt/vn" give a normal index.
            // Texture indices are ignored.
            var n = parts.Length > 2 && parts[2].Length > 0 ? Index(parts[2], normalCount) : -1;
            return new[] { v, n };
        }

        private static int Index(string s, int count)
        {
            var i = int.Parse(s, CultureInfo.InvariantCulture);
            // With 10 positions read, "3" gives 2 and "-1" gives 9.
            return i > 0 ? i - 1 : count + i;   // OBJ indexes may be negative, relative to the end
        }

        /// <summary>
        /// The invariant culture reads '.' as the decimal point whatever the system locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        private sealed class Group { internal string Name; internal readonly List<int[]> Corners = new(); }
    }
}
