/*
 * Saves and restores a running game as JSON in Unity's persistent data folder. Save reads named
 * fields by reflection from scene objects and from the static RunStats into Fields lists. It adds
 * transforms, crew placement and landing pad positions to one Data object, then writes it through
 * a temporary file. Load first checks that the saved data still fits the scene: crew count, ring
 * and chair counts, and every character index. Only then does it call Tutorial.Skip and write the
 * values back, with the clock, stats and random state set near the end; both methods log and
 * return false on exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

public static class RunSave
{
    /// <summary>
    /// Static is included so Get, Set and CaptureFields reach both private instance fields and
    /// static fields with one set of flags.
    /// </summary>
    const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static string PathName => Path.Combine(Application.persistentDataPath, "run-save.json");
    public static bool Exists => File.Exists(PathName);
    /// <summary>
    /// If the name is not found, GetField returns null, so Get and Set throw instead of returning a
    /// default value.
    /// </summary>
    static object Get(object o, string name) => o.GetType().GetField(name, Flags).GetValue(o);
    static void Set(object o, string name, object value) => o.GetType().GetField(name, Flags).SetValue(o, value);
    /// <summary>
    /// A crew member's saved room is a position in this array, so changing the order makes saved
    /// room numbers point to different rooms.
    /// </summary>
    static Transform[] Rooms(ShipSystems s) => new[] { s.passenger.transform, s.recon.transform, s.engineering.transform, s.prayer.transform, s.plants.transform, s.comms.transform, s.electrical.transform };
    /// <summary>
    /// A Type target reads static fields, as with typeof(RunStats). Names are split on single
    /// spaces. Each field becomes a FieldValue tagged with a short kind code, and any missing field
    /// or unsupported type throws, which aborts the whole save.
    /// </summary>
    static Fields CaptureFields(object target, string names)
    {
        var f = new Fields();
        if (target == null) return f;
        var type = target as Type ?? target.GetType();
        var instance = target is Type ? null : target;
        foreach (var name in names.Split(' '))
        {
            var field = type.GetField(name, Flags); if (field == null) throw new Exception(type.Name + "." + name + " is missing");
            var v = field.GetValue(instance); var item = new FieldValue { name = name }; var t = field.FieldType;
            if (t == typeof(float)) { item.kind = "f"; item.f = (float)v; }
            else if (t == typeof(int)) { item.kind = "i"; item.i = (int)v; }
            else if (t.IsEnum) { item.kind = "e"; item.i = Convert.ToInt32(v); }
            else if (t == typeof(bool)) { item.kind = "b"; item.b = (bool)v; }
            else if (t == typeof(string)) { item.kind = "s"; item.s = (string)v; }
            else if (t == typeof(Vector2)) { item.kind = "v2"; item.v2 = (Vector2)v; }
            else if (t == typeof(Vector3)) { item.kind = "v3"; item.v3 = (Vector3)v; }
            else if (t == typeof(Quaternion)) { item.kind = "q"; item.q = (Quaternion)v; }
            else if (t == typeof(float[])) { item.kind = "fa"; item.fa = v == null ? null : (float[])((float[])v).Clone(); }
            else if (t == typeof(bool[])) { item.kind = "ba"; item.ba = v == null ? null : (bool[])((bool[])v).Clone(); }
            else if (t == typeof(Vector2[])) { item.kind = "v2a"; item.v2a = v == null ? null : (Vector2[])((Vector2[])v).Clone(); }
            else throw new Exception("Unsupported save field " + type.Name + "." + name);
            f.values.Add(item);
        }
        return f;
    }
    /// <summary>
    /// Does the reverse of CaptureFields. A null target or null Fields returns without doing
    /// anything, so optional sections such as storm or glider are skipped when absent.
    /// </summary>
    static void RestoreFields(object target, Fields fields)
    {
        if (target == null || fields == null || fields.values == null) return;
        var type = target as Type ?? target.GetType(); var instance = target is Type ? null : target;
        foreach (var item in fields.values)
        {
            var field = type.GetField(item.name, Flags); if (field == null) throw new Exception(type.Name + "." + item.name + " is missing");
            object value = item.kind switch { "f" => item.f, "i" => item.i, "e" => Enum.ToObject(field.FieldType, item.i), "b" => item.b, "s" => item.s, "v2" => item.v2, "v3" => item.v3, "q" => item.q, "fa" => item.fa, "ba" => item.ba, "v2a" => item.v2a, _ => throw new Exception("Unknown save type " + item.kind) };
            // Readonly array fields are filled in place, so the existing array instance is kept; a
            // saved length of 3 against a current length of 4 throws.
            if (field.IsInitOnly && value is Array)
            {
                var current = field.GetValue(instance) as Array; var saved = (Array)value;
                if (current == null || current.Length != saved.Length) throw new Exception("Array size changed: " + item.name);
                Array.Copy(saved, current, saved.Length);
            }
            else field.SetValue(instance, value);
        }
    }
    /// <summary>
    /// Only the member named by kind holds the value; the others keep their defaults and are
    /// ignored on restore.
    /// </summary>
    [Serializable] public class FieldValue { public string name, kind; public float f; public int i; public bool b; public string s; public Vector2 v2; public Vector3 v3; public Quaternion q; public float[] fa; public bool[] ba; public Vector2[] v2a; }
    [Serializable] public class Fields { public List<FieldValue> values = new(); }
    /// <summary>
    /// Searched in the scene on every access, so callers store it in a local before repeated use.
    /// </summary>
    static Tutorial Tutorial => UnityEngine.Object.FindFirstObjectByType<Tutorial>();
    public static bool CanSave()
    {
        // Saving needs a finished run, no pending priest, stage 2 not running, and the field
        // present and moving.
        var t = Tutorial; return t != null && t.RunFinished && !(bool)Get(t, "priestPending") && !(bool)Get(t, "stage2Running") && t.field != null && t.field.moving;
    }
    /// <summary>
    /// The room is an index into Rooms, or -1 for none. The character is coded as in
    /// CharacterIndex. The seat is -1 for none, 0–99 for a comms chair, and 100 plus the index for
    /// a prayer seat.
    /// </summary>
    [Serializable] public class ObjectState { public bool active; public int room, character, seat; public Vector3 pos; public Quaternion rot; public float fatigue; }
    [Serializable]
    public class TransformState
    {
        public Vector3 pos; public Quaternion rot;
        public Fields fields;
        public int owner;
    }
    [Serializable]
    public class Data
    {
        /// <summary>
        /// Load rejects any version other than 1. A towerTarget of -1 means no target was set.
        /// </summary>
        public int version = 1, towerTarget = -1;
        /// <summary>
        /// The random generator state is saved, so a loaded run continues the same random sequence.
        /// </summary>
        public float time; public UnityEngine.Random.State random;
        public Fields stats; public Fields saucer; public Fields ship; public Fields tutorial; public Fields field; public Fields storm; public Fields towers; public Fields glider; public Fields drone; public Fields camera; public Fields comms;
        public Vector3 shipPosition; public Quaternion shipRotation, diskRotation;
        public float fieldShift; public List<MoonMapData.Mountain> mountains;
        public List<HoloMapTable.Tower> towerList;
        public List<ObjectState> crew = new();
        public ObjectState priest;
        public List<TransformState> rings = new(), chairs = new();
        public bool towerSending;
        public Vector3 pad1, pad2, padCurrent;
        public bool hasPad1, hasPad2, hasPadCurrent;
        public int droneParent; public Vector3 dronePosition; public Quaternion droneRotation; public bool droneActive;
    }
    /// <summary>
    /// Returns -1 for no character, the index in candidates for a candidate, and -2 for the
    /// priest's character; any other character throws.
    /// </summary>
    static int CharacterIndex(Tutorial t, CrewCharacter c)
    {
        if (c == null) return -1;
        for (int i = 0; i < t.candidates.Length; i++) if (t.candidates[i] == c) return i;
        if (t.priest != null && t.priest.character == c) return -2;
        throw new Exception("Cannot save unknown crew character: " + c.name);
    }
    /// <summary>
    /// Does the reverse of CharacterIndex and throws on any index it cannot resolve. Load calls it
    /// before touching the scene so bad data fails early.
    /// </summary>
    static CrewCharacter Character(Tutorial t, int i)
    {
        if (i == -1) return null; if (i == -2) return t.priest.character;
        if (i < 0 || i >= t.candidates.Length) throw new Exception("Crew character is unavailable"); return t.candidates[i];
    }
    static ObjectState CaptureCrew(Tutorial t, SaucerWeight w, Transform[] rooms, CommsRoom comms, PrayerRoom prayer)
    {
        var state = new ObjectState { active = w.gameObject.activeSelf, room = -1, character = CharacterIndex(t, w.character), seat = -1, pos = w.transform.localPosition, rot = w.transform.localRotation, fatigue = w.fatigue };
        Transform parent = w.transform.parent; Transform seat = w.seat;
        // A crew member being dragged is saved at the parent, pose and seat it had before it was
        // picked up, read from the WeightDragger. It therefore loads back where it was grabbed.
        if (w.dragging)
        {
            var drag = UnityEngine.Object.FindFirstObjectByType<WeightDragger>();
            if (drag != null && (SaucerWeight)Get(drag, "held") == w)
            {
                parent = (Transform)Get(drag, "prevParent"); state.pos = (Vector3)Get(drag, "prevLocalPos");
                state.rot = (Quaternion)Get(drag, "prevLocalRot"); seat = (Transform)Get(drag, "prevSeat");
            }
        }
        for (int i = 0; i < rooms.Length; i++) if (parent == rooms[i]) { state.room = i; break; }
        // Inactive members may have no room, but an active member outside every room cannot be
        // restored and stops the save.
        if (state.active && state.room < 0) throw new Exception("Crew member is outside a room: " + w.name);
        if (seat != null && comms != null) { int i = comms.chairs.IndexOf(seat); if (i >= 0) state.seat = i; }
        // The prayer check runs second, so prayer seat 2 is stored as 102 and overrides any comms
        // match.
        if (seat != null && prayer != null) { int i = prayer.seats.IndexOf(seat); if (i >= 0) state.seat = 100 + i; }
        return state;
    }
    static void RestoreCrew(Tutorial t, SaucerWeight w, ObjectState d, Transform[] rooms, CommsRoom comms, PrayerRoom prayer)
    {
        // The object stays inactive while parent, pose and seat change, then takes its saved
        // active state. Drag and auto-move flags are always cleared.
        w.gameObject.SetActive(false); w.dragging = false; w.autoMoving = false; w.spriteOverride = false; w.seat = null;
        w.character = Character(t, d.character); w.fatigue = d.fatigue;
        // An out-of-range room leaves the current parent unchanged; only the local pose is
        // applied.
        if (d.room >= 0 && d.room < rooms.Length) w.transform.SetParent(rooms[d.room], false);
        w.transform.localPosition = d.pos; w.transform.localRotation = d.rot;
        // Decodes the seat: 102 gives prayer.seats[2], 5 gives comms.chairs[5]. Out-of-range
        // values leave the seat null.
        if (d.seat >= 100 && prayer != null && d.seat - 100 < prayer.seats.Count) w.seat = prayer.seats[d.seat - 100];
        else if (d.seat >= 0 && comms != null && d.seat < comms.chairs.Count) w.seat = comms.chairs[d.seat];
        w.gameObject.SetActive(d.active);
    }
    public static bool Save()
    {
        // Returns true without writing when saving is not allowed, so false means only that an
        // attempted save failed.
        if (!CanSave()) return true;
        try
        {
            var t = Tutorial; var ship = t.ship; var saucer = ship.saucer; var M = saucer.map;
            var comms = ship.comms.GetComponent<CommsRoom>(); var prayer = ship.prayer.GetComponent<PrayerRoom>();
            var rooms = Rooms(ship);
            var glider = t.glider;
            var data = new Data { time = GameClock.Time, random = UnityEngine.Random.state };
            data.stats = CaptureFields(typeof(RunStats), "distance maxSpeed bases towers recruited lost crashes storms waves");
            data.saucer = CaptureFields(saucer, "velocity tilt leader stunned inContact autopilot autopilotTarget autopilotSpeed arrived");
            data.ship = CaptureFields(ship, "oxygen oxygenActive fatigueActive baseWorld baseArrow pinnedId");
            data.tutorial = CaptureFields(t, "crewChoices crewTimer crewTimerOn spawned scannerLive alertWanted baseIndex finished finalQuest gameOver darkToastAt base1");
            if ((bool)Get(t, "selecting"))
                foreach (var v in data.tutorial.values) if (v.name == "crewChoices") v.i = Mathf.Min(t.crewChoicesMax, v.i + 1);
            data.field = CaptureFields(t.field, "moving nextSpawn started");
            if (t.storm != null) data.storm = CaptureFields(t.storm, "active nextStorm stormT level waveAcross waveHit waveLaunch startYaw");
            // The tower target is saved as its index in holo.towers; IndexOf gives -1 when the
            // target is null or not in the list.
            if (t.towers != null) { data.towers = CaptureFields(t.towers, "running next"); data.towerTarget = t.holo.towers.IndexOf((HoloMapTable.Tower)Get(t.towers, "target")); data.towerSending = (bool)Get(t.towers, "sending"); }
            if (glider != null)
            {
                data.glider = CaptureFields(glider, "state timer hatchOpen hatchTarget circleAngle outDir lastHatchTarget");
                data.drone = CaptureFields(glider.drone, "onMission k angL angR");
                // 0 means the drone sits in the glider bay; 1 means anything else, and Load
                // reparents it to the saucer in that case.
                data.droneParent = glider.drone.transform.parent == glider.bay.transform ? 0 : 1;
                data.dronePosition = glider.drone.transform.localPosition; data.droneRotation = glider.drone.transform.localRotation; data.droneActive = glider.drone.gameObject.activeSelf;
            }
            var cam = UnityEngine.Object.FindFirstObjectByType<FollowCamera>(); if (cam != null) data.camera = CaptureFields(cam, "zoom pitch view zoomCurrent pitchCurrent yawCurrent focus init");
            if (comms != null) data.comms = CaptureFields(comms, "vel mu");
            data.shipPosition = saucer.transform.position; data.shipRotation = saucer.transform.rotation; data.diskRotation = saucer.disk.localRotation;
            // The lists are copied, so later changes to the map or table do not affect the saved
            // data.
            data.fieldShift = M.fieldShift; data.mountains = new List<MoonMapData.Mountain>(M.spawned); data.towerList = new List<HoloMapTable.Tower>(t.holo.towers);
            // Crew are saved in crewPool order, and Load matches them to crewPool by position.
            foreach (var w in t.crewPool) data.crew.Add(CaptureCrew(t, w, rooms, comms, prayer));
            if (t.priest != null) data.priest = CaptureCrew(t, t.priest, rooms, comms, prayer);
            // Rings are found including inactive children and are matched back by their order in
            // the same call on load.
            foreach (var r in saucer.GetComponentsInChildren<SaucerRing>(true)) data.rings.Add(new TransformState { pos = r.transform.localPosition, rot = r.transform.localRotation, fields = CaptureFields(r, "spinSpeed pending") });
            if (comms != null) foreach (var c in comms.chairs) { var chair = c.GetComponent<CommsChair>(); data.chairs.Add(new TransformState { pos = c.localPosition, rot = c.localRotation, owner = chair != null ? CharacterIndex(t, chair.owner) : -1 }); }
            var pad1 = (LandingPad)Get(t, "pad1"); var pad2 = (LandingPad)Get(t, "pad2"); var now = (LandingPad)Get(t, "padNow");
            // Unity objects convert to false when null or destroyed. Load refuses a save where any
            // of the three pads was missing.
            data.hasPad1 = pad1; data.hasPad2 = pad2; data.hasPadCurrent = now;
            if (pad1) data.pad1 = pad1.transform.position; if (pad2) data.pad2 = pad2.transform.position; if (now) data.padCurrent = now.transform.position;
            var json = JsonUtility.ToJson(data, false);
            Directory.CreateDirectory(Application.persistentDataPath);
            // Writing to a .tmp file first means an existing save is replaced only once the new
            // text has been fully written.
            var temp = PathName + ".tmp"; File.WriteAllText(temp, json, Encoding.UTF8);
            if (File.Exists(PathName)) File.Replace(temp, PathName, null); else File.Move(temp, PathName);
            return true;
        }
        catch (Exception e) { Debug.LogError("Не удалось сохранить рейс: " + e); return false; }
    }
    public static bool Load()
    {
        try
        {
            if (!Exists) return false;
            var d = JsonUtility.FromJson<Data>(File.ReadAllText(PathName));
            var t = Tutorial;
            // The checks run before any scene change, so a rejected file leaves the current game
            // untouched.
            if (d == null || d.version != 1 || t == null || d.crew == null || d.crew.Count != t.crewPool.Count ||
                d.mountains == null || d.towerList == null || !d.hasPad1 || !d.hasPad2 || !d.hasPadCurrent)
                throw new Exception("Сохранение повреждено или не подходит этой версии игры");
            var ship = t.ship; var saucer = ship.saucer; var M = saucer.map;
            var comms = ship.comms.GetComponent<CommsRoom>(); var prayer = ship.prayer.GetComponent<PrayerRoom>();
            var rooms = Rooms(ship); var glider = t.glider;
            // These calls only validate: each throws on a bad character index before restoring
            // begins.
            foreach (var w in d.crew) Character(t, w.character);
            if (d.priest != null) Character(t, d.priest.character);
            foreach (var c in d.chairs) Character(t, c.owner);
            var rings = saucer.GetComponentsInChildren<SaucerRing>(true);
            if (d.rings.Count != rings.Length || (comms != null && d.chairs.Count != comms.chairs.Count))
                throw new Exception("Состав корабля изменился");
            var intro = UnityEngine.Object.FindFirstObjectByType<IntroScreen>();
            if (intro != null) intro.StopForLoad();
            // Everything below is applied after the intro stops and Tutorial.Skip runs, so the
            // saved values overwrite whatever those calls set.
            t.Skip();
            saucer.transform.position = d.shipPosition; saucer.transform.rotation = d.shipRotation; saucer.disk.localRotation = d.diskRotation;
            for (int i = 0; i < rings.Length; i++) { rings[i].transform.localPosition = d.rings[i].pos; rings[i].transform.localRotation = d.rings[i].rot; RestoreFields(rings[i], d.rings[i].fields); }
            M.fieldShift = d.fieldShift; M.spawned = new List<MoonMapData.Mountain>(d.mountains);
            // The terrain is invalidated around each restored mountain by its position and radius.
            if (t.field.terrain != null) foreach (var m in M.spawned) t.field.terrain.Invalidate(m.pos, m.radius);
            t.holo.towers = new List<HoloMapTable.Tower>(d.towerList);
            for (int i = 0; i < t.crewPool.Count; i++) RestoreCrew(t, t.crewPool[i], d.crew[i], rooms, comms, prayer);
            if (t.priest != null && d.priest != null) RestoreCrew(t, t.priest, d.priest, rooms, comms, prayer);
            if (comms != null) for (int i = 0; i < comms.chairs.Count; i++)
                {
                    var c = comms.chairs[i]; c.localPosition = d.chairs[i].pos; c.localRotation = d.chairs[i].rot;
                    var chair = c.GetComponent<CommsChair>(); if (chair != null) chair.owner = Character(t, d.chairs[i].owner);
                }
            RestoreFields(saucer, d.saucer); RestoreFields(ship, d.ship); RestoreFields(t, d.tutorial); RestoreFields(t.field, d.field);
            RestoreFields(t.storm, d.storm); RestoreFields(t.towers, d.towers); RestoreFields(comms, d.comms);
            RestoreFields(UnityEngine.Object.FindFirstObjectByType<FollowCamera>(), d.camera);
            if (glider != null && d.glider != null)
            {
                // If towers were sending while the glider sits at Home, the glider is launched and
                // its saved fields are not applied. A saved state other than 0 also triggers
                // Launch before the fields overwrite it.
                bool replaySend = d.towerSending && glider.state == GliderMission.State.Home;
                if (d.glider.values.Find(x => x.name == "state").i != 0 || replaySend) glider.Launch();
                if (!replaySend) { RestoreFields(glider, d.glider); RestoreFields(glider.drone, d.drone);
                glider.drone.transform.SetParent(d.droneParent == 0 ? glider.bay.transform : saucer.transform, false);
                glider.drone.transform.localPosition = d.dronePosition; glider.drone.transform.localRotation = d.droneRotation; glider.drone.gameObject.SetActive(d.droneActive); }
            }
            // The target is restored by index with a range check, falling back to null, and
            // sending is always cleared after load.
            if (t.towers != null) { Set(t.towers, "target", d.towerTarget >= 0 && d.towerTarget < t.holo.towers.Count ? t.holo.towers[d.towerTarget] : null); Set(t.towers, "sending", false); }
            var pad1 = (LandingPad)Get(t, "pad1"); var pad2 = (LandingPad)Get(t, "pad2");
            pad1.transform.position = d.pad1; pad2.transform.position = d.pad2; pad1.blinking = pad2.blinking = false;
            // Base 1 uses pad1 and base 2 uses pad2. Any other base gets a new LandingPad object
            // named after its index, placed at the saved position and linked to the map.
            LandingPad now = t.baseIndex == 1 ? pad1 : t.baseIndex == 2 ? pad2 : null;
            if (now == null) { now = new GameObject("LandingPad_" + t.baseIndex) { transform = { position = d.padCurrent } }.AddComponent<LandingPad>(); now.map = M; }
            // The current pad blinks unless the game is over.
            now.transform.position = d.padCurrent; now.blinking = !(bool)Get(t, "gameOver"); Set(t, "padNow", now);
            // These are set after all the scene work above, so any random draws or clock changes
            // made by Skip or Launch are overwritten with the saved values.
            GameClock.Time = d.time; RestoreFields(typeof(RunStats), d.stats); UnityEngine.Random.state = d.random; GameClock.Hold = (bool)Get(t, "gameOver");
            // When the game is over, the clock is held and the end screen shows the text from
            // Tutorial's non-public EndText.
            if (GameClock.Hold) t.hud.ShowEnd((string)typeof(Tutorial).GetMethod("EndText", Flags).Invoke(t, null));
            return true;
        }
        catch (Exception e) { Debug.LogError("Не удалось загрузить рейс: " + e); return false; }
    }
}
