// The host example: does the game's and BepInEx's part. It builds a small level with the game stand-in, loads
// the plugin as BepInEx's chainloader does, and runs one command at a time, returning what was printed.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Owns one plugin instance and the level built around it. The constructor loads both, Run takes
/// one command at a time, and Dispose tears everything down so that another Host can start fresh.
/// Frames and Capture share the ran flag.
/// </summary>
internal sealed class Host : IDisposable
{
    // The level's scene; loading any other scene leaves the level.
    public const string LevelScene = "Level";
    // Map pieces, markers and map cameras use this layer; the main camera leaves it out.
    public const int MapOnly = 9;
    // Inside the death pit.
    public static readonly Vector3 Pit = new(30, -10, 0);
    /// <summary>
    /// Built from the enum names, so the listed item types and game inputs are exactly the names
    /// that Enum.Parse accepts in Command and Press.
    /// </summary>
    static readonly string Help = $"""
        world:  player NAME X Z [PIECE,PIECE..] [C,C,C]  another player, wearing those cosmetics and slot colours
                enemy NAME HP X Z | valuable NAME VALUE X Z | cart X Z | wall X Z (a 2x4x2 m block in the way of sight)
                item NAME TYPE X Z  a bought item; TYPE: {string.Join(' ', Enum.GetNames<SemiFunc.itemType>())}
                guest on|off  play as a guest, not the master
        player: move X Z [FLOOR] | look X Z | die | grab [ITEM] (no ITEM: let go) | scroll N (prints the grab distance)
                map on|off  the handheld map | typing on|off  a text field has the keyboard
        events: chat NAME TEXT | hurt ENEMY DAMAGE | use ITEM | equip ITEM [PLAYER] | pit ITEM (into the death pit)
                newrun | scene NAME  ({LevelScene} is the level; any other scene leaves it)
        input:  key KEY  a keyboard key (F4, M, Escape, ...) or a game input ({string.Join(' ', Enum.GetNames<InputKey>())})
                click X Y | drag X Y DX DY | wheel X Y D | frames N  (these run frames, then print the screen)
        look:   screen | drawn (what each camera drew) | config | help | quit
        Names: _ stands for a space. X Z in metres; floor N is at height 4N. Screen pixels from the top left of 1920x1080.
        Level: you (Player) at 0 0 facing +Z in the Hall (14 m square); the Truck room (explored) at 0 -12; the Attic
        on floor 1 at 0 4. Cosmetics: Hat (worn), Glasses, Scarf owned; Crown not owned.

        """;

    /// <summary>
    /// Kept so Dispose can destroy the plugin's object. It is typed Component because the plugin
    /// type is found only by reflection.
    /// </summary>
    Component plugin;
    /// <summary>
    /// Cleared at the start of each Capture and set by Frames. When it is set, Capture prints the
    /// screen after the command.
    /// </summary>
    bool ran;
    /// <summary>
    /// Set during construction from the plugin's GUID. The config command prints this file.
    /// </summary>
    public string ConfigPath { get; private set; }
    /// <summary>
    /// Everything printed while starting, including the screen after the first frame, kept so
    /// Program can print it before the first command.
    /// </summary>
    public string StartOutput { get; }

    /// <summary>
    /// The whole start runs inside Capture, so the plugin's start logs end up in StartOutput.
    /// </summary>
    public Host() => StartOutput = Capture(() =>
    {
        // BepInEx's chainloader at the game's start: the [BepInPlugin] class of the plugin assembly, on a new object.
        var type = Assembly.Load("RepoClientTools").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        // The one attribute supplies the GUID, name and version. First throws
        // InvalidOperationException if the assembly has no class carrying the attribute.
        var info = type.GetCustomAttribute<BepInPlugin>();
        // Follows BepInEx's layout under the working directory: BepInEx/config/GUID.cfg.
        ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg");
        // Prints the chainloader's loading line, so the output reads like a game's start.
        new ManualLogSource("BepInEx").LogInfo($"Loading [{info.Name} {info.Version}]");
        // The plugin is attached before the level is loaded or built, so it starts with no level
        // present.
        plugin = new GameObject("BepInEx_Manager").AddComponent(type);
        // Then the game loads the level.
        EngineHost.LoadScene(LevelScene);
        // The level's objects are created only after the level scene has loaded.
        Build();
        // One frame lets the plugin see the built level before the first command. It also sets
        // ran, so the start output ends with the screen.
        Frames(1);
    });

