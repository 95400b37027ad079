using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

// J24 (procedural meshes) and J25 (small behaviours) through the game's own code over the stand-in.
public class MeshTests
{
    static T Make<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();
    static Mesh MeshOf(Component c) => c.GetComponent<MeshFilter>().sharedMesh;
    static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

    // Every edge of a closed surface is met once each way; the volume it holds is positive when
    // the faces look outward.
    static float ClosedVolume(Mesh mesh)
    {
        Vector3[] v = mesh.vertices;
        int[] t = mesh.triangles;
        var edges = new Dictionary<((int, int, int), (int, int, int)), int>();
        (int, int, int) Key(Vector3 p) => (Mathf.RoundToInt(p.x * 1000f), Mathf.RoundToInt(p.y * 1000f), Mathf.RoundToInt(p.z * 1000f));
        float volume = 0f;
        for (int i = 0; i < t.Length; i += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                var e = (Key(v[t[i + k]]), Key(v[t[i + (k + 1) % 3]]));
                if (e.Item1 == e.Item2) continue;
                edges[e] = edges.TryGetValue(e, out int n) ? n + 1 : 1;
            }
            volume += Vector3.Dot(v[t[i]], Vector3.Cross(v[t[i + 1]], v[t[i + 2]])) / 6f;
        }
        foreach (var kv in edges)
            Assert.Equal(kv.Value, edges.TryGetValue((kv.Key.Item2, kv.Key.Item1), out int back) ? back : 0);
        return volume;
    }

    // Each triangle faces the way its corners' normals point.
    static void FacesAgreeWithNormals(Mesh mesh)
    {
        Vector3[] v = mesh.vertices, n = mesh.normals;
        int[] t = mesh.triangles;
        Assert.True(t.Length > 0);
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
            if (face.sqrMagnitude < 1e-12f) continue;
            Assert.True(Vector3.Dot(face, n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) > 0f);
        }
    }

    static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float k = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Vector3.Dot(ab, ab));
        return (p - (a + ab * k)).magnitude;
    }

    // J24: each builder on a stand-in object gives the shape its comments promise.
    [Fact]
    public void BuildersMakeTheShapesTheyPromise()
    {
        try
        {
            // AtlasBox: a closed unit cube, the front face from the front cell (rows from the top).
            var box = Make<AtlasBox>();
            Mesh cube = MeshOf(box);
            Assert.Equal(Vector3.one, cube.bounds.size);
            Assert.Equal(1f, ClosedVolume(cube), 3);
            Vector3[] cn = cube.normals; Vector2[] cuv = cube.uv;
            for (int i = 0; i < cuv.Length; i++)
            {
                Assert.InRange(cuv[i].y, 0.5f, 1f);
                if (cn[i] == Vector3.forward) Assert.InRange(cuv[i].x, 0f, 1f / 3f);
                else Assert.InRange(cuv[i].x, 1f / 3f, 2f / 3f);
            }

            // Cable: a closed tube of its radius through its points; under two points, empty.
            var cable = Make<Cable>();
            Assert.Equal(0, MeshOf(cable).vertexCount);
            cable.points.AddRange(new[] { new Vector3(0f, 6f, 0f), new Vector3(0f, 3f, 1f), new Vector3(2f, 0f, 3f) });
            cable.Build();
            Mesh tube = MeshOf(cable);
            foreach (Vector3 p in tube.vertices)
                Assert.True(Mathf.Min(DistanceToSegment(p, cable.points[0], cable.points[1]), DistanceToSegment(p, cable.points[1], cable.points[2])) <= cable.radius + 1e-4f);
            Assert.True(ClosedVolume(tube) > 0f);

            // ConsoleDesk: the middle panel as long as its picture, the upper one up to the full height.
            var desk = Make<ConsoleDesk>();
            float lower = desk.width * desk.lowerAspect, middle = desk.width * desk.middleAspect, upper = desk.width * desk.upperAspect;
            Assert.Equal(desk.totalHeight - upper, desk.DeskTop, 4);
            Assert.Equal(middle * middle, desk.Depth * desk.Depth + (desk.DeskTop - lower) * (desk.DeskTop - lower), 3);
            Bounds db = MeshOf(desk).bounds;
            Assert.Equal(desk.totalHeight, db.max.y, 4);
            Assert.Equal(desk.Depth, db.max.z, 4);
            Assert.Equal(desk.width, db.size.x, 4);
            Assert.Equal(4, MeshOf(desk).subMeshCount);
            FacesAgreeWithNormals(MeshOf(desk));
            desk.totalHeight = 20f;                                  // too tall: the middle panel stands upright
            desk.Build();
            Assert.Equal(0f, desk.Depth, 4);
            Assert.Equal(lower + middle, desk.DeskTop, 4);

            // CurvedPicture: on its radius, as long as its width, facing out, in the parent's space.
            var picture = Make<CurvedPicture>();
            picture.transform.localPosition = new Vector3(5f, 1f, 2f);
            picture.Build();
            Assert.Equal(Vector3.zero, picture.transform.localPosition);
            Vector3[] pv = MeshOf(picture).vertices;
            foreach (Vector3 p in pv)
            {
                Assert.Equal(picture.radius, Flat(p).magnitude, 3);
                Assert.True(Mathf.Abs(p.y - picture.bottom) < 1e-4f || Mathf.Abs(p.y - picture.bottom - picture.height) < 1e-4f);
            }
            Assert.Equal(picture.width, Vector3.Angle(new Vector3(pv[0].x, 0f, pv[0].z), new Vector3(pv[pv.Length - 1].x, 0f, pv[pv.Length - 1].z)) * Mathf.Deg2Rad * picture.radius, 2);
            FacesAgreeWithNormals(MeshOf(picture));
            foreach (Vector3 nrm in MeshOf(picture).normals) Assert.True(nrm.x * pv[0].x + nrm.z * pv[0].z > 0f);
            Vector2[] puv = MeshOf(picture).uv;                       // u runs left to right for a viewer outside
            Vector3 viewerRight = Vector3.Cross(Vector3.up, -MeshOf(picture).normals[0]);
            Assert.True((puv[2].x - puv[0].x) * Vector3.Dot(pv[2] - pv[0], viewerRight) > 0f);

            // WireSphere: closed hoops of tube on its radius.
            var sphere = Make<WireSphere>();
            Mesh wire = MeshOf(sphere);
            foreach (Vector3 p in wire.vertices) Assert.InRange(p.magnitude, sphere.radius - sphere.tubeDiameter * 0.5f - 1e-3f, sphere.radius + sphere.tubeDiameter * 0.5f + 1e-3f);
            Assert.Equal(sphere.radius + sphere.tubeDiameter * 0.5f, wire.bounds.max.y, 2);
            Assert.True(ClosedVolume(wire) > 0f);

            // PlanterShelf: a band between its radii and heights, a soil floor at every slot.
            var shelf = Make<PlanterShelf>();
            Mesh band = MeshOf(shelf);
            Assert.Equal(2, band.subMeshCount);
            foreach (Vector3 p in band.vertices)
            {
                Assert.InRange(Flat(p).magnitude, shelf.innerRadius - 1e-3f, shelf.outerRadius + 1e-3f);
                Assert.InRange(p.y, shelf.topY - shelf.thickness - 1e-4f, shelf.topY + 1e-4f);
            }
            var soil = new List<Vector3>();
            Vector3[] bv = band.vertices;
            foreach (int i in band.GetTriangles(1)) soil.Add(bv[i]);
            for (int i = 0; i < shelf.slots; i++) Assert.Contains(soil, p => (p - shelf.SlotPosition(i)).magnitude < 1e-3f);
            FacesAgreeWithNormals(band);

            // WallBox: a closed box of its size standing on y = 0, the box collider fitted to it.
            var wallGo = new GameObject("Wall");
            var col = wallGo.AddComponent<BoxCollider>();
            var wall = wallGo.AddComponent<WallBox>();
            Mesh wb = MeshOf(wall);
            Assert.Equal(new Vector3(wall.thickness, wall.height, wall.length), wb.bounds.size);
            Assert.Equal(0f, wb.bounds.min.y, 4);
            Assert.Equal(wall.thickness * wall.height * wall.length, ClosedVolume(wb), 2);
            Assert.Equal(new Vector3(0f, wall.height * 0.5f, 0f), col.center);
            Assert.Equal(new Vector3(wall.thickness, wall.height, wall.length), col.size);
            wall.length = 4f; wall.Rebuild();
            Assert.Equal(new Vector3(wall.thickness, wall.height, 4f), col.size);

            // JunkHeap: a heap in its band from the wall to the room end, flat there, facing up.
            var heap = Make<JunkHeap>();
            float tallest = 0f;
            foreach (Vector3 p in MeshOf(heap).vertices)
            {
                float r = Flat(p).magnitude, a = Mathf.Atan2(p.z, p.x) * Mathf.Rad2Deg;
                if (a < 0f) a += 360f;
                Assert.InRange(r, heap.innerRadius - 1e-3f, heap.outerRadius + 1e-3f);
                Assert.InRange(a, heap.wallAngle - 1e-3f, heap.roomAngle + 1e-3f);
                Assert.InRange(p.y, 0.01f - 1e-4f, heap.maxHeight * 1.15f + 0.011f);
                if (a > heap.roomAngle - 1e-3f) Assert.Equal(0.01f, p.y, 4);
                tallest = Mathf.Max(tallest, p.y);
            }
            Assert.True(tallest > heap.maxHeight * 0.5f);
            foreach (Vector3 nrm in MeshOf(heap).normals) Assert.True(nrm.y > 0f);

            // HoloPanel: a strip on its radius facing into the ring, its size to the shader.
            var panel = Make<HoloPanel>();
            Engine.Step(1f / 30f);
            foreach (Vector3 p in MeshOf(panel).vertices) Assert.Equal(panel.radius, Flat(p).magnitude, 3);
            FacesAgreeWithNormals(MeshOf(panel));
            foreach (Vector3 nrm in MeshOf(panel).normals) Assert.True(Vector3.Dot(nrm, MeshOf(panel).vertices[0]) < 0f);
            var block = new MaterialPropertyBlock();
            panel.GetComponent<MeshRenderer>().GetPropertyBlock(block);
            Vector4 size = block.GetVector("_PanelSize");
            Assert.Equal((panel.endAngle - panel.startAngle) * Mathf.Deg2Rad * panel.radius, size.x, 3);
            Assert.Equal(panel.topY - panel.bottomY, size.y, 4);
        }
        finally { Engine.Unload(); }
    }

    // J24 through the scene: the bay covers fade and puff, the map table shows its towers, the
    // tutorial spots light a figure and a bay, the landing pads sit on the ground and blink.
    [Fact]
    public void CoversMapTableSpotsAndPadsWorkInTheRun()
    {
        using var g = new TestGame("set_intro=0", "set_tutorial=0");
        var s = g.Scene;
        g.Do("wait 0.2\nclick 960 635\nwait 0.3");

        // BayCover over recon: a prism over the bay, its own material fading dust, dark and glow.
        var cover = s.ship.recon.transform.Find("Cover").GetComponent<BayCover>();
        var renderer = cover.GetComponent<MeshRenderer>();
        Bounds cb = MeshOf(cover).bounds;
        Assert.Equal(s.ship.recon.outerRadius, cb.max.x, 2);
        Assert.Equal(s.ship.recon.outerRadius, cb.max.z, 2);
        Assert.Equal(cover.bottom, cb.min.y, 3);
        Assert.Equal(cover.top, cb.max.y, 3);
        Assert.False(renderer.enabled);
        var puffs = new List<Transform>();
        foreach (Transform t in cover.transform) if (t.name == "Puff") puffs.Add(t);
        float area = Mathf.PI * (cover.outerRadius * cover.outerRadius - cover.innerRadius * cover.innerRadius) / 4f;
        Assert.InRange(puffs.Count, area / cover.puffArea - 1f, area / cover.puffArea + 1f);
        Material own = renderer.sharedMaterial;
        Assert.NotSame(s.ship.plants.transform.Find("Cover").GetComponent<MeshRenderer>().sharedMaterial, own);

        cover.dustClearSeconds = 1f;
        cover.SetDust(true);
        g.Do("wait 0.5");
        Assert.Equal(0.5f, cover.dust, 1);
        Assert.Equal(cover.dust, own.GetFloat("_Dust"));
        Assert.True(renderer.enabled && cover.Locked);
        Assert.DoesNotContain(puffs, p => p.gameObject.activeSelf);     // no puffs while the dust comes
        cover.SetDust(true, true);
        cover.SetDust(false);
        g.Do("wait 0.3");
        Assert.All(puffs, p => Assert.True(p.gameObject.activeSelf));    // they drift while it clears
        var sr = puffs[0].GetComponentInChildren<SpriteRenderer>();
        Assert.Equal(0.95f * cover.dust, sr.color.a, 3);
        cover.SetDark(true); cover.SetGlow(true);
        g.Do("wait 0.8");
        Assert.Equal(0f, cover.dust);
        Assert.DoesNotContain(puffs, p => p.gameObject.activeSelf);
        Assert.Equal(1f, own.GetFloat("_Dark"));
        Assert.Equal(1f, own.GetFloat("_Glow"));
        Assert.True(renderer.enabled);
        cover.SetDark(false); cover.SetGlow(false);
        g.Do("wait 0.5");
        Assert.False(renderer.enabled);                                  // all faded: not drawn

        // HoloMapTable: the towers laid on the strip in their order, verified ones flagged.
        var holo = s.holo;
        holo.towers[0].verified = true;
        g.Do("wait 0.1");
        var block = new MaterialPropertyBlock();
        holo.GetComponent<MeshRenderer>().GetPropertyBlock(block);
        Vector4 strip = block.GetVector("_PanelSize");
        Assert.Equal(holo.outerRadius - holo.innerRadius, strip.y, 4);
        Assert.Equal(holo.towers.Count, (int)block.GetFloat("_TowerCount"));
        Vector4[] towers = block.GetVectorArray("_Towers");
        for (int i = 0; i < holo.towers.Count; i++)
        {
            Assert.InRange(towers[i].x, 0f, strip.x);
            Assert.InRange(towers[i].y, 0f, strip.y);
            Assert.Equal(holo.towers[i].verified ? 1f : 0f, towers[i].z);
            for (int j = 0; j < holo.towers.Count; j++)
                if (holo.towers[i].worldXZ.y < holo.towers[j].worldXZ.y) Assert.True(towers[i].x < towers[j].x);
        }
        Assert.Equal(1f, towers[0].z);
        foreach (Vector3 p in MeshOf(holo).vertices)
        {
            Assert.Equal(holo.height, p.y, 4);
            Assert.InRange(Flat(p).magnitude, holo.innerRadius - 1e-3f, holo.outerRadius + 1e-3f);
        }
        FacesAgreeWithNormals(MeshOf(holo));                             // seen from above

        // TutorialSpot: a cone from above on the figure's feet and one on the bay's middle.
        var spot = s.tutorial.spot;
        SaucerWeight figure = s.crew.Find(w => w.gameObject.activeInHierarchy);
        spot.Show(figure, s.ship.recon);
        g.Do("wait 0.1");
        Light figLight = spot.transform.Find("Spot_Figure").GetComponent<Light>(), bayLight = spot.transform.Find("Spot_Bay").GetComponent<Light>();
        Vector3 up = s.saucer.disk.up;
        Vector3 feet = figure.transform.position - up * figure.size * 0.5f;
        Assert.True((figLight.transform.position - (feet + up * spot.height)).magnitude < 1e-3f);
        Assert.Equal(spot.figureRadius, Mathf.Tan(figLight.spotAngle * 0.5f * Mathf.Deg2Rad) * spot.height, 3);
        Assert.True(Vector3.Angle(figLight.transform.forward, -up) < 0.1f);
        Assert.Equal(1u | 1u << 7 | 1u << 9, (uint)figLight.GetComponent<UniversalAdditionalLightData>().renderingLayers);
        Vector3 bayMiddle = s.ship.recon.transform.TransformPoint(Quaternion.Euler(0f, -45f, 0f) * new Vector3(24.65f, 0f, 0f));
        Assert.True((bayLight.transform.position - (bayMiddle + up * spot.height)).magnitude < 1e-2f);
        Assert.Equal(2u | 1u << 7 | 1u << 9, (uint)bayLight.GetComponent<UniversalAdditionalLightData>().renderingLayers);
        spot.Hide();
        g.Do("wait 0.1");
        Assert.False(figLight.gameObject.activeSelf || bayLight.gameObject.activeSelf);

        // LandingPad: lifted to the highest ground under it, no colliders, the pad flown to blinks.
        var pad = GameObject.Find("LandingPad_1").GetComponent<LandingPad>();
        Vector3 c = pad.transform.position;
        float r = pad.diameter * 0.5f;
        Assert.True(c.y >= s.map.Height(c.x, c.z) - 1e-4f);
        foreach (Vector2 d in new[] { Vector2.right, -Vector2.right, Vector2.up, -Vector2.up })
            Assert.True(c.y >= s.map.Height(c.x + d.x * r, c.z + d.y * r) - 1e-4f);
        Assert.Empty(pad.GetComponentsInChildren<Collider>());
        Assert.Equal(4 + pad.lights, pad.transform.childCount);
        Material spotMat = pad.transform.Find("Spot").GetComponent<MeshRenderer>().sharedMaterial;
        var seen = new HashSet<Color>();
        for (int i = 0; i < 3; i++) { g.Do("wait 0.35"); seen.Add(spotMat.color); }
        Assert.True(pad.blinking && seen.Count == 2);
        var other = GameObject.Find("LandingPad_2").GetComponent<LandingPad>();
        Material otherSpot = other.transform.Find("Spot").GetComponent<MeshRenderer>().sharedMaterial;
        Color still = otherSpot.color;
        g.Do("wait 0.3");
        Assert.False(other.blinking);
        Assert.Equal(still, otherSpot.color);
    }

    // J25: the fan spins, figures face the camera with their anchor and room mask, shadows lie
    // under them, the rings spin and step, the bed shows full or empty.
    [Fact]
    public void SmallBehavioursTurnFaceAndFollow()
    {
        // A second start in one process, as after a scene reload: the room masks must come from the new scene.
        var first = new TestGame("set_intro=0", "set_tutorial=0");
        first.Do("wait 0.2");
        using var g = first.Restart("set_intro=0", "set_tutorial=0");
        var s = g.Scene;
        g.Do("wait 0.2\nclick 960 635\nwait 0.3");

        // Spin: the fan turns speed degrees a second about its own axis.
        var fan = Object.FindFirstObjectByType<Spin>();
        Quaternion before = fan.transform.localRotation;
        g.Do("wait 0.5");
        Assert.Equal(fan.speed * 0.5f, Vector3.SignedAngle(before * Vector3.forward, fan.transform.localRotation * Vector3.forward, before * fan.axis), 1);

        // SaucerRing: a step turn ends on the angle asked, free spin adds on top.
        SaucerRing ring = s.storm.rings[0];
        Quaternion r0 = ring.transform.localRotation;
        ring.RotateBy(30f);
        g.Do("wait 0.5");
        Assert.Equal(30f, Vector3.SignedAngle(r0 * Vector3.forward, ring.transform.localRotation * Vector3.forward, Vector3.up), 2);
        r0 = ring.transform.localRotation;
        ring.spinSpeed = 20f;
        g.Do("wait 0.5");
        Assert.Equal(10f, Vector3.SignedAngle(r0 * Vector3.forward, ring.transform.localRotation * Vector3.forward, Vector3.up), 1);

        // Billboard: a figure carried into recon faces the camera and tells its renderer where it stands and in which room.
        SaucerWeight w = s.crew.Find(c => c.gameObject.activeInHierarchy);
        Vector3 from = s.cam.WorldToScreenPoint(w.transform.position);
        Vector3 to = s.cam.WorldToScreenPoint(s.saucer.disk.TransformPoint(new Vector3(17.4f, 0f, 17.4f)));
        g.Do($"press {from.x} {from.y}\nmove {to.x} {to.y}\nmove {to.x} {to.y}\nrelease\nwait 0.5");
        Assert.Same(s.ship.recon.transform, w.transform.parent);
        var sprite = w.GetComponentInChildren<SpriteRenderer>();
        Vector3 look = (sprite.transform.position - s.cam.transform.position).normalized;
        Assert.True(Vector3.Angle(sprite.transform.forward, look) < 0.5f);
        var block = new MaterialPropertyBlock();
        sprite.GetPropertyBlock(block);
        Assert.Equal(s.ship.recon.GetComponent<MeshRenderer>().renderingLayerMask, (uint)block.GetFloat("_SpriteRoomMask"));
        Vector4 anchor = block.GetVector("_SpriteAnchor");
        Assert.True(((Vector3)anchor - sprite.transform.position).magnitude < 1e-3f);
        var chair = s.comms.chairs[0];                                   // a chair leans only its own tilt toward the camera
        Vector3 toChair = chair.position - s.cam.transform.position;
        Assert.True(Vector3.Angle(new Vector3(chair.forward.x, 0f, chair.forward.z), new Vector3(toChair.x, 0f, toChair.z)) < 0.5f);
        float pitch = Mathf.Asin(-toChair.normalized.y) * Mathf.Rad2Deg;
        Assert.Equal(pitch * chair.GetComponent<CommsChair>().tilt, Mathf.Asin(-chair.forward.y) * Mathf.Rad2Deg, 1);

        // BlobShadow: straight below the figure along the floor's normal, just above it, lying flat.
        var shadow = w.GetComponentInChildren<BlobShadow>().transform;
        Transform floor = s.ship.passenger.transform;
        Assert.Equal(0.03f, Vector3.Dot(shadow.position - floor.position, floor.up), 3);
        Assert.True(Vector3.Cross(w.transform.position - shadow.position, floor.up).magnitude < 1e-3f);
        Assert.True(Vector3.Angle(shadow.rotation * Vector3.back, floor.up) < 0.1f);

        // StationSwap: the bed shows its full texture, then the empty one; with no empty picture it keeps its look.
        var bed = Object.FindFirstObjectByType<StationSwap>();
        var bedRenderer = bed.GetComponent<Renderer>();
        bed.SetFull(true);
        bedRenderer.GetPropertyBlock(block);
        Assert.Same(bed.fullTexture, block.GetTexture("_BaseMap"));
        bed.Toggle();
        bedRenderer.GetPropertyBlock(block);
        Assert.Same(bed.emptyTexture, block.GetTexture("_BaseMap"));
        bed.SetFull(true);
        bed.emptyTexture = null;
        bed.SetFull(false);
        bedRenderer.GetPropertyBlock(block);
        Assert.Same(bed.fullTexture, block.GetTexture("_BaseMap"));
    }
}
