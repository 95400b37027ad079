// The game's scene, written as code: what a scene file would place by hand in the engine's editor.
// Every object the scripts of src/ expect to find, with the inspector references and values a level
// designer would set, taken from the scripts' own defaults and comments. Missing art (sprites,
// textures, clips, fonts, materials) is a blank placeholder named after the field it fills (Art).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Keeps a reference to each object built, so the driver and other code can reach the scene through
/// Scene.Current.
/// </summary>
public class Scene
{
    /// <summary>
    /// Set before Make runs, so code reading it while the scene is being built already sees the new
    /// scene.
    /// </summary>
    public static Scene Current;

    public Camera cam;
    public FollowCamera follow;
    public MainMenu menu;
    public GameHud hud;
    public IntroScreen intro;
    public GameAudio audio;
    public Saucer saucer;
    public ShipSystems ship;
    public Tutorial tutorial;
    public WeightDragger dragger;
    public GliderMission glider;
    public DroneEglider drone;
    public TowerRoute towers;
    public HoloMapTable holo;
    public CommsRoom comms;
    public PrayerRoom prayer;
    public PassengerCrowd crowd;
    public SolarStorm storm;
    public AlertMode alert;
    public BayInfoOverlay overlay;
    public MoonMapData map;
    public MoonTerrain terrain;
    public TerminatorField field;
    public SunField sun;
    public SaucerWeight priest;
    /// <summary>
    /// Filled by BuildCrew with eight figures; the priest is kept apart in its own field.
    /// </summary>
    public readonly List<SaucerWeight> crew = new List<SaucerWeight>();

    // Builds the scene as the engine opens it: all fields first, then Awake and OnEnable.
    public static Scene Build()
    {
        // Current is assigned between BeginLoad and Make, so it points to the scene from the start
        // of the load.
        Engine.BeginLoad();
        var s = new Scene();
        Current = s;
        s.Make();
        Engine.EndLoad();
        return s;
    }

