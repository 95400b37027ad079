using System.Linq;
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

    // J23 through the scene: the terrain streamed round the ferry, the drifting band, mountains
    // ahead and the chunks rebuilt where one rises.
    [Fact]
    public void TerrainStreamsRoundTheFerryAndTheBandDriftsWithMountainsAhead()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        var s = g.Scene;
        s.field.spawnInterval = new Vector2(1f, 1f);
        g.Do("wait 0.2\nclick 960 635\nwait 0.5");
        MoonTerrain terrain = s.terrain;
        MoonMapData map = s.map;
        // The map from its seed: the start clear of every mountain and every crater's rim, craters clear of mountains.
        Assert.Equal((8, 4), (map.craters.Count, map.mountains.Count));
        Assert.All(map.mountains, m => Assert.True(m.pos.magnitude >= 600f + m.radius));
        Assert.All(map.craters, c => Assert.True(c.pos.magnitude >= 600f + c.radius * 1.6f
            && map.mountains.TrueForAll(m => Vector2.Distance(m.pos, c.pos) >= m.radius + c.radius * 1.6f)));
        Vector3 ship = s.saucer.transform.position;
        int range = Mathf.CeilToInt(terrain.loadRadius / terrain.chunkSize) + 1, built = 0;
        for (int i = -range; i <= range; i++)
            for (int j = -range; j <= range; j++)
            {
                int kx = Mathf.FloorToInt(ship.x / terrain.chunkSize) + i, kz = Mathf.FloorToInt(ship.z / terrain.chunkSize) + j;
                Vector2 centre = (new Vector2(kx, kz) + Vector2.one * 0.5f) * terrain.chunkSize;
                float d = Vector2.Distance(centre, new Vector2(ship.x, ship.z));
                Transform chunk = terrain.transform.Find("Chunk_" + kx + "_" + kz);
                if (d <= terrain.loadRadius) { Assert.NotNull(chunk); built++; }
                if (d > terrain.loadRadius + terrain.chunkSize * 1.5f) Assert.Null(chunk);
            }
        Assert.True(built >= 30);
        Mesh under = terrain.transform.Find("Chunk_" + Mathf.FloorToInt(ship.x / 200f) + "_" + Mathf.FloorToInt(ship.z / 200f)).GetComponent<MeshFilter>().sharedMesh;
        foreach (Vector3 v in under.vertices) Assert.Equal(map.Height(v.x, v.z), v.y, 3);   // the surface is the map's height

        // The band drifts west while moving, not while it stands.
        float shift = map.fieldShift;
        g.Do("wait 1");
        Assert.InRange(map.fieldShift - shift, map.fieldSpeed - 0.1f, map.fieldSpeed + 0.1f);
        s.field.moving = false;
        shift = map.fieldShift;
        g.Do("wait 0.5");
        Assert.Equal(shift, map.fieldShift);
        s.field.moving = true;

        // A mountain spawned ahead along the field, placed where the band will be when the ferry gets there.
        Assert.NotEmpty(map.spawned);
        var m = map.spawned[0];
        float ahead = map.Along(m.pos.x, m.pos.y) - map.Along(ship.x, ship.z);
        Assert.InRange(ahead, s.field.spawnDistance.x - 50f, s.field.spawnDistance.y + 50f);
        float centreThen = map.FieldCenterNow - map.fieldSpeed * ahead / s.field.minAssumedSpeed;
        Assert.True(Mathf.Abs(map.Across(m.pos.x, m.pos.y) - centreThen) <= map.fieldWidth * 0.5f + 100f);   // + the drift since it rose

        // One near the ferry drops the chunks it touches; they come back with the mountain on them.
        ship = s.saucer.transform.position;
        var near = s.field.SpawnMountain(300f, 0f, 120f, 60f);
        Transform old = terrain.transform.Find("Chunk_" + Mathf.FloorToInt(near.pos.x / 200f) + "_" + Mathf.FloorToInt(near.pos.y / 200f));
        Assert.True(old == null || old.gameObject == null);
        g.Do("wait 0.5");
        Transform rebuilt = terrain.transform.Find("Chunk_" + Mathf.FloorToInt(near.pos.x / 200f) + "_" + Mathf.FloorToInt(near.pos.y / 200f));
        Assert.NotNull(rebuilt);
        float top = float.MinValue;
        foreach (Vector3 v in rebuilt.GetComponent<MeshFilter>().sharedMesh.vertices) top = Mathf.Max(top, v.y);
        Assert.True(top > 35f);
    }

    static object Field(object o, string name) => o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(o);
    static Vector3 Apply(Matrix4x4 m, Vector3 p) => new Vector3(m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03, m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13, m.m20 * p.x + m.m21 * p.y + m.m22 * p.z + m.m23);

    // J23 through the scene: the sun's globals and height map, the haze and the dust puffs round
    // the ferry, the ground snapped to its grid, the globe's globals; all follow the ferry.
    [Fact]
    public void SunDustGroundAndGlobeFollowTheFerry()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        var s = g.Scene;
        g.Do("wait 0.2\nclick 960 635\nwait 0.5");
        MoonMapData map = s.map;

        Assert.Equal(1f, Shader.GetGlobalFloat("_PSunOn"));
        Assert.InRange(Shader.GetGlobalFloat("_PFieldCenter") - map.FieldCenterNow, -2f, 2f);
        Assert.Equal(map.fieldWidth * 0.5f, Shader.GetGlobalFloat("_PFieldHalf"));
        var tex = (Texture2D)Shader.GetGlobalTexture("_PHeightTex");
        Vector4 rect = Shader.GetGlobalVector("_PHeightRect");
        float Baked(Vector2 p) => tex.GetPixel((int)((map.Across(p.x, p.y) - rect.x) * rect.z * tex.width), (int)((map.Along(p.x, p.y) - rect.y) * rect.w * tex.height)).r;
        // Carried along the field abreast of a crater the baked strip reaches across: it is baked there.
        Vector2 crater = map.craters.First(c => map.Across(c.pos.x, c.pos.y) - rect.x is > 100f and < 1900f).pos;
        Vector3 at = s.saucer.transform.position;
        s.saucer.transform.position += map.FieldNorth * (map.Along(crater.x, crater.y) - map.Along(at.x, at.z));
        g.Do("wait 0.1");
        rect = Shader.GetGlobalVector("_PHeightRect");
        Assert.True(Baked(crater) < -15f);                                 // the big crater's bowl
        Assert.Equal(0.8f, Baked(new Vector2(s.saucer.transform.position.x, s.saucer.transform.position.z)), 3);

        var globe = Object.FindFirstObjectByType<GlobeLight>();
        Assert.Same(globe.picture, Shader.GetGlobalTexture("_GlobeTex"));
        globe.transform.localScale = Vector3.one * 3f;
        g.Do("wait 0.1");
        Matrix4x4 w2l = Shader.GetGlobalMatrix("_GlobeWorldToLocal");
        Assert.True(Apply(w2l, globe.transform.position).magnitude < 1e-3f);
        Assert.True((Apply(w2l, globe.transform.position + globe.transform.right * 2f) - new Vector3(2f, 0f, 0f)).magnitude < 1e-3f);

        for (int step = 0; step < 2; step++)
        {
            Vector3 ship = s.saucer.transform.position;
            var ground = Object.FindFirstObjectByType<InfiniteGround>().transform.position;
            Assert.Equal(0f, ground.y);
            Assert.Equal(Mathf.Round(ground.x / 15f), ground.x / 15f, 4);
            Assert.Equal(Mathf.Round(ground.z / 15f), ground.z / 15f, 4);
            Assert.InRange(ground.x - ship.x, -7.6f, 7.6f);
            Assert.InRange(ground.z - ship.z, -7.6f, 7.6f);

            var sea = Object.FindFirstObjectByType<DustSea>();
            var live = (System.Collections.IDictionary)Field(sea, "live");
            Assert.True(live.Count > 500);
            foreach (object puff in live.Values)
            {
                var p = (Vector3)Field(puff, "pos");
                Assert.True(new Vector2(p.x - ship.x, p.z - ship.z).magnitude <= sea.radius * 1.05f);
                Assert.True(map.InField(p.x, p.z));
                Assert.True(p.y > map.Height(p.x, p.z));
            }

            var dust = Object.FindFirstObjectByType<MoonDust>();
            int puffs = 0;
            foreach (Transform t in dust.transform)
            {
                if (t.name != "Puff") continue;
                puffs++;
                Assert.InRange(new Vector2(t.position.x - ship.x, t.position.z - ship.z).magnitude, s.saucer.diskRadius, dust.radius * 1.1f);
                Assert.True(t.position.y > map.Height(t.position.x, t.position.z));
            }
            Assert.Equal(dust.count, puffs);

            // The ferry carried 2 km along the field: all of it comes along.
            s.saucer.transform.position += map.FieldNorth * 2000f;
            g.Do("wait 0.1");
        }
    }
}
