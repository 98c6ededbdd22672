using UnityEngine;
using Xunit;

namespace Torrinex.Tests
{
    // The rules play rests on: the pull gesture an online match sends, the arena's walls.
    public class PlayRuleTests
    {
        [Fact]
        public void NoDoublePullIsReportedBeforeAnyPull()
        {
            var input = new GameObject("input").AddComponent<WizardInput>();
            Assert.False(input.ConsumeDoublePull());
        }

        [Fact]
        public void TheArenaWallsFaceTheirNormals()
        {
            var mesh = ArenaMesh.Shell(ForestField.Shape(18f), true, 0f, 4f, false, "walls");
            var v = mesh.vertices; var n = mesh.normals; var t = mesh.triangles;
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), n[t[i]]) > 0f, "triangle " + i / 3);
        }
    }
}