    /// <summary>
    /// SetParent with false keeps the child's local transform at identity, so positions set later
    /// on the child are relative to the parent.
    /// </summary>
    static GameObject Child(string name, Transform parent, int layer = 0, bool active = true)
    {
        var child = new GameObject(name) { layer = layer };
        child.transform.SetParent(parent, false);
        child.SetActive(active);
        return child;
    }

    /// <summary>
    /// Builds the managers, the map with its camera and markers, three rooms on two floors, the
    /// local player with a camera and handheld map, the cosmetics and the death pit. Later steps
    /// reach earlier ones through the game's singletons.
    /// </summary>
    static void Build()
    {
        var managers = new GameObject("Managers");
        // Every manager is a component on the one Managers object. The singletons used below, such
        // as LevelGenerator.Instance and MetaManager.instance, are read after this line.
        foreach (var type in new[] { typeof(GameDirector), typeof(RunManager), typeof(StatsManager), typeof(ItemManager), typeof(MetaManager), typeof(InputManager),
            typeof(CursorManager), typeof(MenuCursor), typeof(EnemyDirector), typeof(ValuableDirector), typeof(LevelGenerator), typeof(WorldSpaceUIParent) })
            managers.AddComponent(type);
        LevelGenerator.Instance.Generated = true;

        // The map sits away from the level; its camera looks down on it and renders into the map texture.
        var map = new GameObject("Map").AddComponent<Map>();
        map.transform.position = new Vector3(0, 100, 0);
        // The active parent starts inactive, and the map camera and scanlines hang under it, so
        // the map camera draws only while something activates that parent.
        map.ActiveParent = Child("Map Active", map.transform, active: false);
        // A 512x256 texture with a 16-bit depth buffer. The handheld map's material below shows
        // this same texture.
        var texture = new RenderTexture(512, 256, 16) { name = "Dirt Finder Map Texture" };
        var mapCamera = Child("Map Camera", map.ActiveParent.transform, MapOnly).AddComponent<Camera>();
        (mapCamera.orthographic, mapCamera.orthographicSize, mapCamera.cullingMask, mapCamera.targetTexture) = (true, 2.4f, 1 << MapOnly, texture);
        // Ten units above the map and turned 90 degrees about X, so the camera looks straight
        // down.
        mapCamera.transform.SetPositionAndRotation(new Vector3(0, 110, 0), Quaternion.Euler(90, 0, 0));
        Child("Scanlines", map.ActiveParent.transform, MapOnly).AddComponent<MeshRenderer>();
        map.OverLayerParent = Child("Over Layer", map.transform).transform;
        // An inactive template on MapOnly, so only the map camera can draw the markers made from
        // it.
        var marker = Child("Valuable Marker", map.transform, MapOnly, false);
        marker.AddComponent<MapValuable>().spriteRenderer = marker.AddComponent<SpriteRenderer>();
        map.ValuableObject = marker;
        var backtrack = Child("Backtrack", map.transform).AddComponent<MapBacktrack>();
        (backtrack.spacing, backtrack.pointWait) = (2, 0.1f);
        var point = Child("Backtrack Point", backtrack.transform, MapOnly, false).AddComponent<MapBacktrackPoint>();
        (point.spriteRenderer, point.curve) = (point.gameObject.AddComponent<SpriteRenderer>(), new AnimationCurve(new(0, 0), new(0.5f, 1), new(1, 0)));
        point.transform.localScale = Vector3.zero;  // a dot rests at size zero between pulses
        backtrack.pointPrefab = point.gameObject;

        // Two floors; each room has a map piece (hidden until explored) and a path point. The truck room is explored.
        for (int floor = 0; floor < 2; floor++)
        {
            // Layers are added in floor order, so map.Layers[floor] below is the layer for that
            // floor.
            var layer = Child("Floor " + floor, map.OverLayerParent).AddComponent<MapLayer>();
            layer.layer = floor;
            map.Layers.Add(layer);
        }
        // Each tuple gives the room's name, floor, x, z and side length in metres.
        foreach (var (name, floor, x, z, size) in new[] { ("Truck", 0, 0f, -12f, 6f), ("Hall", 0, 0f, 0f, 14f), ("Attic", 1, 0f, 4f, 10f) })
        {
            var room = new GameObject(name).AddComponent<RoomVolume>();
            // For example, the Attic on floor 1 sits at height 1 * Map.FloorHeight, which the help
            // text gives as 4 m.
            room.transform.position = new Vector3(x, floor * Map.FloorHeight, z);
            // Pieces start inactive, because a room's map piece stays hidden until the room is
            // explored.
            var piece = Child(name + " map", map.Layers[floor].transform, MapOnly, false);
            // Position and size are the room's own, multiplied by map.Scale and flattened to 0.01
            // high; the Hall's 14 m becomes 14 * Scale on each side.
            piece.transform.localPosition = new Vector3(x, 0, z) * map.Scale;
            piece.transform.localScale = new Vector3(size * map.Scale, 0.01f, size * map.Scale);
            piece.AddComponent<MeshRenderer>();
            room.MapObjects.Add(piece.AddComponent<MapObject>());
            var levelPoint = Child(name + " point", room.transform).AddComponent<LevelPoint>();
            levelPoint.Room = room;
            LevelGenerator.Instance.LevelPathPoints.Add(levelPoint);
            room.Truck = name == "Truck";
            // Only the truck room is explored at the start; the Hall and Attic pieces stay hidden
            // until something explores them.
            if (room.Truck) room.SetExplored();
        }

        // The local player, the main camera at its head and the handheld map showing the map texture.
        var local = PlayerAvatar.Spawn("Player", Vector3.zero, true);
        // The camera is a child of the player's visuals, so it moves and turns with the player.
        var camera = Child("Main Camera", local.playerAvatarVisuals.transform).AddComponent<Camera>();
        (camera.gameObject.tag, camera.cullingMask) = ("MainCamera", ~(1 << MapOnly));
        // The tool hangs under the main camera. Its display starts inactive and shows the map
        // texture.
        var tool = Child("Map Tool", camera.transform).AddComponent<MapToolController>();
        tool.DisplayMesh = Child("Map Display", tool.transform, active: false).AddComponent<MeshRenderer>();
        tool.DisplayMesh.sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = texture };

