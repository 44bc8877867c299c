/*
 * Checks ObjModel.Parse on small inline OBJ text. It covers fan triangulation, negative indices,
 * dropping groups without faces, and rewinding triangles that disagree with their file normals.
 * Square holds four vertices that the tests extend with groups and faces.
 */
using System;
using System.Linq;
using VesperMod.Assets;
using Xunit;

namespace VesperMod.Tests
{
    /// <summary>The rules of ObjModel.Parse that the embedded model rests on.</summary>
    public class ObjModelTests
    {
        private const string Square = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\n";

        [Fact]
        public void PolygonsAreFannedIntoTriangles()
        {
            var model = ObjModel.Parse("v 0 0 0\nv 1 0 0\nv 2 1 0\nv 1 2 0\nv 0 1 0\ng Pent\nf 1 2 3 4 5\ng Line\nf 1 2\n", 1f);

            // The pentagon fans into 5 − 2 = 3 triangles with 9 indices. The two-vertex face in
            // Line adds none, so the model total stays at 3.
            Assert.Equal(3, model.Triangles);
            Assert.Equal(9, model.Find("Pent").Mesh.triangles.Length);
        }

        [Fact]
        public void NegativeIndicesCountBackFromTheLastVertex()
        {
            var absolute = ObjModel.Parse(Square + "g A\nf 1 2 3 4\n", 1f).Find("A").Mesh.vertices;
            // With four vertices, the indices -4 to -1 name vertices 1 to 4.
            var relative = ObjModel.Parse(Square + "g A\nf -4 -3 -2 -1\n", 1f).Find("A").Mesh.vertices;

            Assert.Equal(absolute, relative);
        }

        [Fact]
        public void GroupsWithoutFacesAreDroppedAndNoFacesThrows()
        {
            var model = ObjModel.Parse(Square + "g Empty\ng Full\nf 1 2 3\n", 1f);

            Assert.Equal(new[] { "Full" }, model.Parts.Select(p => p.Name));
            // Text whose only group has no faces makes Parse throw a FormatException.
            Assert.Throws<FormatException>(() => ObjModel.Parse(Square + "g Empty\n", 1f));
        }

        [Fact]
        public void TrianglesAgainstTheFileNormalsAreRewound()
        {
            // After the axis swap both triangles face -x; only the first one's normal says +x.
            var model = ObjModel.Parse("v 0 0 0\nv 1 0 0\nv 0 1 0\nvn 0 0 1\nvn 0 0 -1\n" +
                                       "g A\nf 1//1 2//1 3//1\nf 1//2 2//2 3//2\n", 1f);

            Assert.Equal(1, model.FlippedTriangles);
            // Only the first triangle is reversed, from 0 1 2 to 0 2 1. The second face's indices
            // 3 4 5 show that each face gets its own vertices.
            Assert.Equal(new[] { 0, 2, 1, 3, 4, 5 }, model.Find("A").Mesh.triangles);
        }
    }
}
