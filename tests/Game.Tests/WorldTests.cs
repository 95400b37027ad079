using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// J23 and J24 through the game's own code over the engine stand-in.
public class WorldTests
{
    static MoonMapData Map()
    {
        var map = ScriptableObject.CreateInstance<MoonMapData>();
        map.craters.Add(new MoonMapData.Crater { pos = new Vector2(0f, 0f), radius = 100f });
        map.mountains.Add(new MoonMapData.Mountain { pos = new Vector2(1000f, 0f), radius = 200f, height = 60f });
        return map;
    }

    [Fact]
    public void MoonHeightsHaveACraterBowlAMountainPeakAndCappedFlats()
    {
        var map = Map();
        Assert.True(map.Height(0f, 0f) < -10f);                       // the big crater's bowl
        Assert.True(map.Height(1000f, 0f) > 40f);                     // the mountain's top
        for (int i = 0; i < 50; i++)                                   // bumps and small craters stay drivable
            Assert.True(map.Height(-3000f + i * 37f, 2000f + i * 11f) <= map.drivableMax + 1e-4f);
        Assert.Contains(map.Obstacles(), o => o.pos == new Vector2(1000f, 0f) && Mathf.Approximately(o.rad, 150f));
        Assert.DoesNotContain(map.Obstacles(), o => o.pos == Vector2.zero);   // craters don't block unless set
    }

    [Fact]
    public void ResolvePushesTheFerryOutOfAMountainAndBackIntoTheBand()
    {
        var map = Map();
        map.bounded = false;
        Vector3 pos = new Vector3(1000f - 100f, 0f, 0f), vel = new Vector3(50f, 0f, 0f);
        Assert.True(map.Resolve(ref pos, ref vel, 35f));
        Assert.True(map.lastHitMountain);
        Assert.Equal(1000f - 185f, pos.x, 3);                        // rim: 0.75 x 200 + 35
        Assert.Equal(0f, vel.x, 3);                                   // the part into the wall is cancelled

        map.bounded = true;
        pos = map.FieldPoint(-5000f, 400f) is Vector2 p ? new Vector3(p.x, 0f, p.y) : default;
        vel = map.FieldEast * 10f;
        Assert.True(map.Resolve(ref pos, ref vel, 35f));
        Assert.True(map.lastHitDarkEdge);
        Assert.Equal(300f - 35f, map.Across(pos.x, pos.z), 2);
        Assert.Equal(0f, Vector3.Dot(vel, map.FieldEast), 3);
    }

    [Fact]
    public void RingSegmentBuildsItsWedgeAndKnowsWhatIsInside()
    {
        var seg = new GameObject("Bay").AddComponent<RingSegment>();
        seg.innerRadius = 10f; seg.outerRadius = 20f; seg.startAngle = 0f; seg.endAngle = 90f;
        seg.Rebuild();
        Mesh mesh = seg.GetComponent<MeshFilter>().sharedMesh;
        Assert.True(mesh.vertices.Length > 0 && mesh.triangles.Length % 3 == 0);
        Assert.InRange(mesh.bounds.max.x, 19.9f, 20.01f);
        Assert.InRange(mesh.bounds.min.x, -0.01f, 0.5f);
        Assert.Same(mesh, seg.GetComponent<MeshCollider>().sharedMesh);
        Assert.True(seg.ContainsLocal(new Vector3(10.6f, 0f, 10.6f)));
        Assert.False(seg.ContainsLocal(new Vector3(-15f, 0f, 1f)));   // other quarter
        Assert.False(seg.ContainsLocal(new Vector3(3f, 0f, 3f)));     // inside the inner radius
        Vector3 c = seg.ClampLocal(new Vector3(30f, 0f, 1f), 1f);
        Assert.True(seg.ContainsLocal(c) && c.magnitude <= 19.01f);
        Engine.Unload();
    }
}