        var meta = MetaManager.instance;
        // Asset indices follow this order: Hat 0, Glasses 1, Scarf 2, Crown 3. Wear looks pieces
        // up by these indices.
        foreach (var name in new[] { "Hat", "Glasses", "Scarf", "Crown" }) meta.cosmeticAssets.Add(CosmeticAsset.Create(name));
        // Indices 0 to 2 are unlocked here and index 3 (Crown) is not, matching the owned list in
        // the help text.
        meta.Unlock(0, true);
        meta.Unlock(1);
        meta.Unlock(2);
        meta.CosmeticPlayerUpdateLocal(false, false);

        // A 10 m cube centred on Pit (30, -10, 0), spanning x 25 to 35, y -15 to -5 and z -5 to 5.
        // It is a trigger, so things pass into it.
        var pit = Box("Death Pit", Pit, new Vector3(10, 10, 10));
        pit.isTrigger = true;
        // Drop moves things into this volume.
        pit.gameObject.AddComponent<HurtCollider>().deathPit = true;
    }

    // Runs one command and returns what it printed, with the screen after a command that ran frames.
    public string Run(string line) => Capture(() =>
    {
        // Empty entries are dropped, so repeated spaces are harmless and a blank line prints
        // nothing.
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        // Only parsing and lookup failures are caught; a missing argument lands here as
        // IndexOutOfRangeException. Any other exception leaves Run.
        try { Command(a); }
        catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            // The message names the command word, then the exception's text.
            Console.WriteLine($"{a[0]}: {e.Message} (help lists the commands)");
        }
    });

    /// <summary>
    /// Sends both Console streams into one writer and restores them in the finally even if the
    /// action throws. Returns everything written.
    /// </summary>
    string Capture(Action action)
    {
        var (output, error, text) = (Console.Out, Console.Error, new StringWriter());
        Console.SetOut(text);
        Console.SetError(text);
        // Reset before the action, so frames run by an earlier command do not add a screen now.
        ran = false;
        try
        {
            action();
            // Runs only when the action completes; a command that throws prints no screen. Screen
            // still writes into the redirected writer.
            if (ran) Screen();
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
        return text.ToString();
    }

    void Command(string[] a)
    {
        // Looked up once per command and used by move, look, die and equip.
        var local = SemiFunc.PlayerAvatarLocal();
        switch (a[0])
        {
            case "help": Console.Write(Help); break;
            // The new player is not the local one. Wear applies pieces and colours only if the
            // extra words are given.
            case "player": Wear(PlayerAvatar.Spawn(N(a[1]), At(a[2], a[3]), false), a); break;
            case "enemy": EnemyParent.Spawn(N(a[1]), int.Parse(a[2]), At(a[3], a[4])); break;
            case "valuable": ValuableObject.Spawn(N(a[1]), F(a[2]), At(a[3], a[4])); break;
            case "item": ItemAttributes.Spawn(Item.Create(N(a[1]), Enum.Parse<SemiFunc.itemType>(a[2])), At(a[3], a[4]), bought: true); break;
            case "cart": new GameObject("Cart").AddComponent<PhysGrabCart>().transform.position = At(a[1], a[2]); break;
            // Raised by 2 so the 4 m tall block spans heights 0 to 4, standing on the ground.
            case "wall": Box("Wall", At(a[1], a[2]) + Vector3.up * 2, new Vector3(2, 4, 2)); break;
            // "guest on" makes this client a non-master; "off" makes it master again.
            case "guest": PhotonNetwork.IsMasterClient = !On(a[1]); break;
            // FLOOR is optional and defaults to 0; floor 1 puts the player at height 4.
            case "move": local.transform.position = At(a[1], a[2], a.Length > 3 ? int.Parse(a[3]) : 0); break;
            // Atan2(dx, dz) is the yaw from +Z toward +X. From 0 0, looking at 5 0 gives Atan2(5,
            // 0) = 90 degrees, facing +X.
            case "look": local.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(F(a[1]) - local.transform.position.x, F(a[2]) - local.transform.position.z) * Mathf.Rad2Deg, 0); break;
            case "die": local.Die(); break;
            // With no item name, null is passed, which lets go.
            case "grab": PhysGrabber.instance.Grab(a.Length > 1 ? Thing(a[1]).GetComponent<PhysGrabObject>() : null); break;
            // One frame lets the grabber's update act on the scroll before the distance is printed
            // with two decimals.
            case "scroll": InputManager.instance.Scroll(F(a[1])); Frames(1); Console.WriteLine($"grab distance {PhysGrabber.instance.pullerDistance.ToString("0.00", CultureInfo.InvariantCulture)}"); break;
            case "map": MapToolController.instance.Show(On(a[1])); break;
            case "typing": InputManager.instance.textInputActive = On(a[1]); break;
            // The text is the remaining words joined by single spaces, so runs of spaces collapse.
            case "chat": Player(a[1]).ReceiveChat(string.Join(' ', a.Skip(2))); break;
            // Includes inactive children. The hurt call gets a zero direction and an empty message
            // info.
            case "hurt": Enemy(a[1]).GetComponentInChildren<EnemyHealth>(true).HurtRPC(int.Parse(a[2]), Vector3.zero, new PhotonMessageInfo()); break;
            case "use": Thing(a[1]).GetComponent<ItemAttributes>().Use(); break;
            case "equip": Thing(a[1]).GetComponent<ItemEquippable>().Equip(a.Length > 2 ? Player(a[2]) : local); break;
            // Runs one frame after the item is moved into the pit.
            case "pit": Drop(Thing(a[1])); Frames(1); break;
            case "newrun": ItemManager.instance.ResetAllItems(); break;
            // inLevel is set before the load, so code that reacts to the load already sees it.
            case "scene": RunManager.instance.inLevel = a[1] == LevelScene; EngineHost.LoadScene(a[1]); break;
            case "key": Press(a[1]); Frames(1); break;
            case "click": Mouse(a, EventType.MouseDown, EventType.MouseUp); break;
            case "drag": Mouse(a, EventType.MouseDown, EventType.MouseDrag, EventType.MouseUp); break;
            case "wheel": EngineHost.QueueMouse(EventType.ScrollWheel, new Vector2(F(a[1]), F(a[2])), new Vector2(0, F(a[3]))); Frames(1); break;
            case "frames": Frames(int.Parse(a[1])); break;
            case "screen": Screen(); break;
            case "drawn": Drawn(); break;
            case "config": Console.Write(File.ReadAllText(ConfigPath)); break;
            // Does nothing here; Program stops reading at a "quit" line.
            case "quit": break;
            default: Console.WriteLine($"unknown command '{a[0]}' (help lists the commands)"); break;
        }
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same whatever the machine's locale.
    /// </summary>
    static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    static string N(string name) => name.Replace('_', ' ');
    /// <summary>
    /// Anything other than exactly on or off throws ArgumentException, which Run prints.
    /// </summary>
    static bool On(string value) => value == "on" ? true : value == "off" ? false : throw new ArgumentException("on or off");
    static Vector3 At(string x, string z, int floor = 0) => new(F(x), floor * Map.FloorHeight, F(z));
    /// <summary>
    /// The "p &amp;&amp;" check uses Unity's bool conversion to skip destroyed players. If names
    /// repeat, the first match wins.
    /// </summary>
    static PlayerAvatar Player(string name) => SemiFunc.PlayerGetList().FirstOrDefault(p => p && p.name == N(name)) ?? throw new ArgumentException("no player " + name);
    static EnemyParent Enemy(string name) => EnemyDirector.instance.enemiesSpawned.FirstOrDefault(e => e && e.enemyName == N(name)) ?? throw new ArgumentException("no enemy " + name);
    /// <summary>
    /// Includes inactive objects, so items that are currently inactive are found too.
    /// </summary>
    static GameObject Thing(string name) => Object.FindObjectsByType<PhysGrabObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .FirstOrDefault(o => o.name == N(name))?.gameObject ?? throw new ArgumentException("no item " + name);

    /// <summary>
    /// The position is the box's centre and size is its full extent, so the box reaches size / 2
    /// each way from the centre.
    /// </summary>
    static BoxCollider Box(string name, Vector3 center, Vector3 size)
    {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        (box.transform.position, box.size) = (center, size);
        return box;
    }

    // Outfit: piece names and slot colour indices, comma-separated.
    static void Wear(PlayerAvatar player, string[] a)
    {
        // Unknown piece names become -1 from FindIndex. Without a colour list, the three slot
        // colours default to index 0.
        if (a.Length > 4)
            player.GetComponent<PlayerCosmetics>().Wear(a[4].Split(',').Select(n => MetaManager.instance.cosmeticAssets.FindIndex(c => c.name == N(n))).ToList(),
                a.Length > 5 ? a[5].Split(',').Select(int.Parse).ToArray() : new int[3]);
    }

    // Into the death pit: let go of it first, then it falls in.
    static void Drop(GameObject thing)
    {
        // Lets go first only when this exact object is the one held.
        if (PhysGrabber.instance.held && PhysGrabber.instance.held.gameObject == thing) PhysGrabber.instance.Grab(null);
        // Placed at the pit's centre, inside the trigger volume.
        thing.transform.position = Pit;
    }

    // A keyboard key, or a game input, for one frame.
    static void Press(string key)
    {
        // Game input names are checked first, matching case exactly. Otherwise the word is parsed
        // as a keyboard Key ignoring case, and an unknown name throws ArgumentException.
        if (Enum.GetNames<InputKey>().Contains(key)) InputManager.instance.Press(Enum.Parse<InputKey>(key));
        else EngineHost.PressKey(Enum.Parse<Key>(key, true));
    }

    // Mouse events at X Y; a drag moves by DX DY.
    void Mouse(string[] a, params EventType[] events)
    {
        // The offset is used only when both DX and DY are given; otherwise it is zero.
        Vector2 at = new(F(a[1]), F(a[2])), by = a.Length > 4 ? new(F(a[3]), F(a[4])) : Vector2.zero;
        foreach (var type in events)
            EngineHost.QueueMouse(type, type == EventType.MouseDown ? at : at + by, type == EventType.MouseDrag ? by : Vector2.zero);
        // All events are queued first, then a single frame handles them.
        Frames(1);
    }

    // Frames with a real pause, so the plugin's work on the thread pool goes on as in a game.
    void Frames(int count)
    {
        // Each frame is followed by a 1 ms sleep.
        for (int i = 0; i < count; i++)
        {
            EngineHost.Frame();
            Thread.Sleep(1);
        }
        // Set even when count is 0, so "frames 0" still prints the screen.
        ran = true;
    }

    static void Screen()
    {
        // Prints the cursor state first, then each screen text with its rectangle rounded to whole
        // pixels.
        Console.WriteLine("cursor " + (Cursor.visible ? "visible" : "hidden"));
        foreach (var (text, r) in EngineHost.Screen)
            Console.WriteLine($"\"{text}\" {R(r.x)},{R(r.y)} {R(r.width)}x{R(r.height)}");
    }

    /// <summary>
    /// MathF.Round rounds halves to the even number, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    static int R(float value) => (int)MathF.Round(value);

    // Each camera's renderers of the last frame (sprite colours and sizes, caption texts), then the game's own name labels.
    static void Drawn()
    {
        // Only cameras that are active and enabled are listed; disabled map cameras print nothing.
        foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled))
        {
            Console.WriteLine($"{camera.name}{(camera.targetTexture ? " -> " + camera.targetTexture.name : "")}: {camera.Drawn.Count} drawn");
            // Sprites add their colour and world x scale, and renderers with a TextMesh add its
            // text.
            foreach (var r in camera.Drawn)
                Console.WriteLine($"{camera.name}: {r.name}{(r is SpriteRenderer s ? $" {s.color} scale {s.transform.lossyScale.x.ToString("0.00", CultureInfo.InvariantCulture)}" : "")}{(r.GetComponent<TextMesh>() is { } t ? $" \"{t.text}\"" : "")}");
        }
        // Labels listed after the cameras, whichever camera or canvas shows them.
        foreach (var label in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
            Console.WriteLine($"game label \"{label.text}\" {label.color}");
    }

    // Unloads the plugin (its OnDestroy unpatches), clears the engine and the game's statics for a next Host.
    public void Dispose()
    {
        // The run ends: the game resets its items, and the plugin forgets its item record.
        if (ItemManager.instance) ItemManager.instance.ResetAllItems();
        // Unity's bool check skips a plugin object that has already been destroyed.
        if (plugin) Object.Destroy(plugin.gameObject);
        EngineHost.Clear();
        // Restores the master role, so the next Host starts as master even after "guest on".
        PhotonNetwork.IsMasterClient = true;
    }
}
