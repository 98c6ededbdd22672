using System.Linq;
using UnityEngine;
using Xunit;

namespace Torrinex.Tests
{
    // The rules play rests on: the pull gesture an online match sends, the arena's walls and ceiling.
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

        [Fact]
        public void TheForestCeilingRibsCastNoShadowOnceMerged()
        {
            var holder = new GameObject("world");
            holder.SetActive(false);
            var world = holder.AddComponent<Courtyard>();
            world.stone = world.stoneLight = world.ground = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            var craft = new GameObject("craft").AddComponent<CourtCraft>();
            craft.world = world;
            var room = new GameObject("room");
            craft.BuildForestArena(room.transform, 18f);
            var merged = room.transform.Find("TorrinexForestGround/TorrinexForestCeilingRibs").GetComponentsInChildren<MeshRenderer>()
                .Where(r => r.name.StartsWith("TorrinexForestBatch_")).ToArray();
            Assert.NotEmpty(merged);
            Assert.All(merged, r => Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, r.shadowCastingMode));
        }
    }
}