    /// <summary>
    /// SetParent with false keeps local coordinates, so the local position is relative to the
    /// parent; returns the added component, not the GameObject.
    /// </summary>
    static T Add<T>(string name, Transform parent, Vector3 local) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Angle in degrees from +X toward +Z on the horizontal plane, with y as height: Polar(29, 45)
    /// is about (20.5, 0, 20.5).
    /// </summary>
    static Vector3 Polar(float radius, float degrees, float y = 0f)
    {
        float a = degrees * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius);
    }

    /// <summary>
    /// The build order matters: the map comes before the ship that takes it, the HUD before
    /// HudButton reads its sprite, and the ship before the world and crew that are placed inside
    /// its bays.
    /// </summary>
    void Make()
    {
        // The EventSystem must exist for UI buttons to receive the driver's clicks.
        new GameObject("EventSystem").AddComponent<EventSystem>();

        // Camera, following the ferry.
        cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        follow = cam.gameObject.AddComponent<FollowCamera>();

        // The moon: one map asset shared by the ferry, the terrain and the pads.
        map = ScriptableObject.CreateInstance<MoonMapData>();
        map.name = "MoonMap";
        // The map covers -4000 to 4000 on both axes around the origin.
        map.Generate(new Rect(-4000f, -4000f, 8000f, 8000f), Vector2.zero, 600f, 8, 4);   // from its seed, the start kept clear

        // UI: menu, HUD, intro, sound.
        hud = new GameObject("HUD", typeof(RectTransform)).AddComponent<GameHud>();
        // The HUD's art is filled here, before HudButton in BuildShip reads hud.buttonSprite.
        Art.Fill(hud);
        menu = new GameObject("MainMenu", typeof(RectTransform)).AddComponent<MainMenu>();
        menu.hud = hud;
        intro = new GameObject("Intro", typeof(RectTransform)).AddComponent<IntroScreen>();
        Art.Fill(intro);
        audio = new GameObject("Audio").AddComponent<GameAudio>();
        Art.Fill(audio);

        BuildShip();
        BuildWorld();
        BuildCrew();
        BuildRun();

        // Assigned last, once the saucer and its systems exist.
        follow.target = saucer.transform;
        hud.ship = ship;
    }

    /// <summary>
    /// Every bay accepts dragged weights and gets a floor material named after it. It has an inner
    /// wall only when it has a hole, so the passenger disk has none. It has side walls only when
    /// its arc is under 359 degrees, so a full ring has none.
    /// </summary>
    RingSegment Bay(string name, Transform disk, float inner, float outer, float start, float end, bool work)
    {
        var seg = Add<RingSegment>(name, disk, Vector3.zero);
        seg.innerRadius = inner; seg.outerRadius = outer;
        seg.startAngle = start; seg.endAngle = end;
        seg.acceptsWeights = true; seg.isWorkBay = work;
        seg.GetComponent<MeshRenderer>().sharedMaterial = Art.Material(name + "_floor");
        var rb = seg.gameObject.AddComponent<RoomBounds>();
        rb.wallInner = inner > 0f; rb.wallOuter = true; rb.wallSides = end - start < 359f;
        return seg;
    }

    BayCrewArea Area(RingSegment seg, string outfit, params BayCrewArea.Activity[] activities)
    {
        // Added to the bay's own object, so each crew area sits on the segment it describes.
        var area = seg.gameObject.AddComponent<BayCrewArea>();
        area.outfitKey = outfit;
        area.activities.AddRange(activities);
        return area;
    }

    /// <summary>
    /// An activity is a named list of steps with a weight; a step's duration is a from-to range
    /// stored as a Vector2.
    /// </summary>
    static BayCrewArea.Activity Activity(string name, float weight, params BayCrewArea.Step[] steps)
    {
        var a = new BayCrewArea.Activity { name = name, weight = weight };
        a.steps.AddRange(steps);
        return a;
    }

    static BayCrewArea.Step Step(string goTo, string pose, float from, float to, BayCrewArea.Swap swap = BayCrewArea.Swap.None) =>
        new BayCrewArea.Step { goTo = goTo, pose = pose, seconds = new Vector2(from, to), swap = swap };

    // A 300x60 button at the HUD canvas's left edge, y up from the bottom; returns its text.
    Text HudButton(string name, float y, UnityEngine.Events.UnityAction onClick)
    {
        // Both anchors sit at the canvas's bottom-left corner, so the offsets are absolute: x from
        // 12 to 312, y from y to y+60.
        var btn = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        btn.transform.SetParent(hud.transform, false);
        GameHud.Place((RectTransform)btn.transform, Vector2.zero, Vector2.zero, new Vector2(12, y), new Vector2(312, y + 60));
        btn.GetComponent<Image>().sprite = hud.buttonSprite;
        btn.GetComponent<Button>().onClick.AddListener(onClick);
        // The label is a 24-point centred Text stretched over the whole button.
        Text label = hud.Txt("Text", btn.transform, 24, TextAnchor.MiddleCenter);
        GameHud.Fill(label.rectTransform);
        return label;
    }

    // The ferry: a disk of seven bays, the rim around it, the walls between the rings.
    void BuildShip()
    {
        saucer = new GameObject("Saucer").AddComponent<Saucer>();
        // The saucer starts 3 units above the origin.
        saucer.transform.position = new Vector3(0f, 3f, 0f);
        saucer.map = map;
        saucer.gameObject.AddComponent<SelectionRoot>();
        Transform disk = new GameObject("Disk").transform;
        disk.SetParent(saucer.transform, false);
        saucer.disk = disk;

        ship = saucer.gameObject.AddComponent<ShipSystems>();
        ship.saucer = saucer;
        // Centre: the passenger ring. Inner ring: comms (45-225, CommsRoom's walls) and electrical.
        // Outer ring: recon on the field's diagonal (45), engineering to the west, prayer (PrayerRoom's
        // 199-251), plants (PlanterShelf's 270-309).
        ship.passenger = Bay("Bay_Passenger", disk, 0f, 8.6f, 0f, 360f, false);
        ship.comms = Bay("Bay_Comms", disk, 8.9f, 19.1f, 45f, 225f, true);
        // Electrical runs from 225 to 405 degrees, past 360, covering the half of the inner ring
        // that comms leaves free.
        ship.electrical = Bay("Bay_Electrical", disk, 8.9f, 19.1f, 225f, 405f, true);
        ship.recon = Bay("Bay_Recon", disk, 19.4f, 29.9f, 0f, 90f, true);
        ship.engineering = Bay("Bay_Engineering", disk, 19.4f, 29.9f, 90f, 180f, true);
        ship.prayer = Bay("Bay_Prayer", disk, 19.4f, 29.9f, 180f, 270f, false);
        ship.plants = Bay("Bay_Plants", disk, 19.4f, 29.9f, 270f, 360f, true);
        // Each work bay gets layer bit 1 plus its own bit, e.g. recon 1|2 = 3 and electrical 1|32
        // = 33; passenger and prayer keep their default mask.
        foreach (var (seg, bit) in new[] { (ship.recon, 2), (ship.engineering, 4), (ship.plants, 8), (ship.comms, 16), (ship.electrical, 32) })
            seg.GetComponent<MeshRenderer>().renderingLayerMask = 1u | (uint)bit;

        // Walls fill the 0.3-unit gaps left between the passenger ring, the inner ring and the
        // outer ring, and stand 4.5 high.
        foreach (var (inner, outer) in new[] { (8.6f, 8.9f), (19.1f, 19.4f) })
        {
            var wall = Add<RingSegment>("Wall_" + inner, disk, Vector3.zero);
            wall.innerRadius = inner; wall.outerRadius = outer; wall.topY = 4.5f; wall.thickness = 4.5f;
            wall.gameObject.AddComponent<SaucerWall>();
            wall.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("wall");
        }
        var rim = Add<RingSegment>("Rim", disk, Vector3.zero);
        // The rim starts where the outer ring ends, at 29.9.
        rim.innerRadius = 29.9f; rim.outerRadius = 35.3f;
        rim.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("rim");
        saucer.rim = rim.transform;

        // Passenger ring: the crowd.
        crowd = ship.passenger.gameObject.AddComponent<PassengerCrowd>();
        Art.Fill(crowd);

        // Recon: the scanner panel on the outer wall and its console.
        var panel = Add<HoloPanel>("HoloPanel", ship.recon.transform, Vector3.zero);
        panel.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("holo");
        // The panel's mover is the saucer, while the map table in comms below uses its own
        // transform.
        panel.mover = saucer.transform;
        // The desk's back to the outer wall (its corners inside the panel's radius), its front toward the stand spot.
        var desk = Add<ConsoleDesk>("ConsoleDesk", ship.recon.transform, Polar(29f, 45f));
        // The blocked arc, 34 to 56 degrees, is centred on the desk's 45 degrees from 26.9 out to
        // the outer wall.
        ship.recon.GetComponent<RoomBounds>().arcs = new[] { new RoomBounds.ArcBlock { name = "ConsoleDesk", innerRadius = 26.9f, outerRadius = 29.9f, startAngle = 34f, endAngle = 56f, blockedOuter = true } };
        // Yaw 225 is 45 plus 180, which points the desk's front at the stand spot on the same
        // radial.
        desk.transform.localRotation = Quaternion.Euler(0f, 225f, 0f);
        // The spot's group "console" is what the scan step's goTo names; its stand point, at
        // radius 25, lies inward of the desk at radius 29.
        Area(ship.recon, "recon", Activity("Сканер", 2f, Step("console", "scan", 4f, 8f)), Activity("Обход", 1f, Step("@random", "stand", 2f, 4f)))
            .spots.Add(new BayCrewArea.Spot { group = "console", target = desk.transform, standLocal = Polar(25f, 45f) });

        // Engineering: the drone on its hatch, the hatch doors, the crew's drone jobs.
        var eng = ship.engineering;
        // 135 degrees is the middle of engineering's 90 to 180 arc, and radius 24.6 lies between
        // its 19.4 and 29.9 edges.
        Vector3 home = Polar(24.6f, 135f);
        var rb = eng.GetComponent<RoomBounds>();
        // At 135 degrees the ring's tangent is along (1,1), so the two sphere circles 2.5 units
        // either way along it match the drone's wheels turned -45 degrees.
        rb.circles = new[]
        {
            new RoomBounds.CircleBlock { name = "Drone/Sphere_Left", center = new Vector2(home.x, home.z) + new Vector2(-2.5f, -2.5f), radius = 2f },
            new RoomBounds.CircleBlock { name = "Drone/Sphere_Right", center = new Vector2(home.x, home.z) + new Vector2(2.5f, 2.5f), radius = 2f },
            new RoomBounds.CircleBlock { name = "Drone/Box", center = new Vector2(home.x, home.z), radius = 1.5f },
        };
        Transform hatch = new GameObject("Hatch").transform;
        hatch.SetParent(eng.transform, false);
        hatch.localPosition = home;
        hatch.localRotation = Quaternion.Euler(0f, -45f, 0f);      // long side along the ring, like the drone
        // The two door leaves sit 1.25 either side of the hatch centre along its local z, just
        // above the floor.
        Transform leafA = Add<MeshFilter>("LeafA", hatch, new Vector3(0f, 0.01f, 1.25f)).transform;
        Transform leafB = Add<MeshFilter>("LeafB", hatch, new Vector3(0f, 0.01f, -1.25f)).transform;
        drone = Add<DroneEglider>("Drone", eng.transform, home);     // on the floor: the flat wheels and the box rest on it
        drone.transform.localRotation = Quaternion.Euler(0f, -45f, 0f);   // wheels along the ring, on the circles above
        drone.room = rb;
        drone.box = Add<AtlasBox>("Box", drone.transform, Vector3.zero).transform;
        drone.box.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Art.Material("drone");
        drone.squashLeft = new GameObject("SquashLeft").transform; drone.squashLeft.SetParent(drone.transform, false);
        drone.squashRight = new GameObject("SquashRight").transform; drone.squashRight.SetParent(drone.transform, false);
        // Each sphere hangs under its own squash transform rather than directly under the drone.
        drone.rollLeft = Add<WireSphere>("Sphere_Left", drone.squashLeft, Vector3.zero).transform;     // the squash sets the side offset
        drone.rollRight = Add<WireSphere>("Sphere_Right", drone.squashRight, Vector3.zero).transform;
        glider = saucer.gameObject.AddComponent<GliderMission>();
        glider.drone = drone; glider.saucer = saucer; glider.hatch = hatch; glider.leafA = leafA; glider.leafB = leafB; glider.bay = eng;
        // The drone spot stands at radius 21.5, inward of the drone's home radius on the same
        // 135-degree radial.
        var droneSpot = new BayCrewArea.Spot { group = "drone", target = drone.transform, standLocal = Polar(21.5f, 135f) };
        var engArea = Area(eng, "engineering",
            Activity("Пнуть дрон", 0.5f, Step("drone", "kick", 1.5f, 2.5f)),
            Activity("Пылесосить дрон", 1f, Step("drone", "clean_drone", 5f, 8f)),
            Activity("Обход", 1f, Step("@random", "stand", 2f, 4f)));
        engArea.spots.Add(droneSpot);
        var cable = Add<Cable>("Cable", eng.transform, Vector3.zero);
        // The cable points fall from a height of 6 to 0.1 while moving inward and round from 100
        // to 110 degrees.
        cable.points.AddRange(new[] { Polar(29f, 100f, 6f), Polar(28f, 105f, 1f), Polar(27f, 110f, 0.1f) });

        // Prayer room: benches between the aisles, the junk heap in the corner.
        prayer = ship.prayer.gameObject.AddComponent<PrayerRoom>();
        for (int i = 0; i < 5; i++)
        {
            var seat = new GameObject("Seat_" + i).transform;
            seat.SetParent(ship.prayer.transform, false);
            // Five seats from 207 to 243 degrees in 9-degree steps, all inside the prayer bay's
            // 180 to 270 arc.
            seat.localPosition = Polar(24.7f, 207f + 9f * i);
            prayer.seats.Add(seat);
        }
        Add<JunkHeap>("JunkHeap", ship.prayer.transform, Vector3.zero).GetComponent<MeshRenderer>().sharedMaterial = Art.Material("junk");
        // The junk heap blocks 180 to 197 degrees, the first stretch of the prayer arc, from
        // radius 20 to 29.
        ship.prayer.GetComponent<RoomBounds>().arcs = new[] { new RoomBounds.ArcBlock { name = "JunkHeap", innerRadius = 20f, outerRadius = 29f, startAngle = 180f, endAngle = 197f, blockedStart = true } };

        // Plants: the planter shelf and a station the crew harvest and plant again.
        Add<PlanterShelf>("PlanterShelf", ship.plants.transform, Vector3.zero).GetComponent<MeshRenderer>().sharedMaterial = Art.Material("planter");
        // The shelf blocks a strip from 19.5 to 21 along the inner edge over its 270 to 309
        // degrees, 0.6 high.
        ship.plants.GetComponent<RoomBounds>().arcs = new[] { new RoomBounds.ArcBlock { name = "PlanterShelf", innerRadius = 19.5f, outerRadius = 21f, startAngle = 270f, endAngle = 309f, blockedInner = true, height = 0.6f } };
        // The bed sits at 330 degrees; its stand spot below is inward at radius 23 on the same
        // radial.
        var bed = Add<MeshRenderer>("Bed", ship.plants.transform, Polar(25f, 330f));
        bed.gameObject.AddComponent<MeshFilter>();
        bed.sharedMaterial = Art.Material("bed");
        var swap = bed.gameObject.AddComponent<StationSwap>();
        Art.Fill(swap);
        // Harvest and planting use the same pose and spot and differ only in the swap they ask
        // for, MakeEmpty or MakeFull, carried out through the spot's StationSwap.
        Area(ship.plants, "plants", Activity("Урожай", 1f, Step("bed", "harvest", 3f, 5f, BayCrewArea.Swap.MakeEmpty), Step("@random", "stand", 2f, 3f)),
                Activity("Посадка", 1f, Step("bed", "harvest", 3f, 5f, BayCrewArea.Swap.MakeFull), Step("@random", "stand", 2f, 3f)),
                Activity("Обход", 1f, Step("@random", "stand", 2f, 4f)))
            .spots.Add(new BayCrewArea.Spot { group = "bed", target = bed.transform, standLocal = Polar(23f, 330f), swap = swap });

        // Comms: the map table with its towers, three rolling chairs.
        comms = ship.comms.gameObject.AddComponent<CommsRoom>();
        holo = Add<HoloMapTable>("HoloMapTable", ship.comms.transform, Vector3.zero);
        holo.mover = holo.transform;
        holo.GetComponent<MeshRenderer>().sharedMaterial = Art.Material("holomap");
        // Tower positions are in world XZ, inside the map's 8000-unit square.
        holo.towers.Add(new HoloMapTable.Tower { worldXZ = new Vector2(1200f, 1500f) });
        holo.towers.Add(new HoloMapTable.Tower { worldXZ = new Vector2(-600f, 2600f) });
        comms.holoMap = holo;
        ship.comms.GetComponent<RoomBounds>().arcs = new[] { new RoomBounds.ArcBlock { name = "Table", innerRadius = 11f, outerRadius = 17f, startAngle = 60f, endAngle = 210f } };
        for (int i = 0; i < 3; i++)
        {
            // Three chairs at 90, 135 and 180 degrees, radius 18.1 and 0.6 up, all inside the
            // comms arc of 45 to 225.
            var chair = Add<CommsChair>("Chair_" + i, ship.comms.transform, Polar(18.1f, 90f + 45f * i, 0.6f));
            Art.Fill(chair);
            chair.gameObject.AddComponent<Billboard>().cam = cam;
            comms.chairs.Add(chair.transform);
        }

        // Electrical: the spinning rings and the picture on the inner wall.
        var rings = new List<SaucerRing>();
        for (int i = 0; i < 2; i++)
        {
            // Two rings stacked at 315 degrees, at heights 1.5 and 3.5, with sphere radii 2.5 and
            // 1.5.
            var ring = Add<SaucerRing>("SaucerRing_" + i, ship.electrical.transform, Polar(14f, 315f, 1.5f + 2f * i));
            var mesh = ring.gameObject.AddComponent<WireSphere>();
            mesh.radius = 2.5f - i;
            rings.Add(ring);
        }
        Add<CurvedPicture>("CurvedPicture", ship.electrical.transform, Vector3.zero).GetComponent<MeshRenderer>().sharedMaterial = Art.Material("picture");
        Add<Spin>("Fan", ship.electrical.transform, Polar(17f, 300f, 3f));
        Area(ship.electrical, "electrical", Activity("Обход", 1f, Step("@random", "stand", 2f, 4f)));
        // 225 degrees is where the comms and electrical arcs meet.
        var box = Add<WallBox>("WallBox", ship.electrical.transform, Polar(14f, 225f));   // the divider to comms
        box.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);                          // its length along the radius
        box.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Art.Material("wallbox");

        storm = saucer.gameObject.AddComponent<SolarStorm>();
        storm.saucer = saucer; storm.ship = ship; storm.rings = rings.ToArray();

        // The light band, the alert lights, the overlays and the drag.
        alert = saucer.gameObject.AddComponent<AlertMode>();
        var light = Add<Light>("AlertLight", saucer.transform, new Vector3(0f, 12f, 0f));
        // The normal material is read from the rim before any swap, so it is the rim's current
        // material.
        alert.swaps = new[] { new AlertMode.Swap { renderer = rim.GetComponent<MeshRenderer>(), normal = rim.GetComponent<MeshRenderer>().sharedMaterial, warning = Art.Material("rim_warning") } };
        alert.lights = new[] { new AlertMode.LightSwap { light = light } };
        // The mode button, bottom-left on the HUD's canvas: a click toggles the mode, its text shows it;
        // the drone's button just above it launches or lands the drone.
        alert.label = HudButton("Btn_Alert", 12, alert.Toggle);
        // y 84 is 12 + 60 + 12: the drone button sits one button height plus a 12-unit gap above
        // the alert button.
        drone.buttonText = HudButton("Btn_Drone", 84, drone.Toggle);
        saucer.gameObject.AddComponent<OutlineToggle>();
        saucer.gameObject.AddComponent<WallHover>().cam = cam;
        dragger = saucer.gameObject.AddComponent<WeightDragger>();
        dragger.cam = cam; dragger.saucer = saucer;
        Art.Fill(dragger);
    }

    // The moon under the ferry: map, terrain, light band, sun, dust.
    void BuildWorld()
    {
        var moon = new GameObject("Moon");
        // The terrain on its own object: its Clear removes every child it holds.
        terrain = Add<MoonTerrain>("Terrain", moon.transform, Vector3.zero);
        // The terrain follows the saucer's transform, so BuildShip must have run first.
        terrain.map = map; terrain.follow = saucer.transform;
        Art.Fill(terrain);
        terrain.decals.Add(new MoonTerrain.Decal { name = "Rocks", uv = new Rect(0f, 0f, 0.5f, 0.5f), size = new Vector2(6f, 6f) });
        field = moon.AddComponent<TerminatorField>();
        field.saucer = saucer; field.terrain = terrain;
        sun = moon.AddComponent<SunField>();
        sun.saucer = saucer;
        var dust = moon.AddComponent<DustSea>();
        dust.saucer = saucer;
        Art.Fill(dust);
        dust.rects = new[] { new Vector4(0f, 0f, 0.5f, 1f), new Vector4(0.5f, 0f, 0.5f, 1f) };
        dust.sizes = new[] { new Vector2(3f, 2f), new Vector2(2.4f, 1.6f) };
        var puffs = moon.AddComponent<MoonDust>();
        puffs.saucer = saucer;
        Art.Fill(puffs);
        var ground = Add<InfiniteGround>("Ground", moon.transform, Vector3.zero);
        ground.target = saucer.transform;
        // The globe is placed in the prayer bay at 240 degrees, so it also depends on BuildShip.
        var globe = Add<GlobeLight>("Globe", ship.prayer.transform, Polar(27f, 240f, 1.2f));
        globe.globe = globe.transform;
        Art.Fill(globe);
    }

    // The crew pool, the two candidates and the priest.
    void BuildCrew()
    {
        var kize = Character("Кизе");
        var second = Character("Мирра");
        var priestCharacter = Character("Пачкута");
        // Eight crew figures alternate between the first two characters, the even indices taking
        // the first; both also become the tutorial candidates.
        for (int i = 0; i < 8; i++) crew.Add(Figure("Crew_" + i, i % 2 == 0 ? kize : second, false));
        // The priest is marked npc, so Figure gives it no CrewBrain.
        priest = Figure("Priest", priestCharacter, true);
        tutorialCandidates = new[] { kize, second };
    }
    CrewCharacter[] tutorialCandidates;

    /// <summary>
    /// Each character gets an outfit for five bay keys, each with two walk frames per side and
    /// eight poses. Every pose has a front view at yaw 0 and a side view at yaw 90, which Pick can
    /// mirror for -90. Sprites come from Art.Sprite's cache by name, so the three characters share
    /// the very same outfit sprites.
    /// </summary>
    CrewCharacter Character(string displayName)
    {
        var c = ScriptableObject.CreateInstance<CrewCharacter>();
        c.name = displayName;
        c.displayName = displayName;
        // Filled before the outfits are added, so the character's own empty art fields, such as
        // standing, get their sprites first.
        Art.Fill(c);
        foreach (string key in new[] { "recon", "engineering", "plants", "electrical", "prayer" })
        {
            var o = ScriptableObject.CreateInstance<BayOutfit>();
            o.key = key;
            o.walkLeft = new[] { Art.Sprite(key + "_walkLeft_0"), Art.Sprite(key + "_walkLeft_1") };
            o.walkRight = new[] { Art.Sprite(key + "_walkRight_0"), Art.Sprite(key + "_walkRight_1") };
            foreach (string pose in new[] { "scan", "stand", "kick", "clean_drone", "harvest", "sad", "dream", "stretch" })
            {
                var p = new CrewPose { name = pose };
                p.views.Add(new CrewPose.View { sprite = Art.Sprite(key + "_" + pose + "_front"), yaw = 0f });
                p.views.Add(new CrewPose.View { sprite = Art.Sprite(key + "_" + pose + "_side"), yaw = 90f });
                o.poses.Add(p);
            }
            c.outfits.Add(o);
        }
        return c;
    }

    SaucerWeight Figure(string name, CrewCharacter who, bool npc)
    {
        // Every figure starts at the same point in the passenger ring, 0.6 up and 5 units toward
        // -z.
        var w = Add<SaucerWeight>(name, ship.passenger.transform, new Vector3(0f, 0.6f, -5f));
        w.character = who; w.npc = npc;
        if (!npc) w.gameObject.AddComponent<CrewBrain>();
        var col = w.gameObject.AddComponent<BoxCollider>();
        // The collider is 1.2 by 2.4 by 1.2, with its centre 0.6 above the figure's origin.
        col.size = new Vector3(1.2f, 2.4f, 1.2f); col.center = new Vector3(0f, 0.6f, 0f);
        var sprite = new GameObject(name);
        sprite.transform.SetParent(w.transform, false);
        // who.standing was set by Art.Fill in Character, so each figure shows a sprite from the
        // start.
        sprite.AddComponent<SpriteRenderer>().sprite = who.standing;
        sprite.AddComponent<Billboard>().cam = cam;
        var shadow = Add<BlobShadow>("Shadow", w.transform, Vector3.zero);
        shadow.target = w.transform; shadow.floor = ship.passenger.transform;
        return w;
    }

    // The run: tutorial, towers, overlays, the spot light.
    void BuildRun()
    {
        var run = new GameObject("Run");
        tutorial = run.AddComponent<Tutorial>();
        tutorial.hud = hud; tutorial.ship = ship; tutorial.alert = alert; tutorial.holo = holo; tutorial.glider = glider;
        tutorial.crowd = crowd; tutorial.field = field; tutorial.priest = priest; tutorial.storm = storm;
        tutorial.crewPool.AddRange(crew);
        tutorial.candidates = tutorialCandidates;
        // Filled after the references are set, so only the art fields still empty get generated
        // values; the splash art is assigned afterwards.
        Art.Fill(tutorial);
        tutorial.priestSplashArt = ScriptableObject.CreateInstance<SplashArt>();
        tutorial.priestSplashArt.layers.Add(new SplashArt.Layer { sprite = Art.Sprite("priestSplash_globe"), motion = SplashArt.Motion.Spin });
        // The bottom-centre pivot keeps the priest layer's base fixed while it breathes.
        tutorial.priestSplashArt.layers.Add(new SplashArt.Layer { sprite = Art.Sprite("priestSplash_priest"), motion = SplashArt.Motion.Breathe, pivot = new Vector2(0.5f, 0f) });
        tutorial.spot = Add<TutorialSpot>("TutorialSpot", run.transform, Vector3.zero);
        tutorial.spot.saucer = saucer;
        towers = run.AddComponent<TowerRoute>();
        towers.ship = ship; towers.holo = holo; towers.glider = glider; towers.field = field; towers.hud = hud;
        tutorial.towers = towers;
        storm.hud = hud;
        overlay = run.AddComponent<BayInfoOverlay>();
        overlay.hud = hud; overlay.ship = ship; overlay.tutorial = tutorial; overlay.glider = glider; overlay.holo = holo;
        // The sign hangs 3 units above the passenger ring's centre.
        var alt = Add<AltSpriteSwap>("AltSign", ship.passenger.transform, new Vector3(0f, 3f, 0f));
        alt.gameObject.AddComponent<SpriteRenderer>();
        Art.Fill(alt);
    }
}

