// The scenes of the game's build settings, which Unity would load from its scene files: each is built
// as the objects it holds, with their components wired as Unity's inspector would. Art is blank
// (sprites with a size and nothing drawn) and clips are named for their sounds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Scenes
{
    /// <summary>
    /// Start makes the physics step skip every collision between these two layers, and Level puts
    /// the player on PlayerLayer.
    /// </summary>
    public const int PlayerLayer = 8, ThrownLayer = 11;

    /// <summary>Starts the game as a player would: the build settings, then scene 0.</summary>
    public static void Start()
    {
        // Reset has to come first: it removes every object, kept ones too, clears coroutines and
        // input, and sets the active scene back to -1, so a second Start begins just as the first
        // did.
        Engine.Reset();
        SceneManager.Scenes.Clear();
        // Cleared and refilled so that a repeated Start does not append a second copy; index 0
        // builds Title, and 1 and 2 both build Level.
        SceneManager.Scenes.AddRange(new Action[] { Title, Level, Level });
        Physics2D.IgnoreLayerCollision(PlayerLayer, ThrownLayer);
        // LoadScene only records index 0, and this Frame builds Title at its end, so the menu's
        // Start is sent on the first frame that Program runs; Time.time reads 0.02 after Start.
        SceneManager.LoadScene(0);
        Engine.Frame();
    }

    /// <summary>Holds the keys for the coming frames: left, right, up, action, esc; wait holds none.</summary>
    public static void Hold(params string[] keys)
    {
        // Right minus left: "left" alone gives -1, and "left+right" gives 0.
        Input.Axes["Horizontal"] = (keys.Contains("right") ? 1 : 0) - (keys.Contains("left") ? 1 : 0);
        Input.Axes["Vertical"] = keys.Contains("up") ? 1 : 0;
        // Held is replaced, not added to, so keys left out of this call are released; a key named
        // in two calls in a row stays down with no new press.
        Input.Held.Clear();
        foreach (var key in keys.Where(k => k != "wait"))
        {
            // Any other name is held as typed; "esc" becomes "Escape", the name that
            // GetKeyDown(KeyCode.Escape) looks for.
            Input.Held.Add(key == "action" ? "Action" : key == "esc" ? "Escape" : key);
        }
    }

    /// <summary>A field, private or not, as Unity's serializer sees it.</summary>
    public static FieldInfo Field(object target, string name)
    {
        // Gives null when the type has no such field, and Get and Add then throw a
        // NullReferenceException; a private field declared on a base class is not found this way.
        return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }

    public static T Get<T>(object target, string name) => (T)Field(target, name).GetValue(target);

    private static T Add<T>(GameObject gameObject, params (string Name, object Value)[] fields) where T : Component, new()
    {
        // The fields are set right after AddComponent and before any Start, which comes on a later
        // frame, so each behaviour starts with its values in place; SetValue throws when a value
        // does not fit the field's type.
        var component = gameObject.AddComponent<T>();
        foreach (var (name, value) in fields)
        {
            Field(component, name).SetValue(component, value);
        }
        return component;
    }

    private static GameObject Make(string name, Vector3 position, Transform parent = null)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.parent = parent;
        gameObject.transform.position = position;
        return gameObject;
    }

    private static Sprite Blank(string name, float width, float height)
    {
        // The rect is the size in units times 100, the sprite's pixels per unit: Blank("tree",
        // 0.6f, 2) is 60 by 200 pixels.
        return new Sprite { name = name, rect = new Rect(0, 0, width * 100, height * 100) };
    }

    /// <summary>
    /// Title has no Player or Blueprint, so Status gives only time and scene while it is active.
    /// </summary>
    private static void Title()
    {
        Add<Menu>(new GameObject("menu"));
        var music = new GameObject("music");
        Add<AudioSource>(music);
        Add<SoundLooper>(music);
    }

    private static void Level()
    {
        var kinematic = ("bodyType", (object)RigidbodyType2D.Kinematic);
        GameObject Tile(string name)
        {
            // A prefab is in no scene: it gets no Start, no physics and no FindObjectsOfType
            // result until the generator instantiates it.
            var tile = GameObject.Prefab(name);
            Add<SpriteRenderer>(tile, ("sprite", Blank(name, 1, 0.5f)));
            // With the ground anchor at y -0.25, a tile 0.5 high spans y -0.5 to 0.
            Add<BoxCollider2D>(tile, ("size", new Vector2(1, 0.5f)));
            return tile;
        }
        var tree = GameObject.Prefab("tree");
        Add<Resource>(tree, ("AnimationName", "useAxe"), ("_backupSprite", Blank("tree", 0.6f, 2)));
        Add<SkeletonAnimation>(tree);
        Add<MeshFilter>(tree);
        Add<MeshRenderer>(tree);
        Add<Rigidbody2D>(tree, kinematic);
        // The offset lifts the 2-high box to span y 0 to 2 above the pivot, so a tree with its
        // pivot on the ground rests on it; the rock's offset of 0.25 does the same for its
        // 0.5-high box.
        Add<BoxCollider2D>(tree, ("size", new Vector2(0.6f, 2)), ("offset", new Vector2(0, 1)));
        var rock = GameObject.Prefab("rock");
        Add<Resource>(rock, ("AnimationName", "usePickaxe"));
        Add<SpriteRenderer>(rock, ("sprite", Blank("rock", 0.5f, 0.5f)));
        Add<Rigidbody2D>(rock, kinematic);
        Add<BoxCollider2D>(rock, ("size", new Vector2(0.5f, 0.5f)), ("offset", new Vector2(0, 0.25f)));
        var barrier = GameObject.Prefab("barrier");
        Add<Barrier>(barrier);
        Add<BoxCollider2D>(barrier, ("size", new Vector2(0.3f, 0.6f)), ("offset", new Vector2(0, 0.3f)));
        // The ground's top is at y 0; the level runs from x 10 toward negative x.
        Add<LevelGenerator>(new GameObject("generator"),
            ("_groundTiles", new[] { Tile("ground"), Tile("grass") }),
            ("_groundAnchor", Make("ground anchor", new Vector3(10, -0.25f, 0)).transform),
            ("_obstacles", new[] { new ShuffleList { _obstacles = new[] { tree, rock }, _repetitions = 2 }, new ShuffleList { _obstacles = new[] { barrier, tree } } }),
            ("_obstacleAnchor", Make("obstacle anchor", new Vector3(-3, 0, 0)).transform));

        // The 1-high box centred at y 0.5 spans y 0 to 1, so the player starts resting on the
        // ground with no overlap.
        var player = Make("player", new Vector3(0, 0.5f, 0));
        player.layer = PlayerLayer;
        var playerBody = Add<Rigidbody2D>(player, ("constraints", RigidbodyConstraints2D.FreezeRotation));
        Add<BoxCollider2D>(player, ("size", new Vector2(0.5f, 1)));
        Add<AudioSource>(player);
        // Names beginning with "use" last 0.7 s and the rest 0.6 s; setting any name missing from
        // this list throws.
        var playerAnimations = new[] { "idle", "idle-holding", "run", "run-hold", "run-holding", "jump", "jump-holding", "skid", "useAxe", "useSword", "usePickaxe" };
        Add<SkeletonAnimation>(player,
            ("Skeleton", new Skeleton(new Bone("tool", 0.45f, 0, 0), new Bone("fArm object", 0.3f, 0.1f, 0))),
            ("AnimationState", new Spine.AnimationState(playerAnimations.ToDictionary(a => a, a => a.StartsWith("use") ? 0.7f : 0.6f))));
        Add<Player>(player,
            ("_pickupAnchor", Make("pickup anchor", player.transform.position, player.transform).transform),
            ("_footsteps", new[] { new AudioClip("step1"), new AudioClip("step2") }),
            ("_ouch", new AudioClip("ouch")),
            ("_chopSound", new AudioClip("chop")),
            ("_swordSound", new AudioClip("sword")),
            ("_rockSound", new AudioClip("rock")));

        // Kinematic, so nothing moves it; its 3 by 2 trigger box centred at (5, 1) spans x 3.5 to
        // 6.5 and y 0 to 2, and a player walking in gets a trigger message instead of being pushed
        // back.
        var dragon = Make("dragon", new Vector3(5, 1, 0));
        // This skeleton has no bones, so FindBone on it gives null.
        Add<SkeletonAnimation>(dragon, ("Skeleton", new Skeleton()),
            ("AnimationState", new Spine.AnimationState(new Dictionary<string, float> { ["wake up"] = 1.5f, ["flying"] = 0.5f })));
        Add<Rigidbody2D>(dragon, kinematic);
        Add<BoxCollider2D>(dragon, ("size", new Vector2(3, 2)), ("isTrigger", true));
        Add<AudioSource>(dragon);
        var house = Make("house", new Vector3(5, 2.5f, 0), dragon.transform);
        Add<SpriteRenderer>(house, ("sprite", Blank("house", 2, 2)));
        // The body stays Dynamic by default, so without simulated false the physics step would let
        // the house fall once it is shown.
        Add<Rigidbody2D>(house, ("simulated", false));
        var youWin = Make("you win", house.transform.position, house.transform);
        var youLose = Make("you lose", house.transform.position, house.transform);
        // Hiding the house hides you win and you lose too: their own flags stay on, but
        // activeInHierarchy follows the parent, and Status reads that.
        house.SetActive(false);
        var timer = Make("timer", new Vector3(0, 3, 0));
        Add<Timer>(timer);
        var sky = Make("sky", Vector3.zero);
        SpriteRenderer Backdrop(string name) => Add<SpriteRenderer>(Make(name, Vector3.zero, sky.transform), ("sprite", Blank(name, 20, 10)));
        Add<Blueprint>(dragon,
            ("ActiveBlueprintTint", new Color(1, 1, 1, 0.8f)),
            ("InactiveBlueprintTint", new Color(1, 1, 1, 0.3f)),
            ("CompleteBlueprintTint", new Color(1, 1, 1, 1)),
            ("_day", Backdrop("day")), ("_eve", Backdrop("eve")), ("_night", Backdrop("night")),
            ("_house", house), ("_youWin", youWin), ("_youLose", youLose), ("_timer", timer),
            ("_skyAnchor", Add<Rigidbody2D>(Make("sky anchor", new Vector3(5, 6, 0)), kinematic)),
            ("_effectsSource", Add<AudioSource>(Make("effects", dragon.transform.position))),
            ("_snores", Add<AudioSource>(Make("snores", dragon.transform.position))),
            ("_rotator", Make("rotator", new Vector3(0, -5, 0), sky.transform).transform),
            ("_flyAnchor1", Make("fly anchor 1", dragon.transform.position).transform),
            ("_flyAnchor2", Make("fly anchor 2", new Vector3(25, 12, 0)).transform),
            ("_dragonRoar", new AudioClip("roar")), ("_dragonSnore", new AudioClip("snore")),
            ("_dragonTakingOff", new AudioClip("taking off")), ("_dragonWing", new AudioClip("wing")),
            ("_successSound", new AudioClip("success")), ("_failureSound", new AudioClip("failure")),
            ("_constructionSound", new AudioClip("construction")),
            ("_buildSounds", new[] { new AudioClip("build1"), new AudioClip("build2") }));
        // Blueprint pieces beside the dragon, stacked: a tree, a rock on it, a tree on top.
        foreach (var (name, y) in new[] { ("tree", 0.5f), ("rock", 1.5f), ("tree", 2.5f) })
        {
            // Each piece gets the default 1 by 1 box centred on it, so at y 0.5, 1.5 and 2.5 the
            // three fill y 0 to 3, touching without overlap; being kinematic, they never move.
            var piece = Make(name, new Vector3(8, y, 0));
            // The flag keeps these pieces out of Obstacles and so out of the in-view list.
            Add<Resource>(piece, ("_isBlueprint", true));
            Add<SpriteRenderer>(piece, ("sprite", Blank(name, 1, 1)));
            Add<Rigidbody2D>(piece, kinematic);
            Add<BoxCollider2D>(piece);
        }

        var camera = Make("camera", new Vector3(0, 0.5f, -5));
        Add<Camera>(camera, ("orthographicSize", 1f));
        Add<CameraController>(camera, ("_target", playerBody), ("_dragon", dragon.transform), ("_otherScaler", sky.transform));
    }

    /// <summary>The loose resources and the barriers that the generator laid out.</summary>
    public static IEnumerable<Component> Obstacles()
    {
        return UnityEngine.Object.FindObjectsOfType<Resource>().Where(r => !Get<bool>(r, "_isBlueprint")).Cast<Component>()
            .Concat(UnityEngine.Object.FindObjectsOfType<Barrier>());
    }

    /// <summary>What the screen would show.</summary>
    public static string Status()
    {
        var status = $"t={Time.time:F2} scene={SceneManager.GetActiveScene().buildIndex}";
        var player = UnityEngine.Object.FindObjectOfType<Player>();
        var blueprint = UnityEngine.Object.FindObjectOfType<Blueprint>();
        if (player == null || blueprint == null)
        {
            return status;
        }
        var body = player.GetComponent<Rigidbody2D>();
        var camera = Camera.main;
        var halfWidth = camera.orthographicSize * camera.aspect;
        // An obstacle is in view when its pivot x lies within the half width of the camera's x:
        // orthographicSize 1 times 16/9 gives 1.78 units each way, whatever the obstacle's own
        // width.
        var inView = Obstacles()
            .Where(o => Mathf.Abs(o.transform.position.x - camera.transform.position.x) <= halfWidth)
            .Select(o => $"{o.name}@{o.transform.position.x:F1}");
        string Shown(GameObject o) => o.activeInHierarchy ? "shown" : "hidden";
        // GetCurrent is null before any animation is set on track 0, which prints as an empty
        // anim, and as asleep for the dragon.
        return status
            + $" player={body.position} v={body.velocity} anim={player.GetComponent<SkeletonAnimation>().AnimationState.GetCurrent(0)?.Name}"
            + $" holding={Get<Resource>(player, "_holding")?.name ?? "-"}"
            + $" | in view: {string.Join(" ", inView)}"
            + $" | built {blueprint.BlueprintResources.Count(r => r.Complete)}/{blueprint.BlueprintResources.Count}"
            + $" | clock {blueprint._rotator.localRotation.eulerAngles.z:F1}deg night={blueprint._night.color.a:F2} eve={blueprint._eve.color.a:F2}"
            + $" | camera={(Vector2)camera.transform.position} size={camera.orthographicSize:F2} following {camera.GetComponent<CameraController>()._target.name}"
            + $" | dragon {blueprint.GetComponent<SkeletonAnimation>().AnimationState.GetCurrent(0)?.Name ?? "asleep"}"
            + $" | house {Shown(blueprint._house)}, you win {Shown(blueprint._youWin)}, you lose {Shown(blueprint._youLose)}";
    }
}