// Blank placeholders for the art the scene file would reference, named after the field they fill.
public static class Art
{
    /// <summary>
    /// Caches sprites by name, so the same name always returns the same Sprite.
    /// </summary>
    static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    public static Sprite Sprite(string name)
    {
        if (sprites.TryGetValue(name, out Sprite s)) return s;
        var tex = Texture(name);
        // Bottom-centre pivot at 32 pixels per unit, so a 64-pixel texture stands 2 units tall.
        s = UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0f), 32f);
        s.name = name;
        return sprites[name] = s;
    }
    /// <summary>
    /// Unlike sprites, textures, materials, clips and fonts are made new on each call.
    /// </summary>
    public static Texture2D Texture(string name) => new Texture2D(64, 64) { name = name };
    public static Material Material(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
    /// <summary>
    /// Every clip lasts 2 seconds.
    /// </summary>
    public static AudioClip Clip(string name) => AudioClip.Blank(name, 2f);
    public static Font Font(string name) => new Font(name);

    // Fills every empty art field of a component or asset (and of its plain serializable parts).
    public static void Fill(object target)
    {
        // Only public instance fields are visited. Null fields and empty arrays get a made value.
        // A non-null field holding a serializable plain class is filled in turn. Unity objects,
        // strings and lists are not entered, so values inside a list stay as they are.
        foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            object v = f.GetValue(target);
            Type t = f.FieldType;
            if (v == null || (v is Array a && a.Length == 0))
            {
                object made = Make(t, f.Name);
                // Make returns null for types it does not build, and those fields keep their null
                // or empty value.
                if (made != null) f.SetValue(target, made);
            }
            else if (t.IsClass && t.IsDefined(typeof(SerializableAttribute)) && !typeof(UnityEngine.Object).IsAssignableFrom(t) && !(v is System.Collections.IEnumerable))
                Fill(v);
        }
    }

    static object Make(Type t, string name)
    {
        if (t == typeof(Sprite)) return Sprite(name);
        if (t == typeof(Texture2D)) return Texture(name);
        if (t == typeof(Material)) return Material(name);
        if (t == typeof(AudioClip)) return Clip(name);
        if (t == typeof(Font)) return Font(name);
        if (t.IsArray && (t.GetElementType() == typeof(Sprite) || t.GetElementType() == typeof(AudioClip)))
        {
            // A Sprite or AudioClip array gets three elements named after the field, e.g. a field
            // "frames" gets frames_0, frames_1 and frames_2.
            Array arr = Array.CreateInstance(t.GetElementType(), 3);
            for (int i = 0; i < 3; i++) arr.SetValue(Make(t.GetElementType(), name + "_" + i), i);
            return arr;
        }
        return null;
    }
}
