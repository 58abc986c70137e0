/*
 * Plays the game under xUnit by holding named keys through Scenes.Hold and stepping Engine.Frame,
 * one frame at a time, then checking scenes, bodies, animations, sounds and console output. The
 * constructor redirects the console, seeds the random generator and starts the game on the title.
 * Small query helpers find the player, its body, the blueprint and loose resources, and read
 * private fields through Scenes.Get. Composite helpers enter a level, stand beside a target,
 * collect a piece and deliver it, and the facts build on them. Parallel runs are disabled for the
 * assembly, so the facts run one after another in the shared engine world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Spine.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine is one world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts the game as the example does and plays it through the frame loop and Input.</summary>
public class GameTests
{
    /// <summary>
    /// Captures console output so facts can search it for messages such as "Stopped", "Jumping" or
    /// "It didn't work". A fact can take the current length as a mark and search only the text
    /// written after it.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();

    public GameTests()
    {
        // xUnit builds a new instance for each fact, so every fact starts with an empty log.
        Console.SetOut(_log);
        // A fixed seed makes every draw from UnityEngine.Random repeat from one fact to the next.
        UnityEngine.Random.InitState(3);
        Scenes.Start();
    }

    /// <summary>
    /// Called with no keys, it holds nothing. Run(1, "action") followed by Run(2) therefore presses
    /// action for exactly one frame.
    /// </summary>
    private static void Run(int frames, params string[] keys)
    {
        Scenes.Hold(keys);
        for (var i = 0; i < frames; i++)
        {
            Engine.Frame();
        }
    }

    /// <summary>
    /// The condition is checked before every frame, so the loop may step no frames at all. With
    /// limit 60, if the condition is still false after 60 frames, the check at i = 60 fails.
    /// </summary>
    private static void RunUntil(Func<bool> done, int limit = 3000)
    {
        for (var i = 0; !done(); i++)
        {
            Assert.True(i < limit, "timed out");
            Engine.Frame();
        }
    }

    private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();
    private static Player Player => Find<Player>();
    private static Rigidbody2D Body => Player.GetComponent<Rigidbody2D>();
    private static Blueprint Blueprint => Find<Blueprint>();
    /// <summary>
    /// Null means the player holds nothing; the throwing and tumbling facts rely on that.
    /// </summary>
    private static Resource Held => Scenes.Get<Resource>(Player, "_holding");
    /// <summary>
    /// Uses track 0 only, and gives null when nothing plays there.
    /// </summary>
    private static string Animation(Component c) => c.GetComponent<SkeletonAnimation>().AnimationState.GetCurrent(0)?.Name;
    /// <summary>
    /// Leaves out clips whose names start with "step", so the lists compare only the remaining
    /// sounds.
    /// </summary>
    private static List<string> Sounds(Component c) => c.GetComponent<AudioSource>().Played.Select(p => p.name).Where(n => !n.StartsWith("step")).ToList();
    private static Resource[] Loose => Scenes.Obstacles().OfType<Resource>().ToArray();

    /// <summary>
    /// Any key on the title loads the level; the two extra frames let it settle.
    /// </summary>
    private static void Level()
    {
        Run(1, "action");
        Run(2);
    }

    /// <summary>Puts the player where the tool reaches the target, on the side it faces.</summary>
    private static void PlaceBeside(Component target)
    {
        // With FlipX set, side is +1 and the player stands 0.7 to the right of the target;
        // otherwise it stands 0.7 to the left. Either way it stands at y 0.5, its resting height.
        var side = Player.GetComponent<SkeletonAnimation>().Skeleton.FlipX ? 1 : -1;
        Player.transform.position = new Vector3(target.transform.position.x + side * 0.7f, 0.5f, 0);
        Run(2);
    }

    /// <summary>
    /// Waits 40 frames after the action, the same wait the Swing check uses before the piece is
    /// held. Returns the found object.
    /// </summary>
    private static Resource Collect(string name)
    {
        var resource = Loose.First(r => r.name == name);
        PlaceBeside(resource);
        Run(1, "action");
        Run(40);
        return resource;
    }

    /// <summary>Carries a collected piece into the dragon and throws it there.</summary>
    private static Resource Deliver(string name)
    {
        var resource = Collect(name);
        // Puts the player at x 4 and gives it 16 frames to settle before the action throws the
        // piece.
        Player.transform.position = new Vector3(4, 0.5f, 0);
        Run(16);
        Run(1, "action");
        Run(2);
        return resource;
    }

    [Fact]
    public void AKeyOnTheTitleLoadsTheFirstLevel()
    {
        Run(5);
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
        // A single frame of up is enough to leave the title for build index 1.
        Run(1, "up");
        Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
        Assert.Null(Find<Menu>());
        Assert.NotNull(Player);
    }

    [Fact]
    public void TheMusicOutlivesLoadsAndEscapeGoesBackToTheTitle()
    {
        // Gives the looper one frame to exist before it is captured.
        Run(1);
        var music = Find<SoundLooper>();
        Level();
        // Uses Unity's overloaded ==, under which a destroyed object equals null; Assert.NotNull
        // would check only the C# reference.
        Assert.True(music != null);
        Run(1, "esc");
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
        Run(2);
        Assert.NotNull(Find<Menu>());
        // After returning to the title there is exactly one looper, and it is the one captured
        // before the level.
        Assert.Same(music, Assert.Single(UnityEngine.Object.FindObjectsOfType<SoundLooper>()));
    }

    [Fact]
    public void TheLevelIsLaidOutFromItsAnchorsTowardNegativeX()
    {
        Level();
        // Expects the found order to match the layout order: tile i sits at x = 10 - i, so 100
        // tiles run from 10 down to -89.
        var tiles = UnityEngine.Object.FindObjectsOfType<BoxCollider2D>().Where(c => c.name.EndsWith("(Clone)")).ToList();
        Assert.Equal(100, tiles.Count);
        for (var i = 0; i < tiles.Count; i++)
        {
            Assert.Equal(10f - i, tiles[i].transform.position.x, 3);
        }
        // Sorted right to left, the first obstacle lies between -11 and -6. Each next one lies 3
        // to 8 further left. Only the last is at or beyond -90.
        var obstacles = Scenes.Obstacles().OrderByDescending(o => o.transform.position.x).ToList();
        var xs = obstacles.Select(o => o.transform.position.x).ToList();
        Assert.InRange(xs[0], -11f, -6f);
        Assert.All(xs.Zip(xs.Skip(1), (a, b) => a - b), gap => Assert.InRange(gap, 3f, 8f));
        Assert.True(xs[^1] <= -90 && xs[^2] > -90);
        // Group one (tree, rock) twice, then group two (barrier, tree), and round again.
        var groups = obstacles.Select(o => o.name).Chunk(2).ToList();
        for (var i = 0; i < groups.Count; i++)
        {
            // i % 3 == 2 selects barrier and tree for every third pair. Subset lets a pair repeat
            // a name, or hold one obstacle when the count is odd.
            Assert.Subset(new HashSet<string>(i % 3 == 2 ? new[] { "barrier", "tree" } : new[] { "tree", "rock" }), new HashSet<string>(groups[i]));
        }
        // Loose pieces are scaled between 0.9 and 1.1, not all alike, and sit at y 0.
        var scales = Loose.Select(r => r.transform.localScale.x).ToList();
        Assert.All(scales, s => Assert.InRange(s, 0.9f, 1.1f));
        Assert.True(scales.Distinct().Count() > 1);
        Assert.All(Loose, r => Assert.Equal(0f, r.transform.position.y));
    }

    [Fact]
    public void WalkingRampsUpTurnsIntoARunThenCoastsOrSkidsToAStop()
    {
        Level();
        // After 5 frames the walk is partway up. After 55 it has settled at 1.5. After 110 it is a
        // run above 3.
        Run(5, "right");
        Assert.InRange(Body.velocity.x, 0.1f, 1.4f);
        Run(50, "right");
        Assert.Equal(1.5f, Body.velocity.x, 3);
        Run(55, "right");
        var running = Body.velocity.x;
        Assert.True(running > 3);
        // Releasing at a run slows the body gradually rather than stopping it at once.
        Run(5);
        Assert.InRange(Body.velocity.x, 3f, running - 0.05f);
        // At running speed the coast walks on from full walking speed and slows to a stop.
        RunUntil(() => Body.velocity.x < 3, 60);
        Assert.InRange(Body.velocity.x, 1.1f, 1.5f);
        RunUntil(() => Animation(Player) == "idle", 60);
        Assert.Equal(0f, Body.velocity.x);

        // 110 frames of left reach a run the other way. Pressing right then skids: speed shrinks
        // toward zero but stays negative for 5 frames, then turns positive within 120 frames.
        Run(110, "left");
        running = Body.velocity.x;
        Run(5, "right");
        Assert.Equal("skid", Animation(Player));
        Assert.InRange(Body.velocity.x, running + 0.1f, -0.1f);
        RunUntil(() => Body.velocity.x > 0, 120);
    }

    [Fact]
    public void UpJumpsHigherWhenHeldAndTheNextJumpWaitsAfterLanding()
    {
        // Holds up for upFrames frames, then releases. It keeps stepping for at least two frames
        // past the release, and for as long as the body is above its resting 0.501. It returns the
        // highest y reached.
        float Peak(int upFrames)
        {
            var peak = 0f;
            Scenes.Hold("up");
            for (var i = 0; i < upFrames + 2 || Body.position.y > 0.501f; i++)
            {
                if (i == upFrames)
                {
                    Scenes.Hold();
                }
                Engine.Frame();
                peak = Math.Max(peak, Body.position.y);
            }
            return peak;
        }

        Level();
        Run(10);
        var low = Peak(1);
        Assert.InRange(low, 0.8f, 1.1f);
        // Landing starts the wait for the next jump.
        Run(5, "up");
        // Five frames of held up leave the body on the ground at 0.5.
        Assert.Equal(0.5f, Body.position.y, 3);
        var high = Peak(40);
        Assert.True(high > low + 0.2f);
        // In the air a standing jump keeps still without input and steers at the controllable air speed.
        Run(20);
        Run(2, "up");
        Assert.Equal(0f, Body.velocity.x);
        Run(3, "left", "up");
        // Steering left in the air gives exactly -0.1.
        Assert.Equal(-0.1f, Body.velocity.x, 3);
    }

    [Fact]
    public void ASwingReversalOrReleaseStopsAWalkAndASkidOrJumpKeepsTheRunsSpeed()
    {
        Level();
        Run(30, "right");
        // Pressing action during a walk stops the body within two frames.
        Run(2, "right", "action");
        Assert.Equal(0f, Body.velocity.x);
        Run(40);
        Run(30, "right");
        // One frame of the reverse key already gives leftward velocity. Releasing after a left
        // walk stops the body within 6 frames.
        Run(1, "left");
        Assert.True(Body.velocity.x < 0);
        Run(60, "left");
        Run(6);
        Assert.Equal(0f, Body.velocity.x);
        // Skidding, the run's direction again resumes the run at the skid's speed, and a jump keeps it.
        Run(120, "right");
        Run(5, "left");
        Run(1, "right");
        // 3.3 is above walking speed 1.5, so the run's speed was kept.
        Assert.True(Body.velocity.x > 3.3f);
        Run(15, "right", "up");
        Assert.True(Body.position.y > 0.6f);
        Assert.True(Body.velocity.x > 3.3f);
    }

    [Fact]
    public void ActionChopsATreeBreaksARockOrSwingsAtNothing()
    {
        // Stands beside the target, or at x 1.5 for an empty swing, and clears the recorded sounds
        // before pressing action. The frame after, the tool animation must be playing. After 40
        // frames the held piece must be the target (null when there is none), and the sound must
        // have played exactly twice.
        void Swing(Resource target, string animation, string sound)
        {
            if (target != null)
            {
                PlaceBeside(target);
            }
            else
            {
                Player.transform.position = new Vector3(1.5f, 0.5f, 0);
            }
            Player.GetComponent<AudioSource>().Played.Clear();
            Run(1, "action");
            Run(1);
            Assert.Equal(animation, Animation(Player));
            Run(40);
            Assert.Same(target, Held);
            Assert.Equal(new[] { sound, sound }, Sounds(Player));
        }

        Level();
        var tree = Loose.First(r => r.name == "tree");
        var scale = tree.transform.localScale;
        Swing(tree, "useAxe", "chop");
        // Picking up keeps the tree's scale and swaps in its backup sprite.
        Assert.Equal(scale, tree.transform.localScale);
        // The tree follows the arm and flips with the player.
        var anchor = Scenes.Get<Transform>(Player, "_pickupAnchor");
        Assert.Same(anchor, tree.transform.parent);
        Assert.Same(tree._backupSprite, tree.GetComponent<SpriteRenderer>().sprite);
        // The held tree sits 0.8 in front of the player. After turning left it sits 0.8 on the
        // other side, at the same height.
        Assert.Equal(0.8f, tree.transform.position.x - Player.transform.position.x, 3);
        var rise = tree.transform.position.y - Player.transform.position.y;
        Run(20, "left");
        Assert.Equal(-0.8f, tree.transform.position.x - Player.transform.position.x, 3);
        Assert.Equal(rise, tree.transform.position.y - Player.transform.position.y, 3);
        // Action while holding throws the tree, so the hands are free for the rock.
        Run(1, "action");
        Run(1);

        Swing(Loose.First(r => r.name == "rock"), "usePickaxe", "rock");
        Run(15);
        Run(1, "action");
        Run(1);

        Swing(null, "useAxe", "chop");
    }

    [Fact]
    public void ActionWhileHoldingLaunchesThePieceAfterTheDelay()
    {
        Level();
        var rock = Collect("rock");
        // The launch is delayed, so the rock is still held one frame after the action.
        Run(1, "action");
        Assert.Same(rock, Held);
        Run(30, "left");
        Run(1, "left", "action");
        Run(1, "left");
        Assert.Null(Held);
        Assert.Null(rock.transform.parent);
        // The thrown piece leaves the anchor, changes layer and becomes a dynamic body.
        Assert.Equal(11, rock.gameObject.layer);
        var body = rock.GetComponent<Rigidbody2D>();
        Assert.Equal(RigidbodyType2D.Dynamic, body.bodyType);
        // The launch vector, mirrored facing left, and the player's velocity, as a force over one step.
        Assert.Equal(-(3 + 1.5f) * Time.fixedDeltaTime, body.velocity.x, 4);
        Run(60);
        // After 60 frames the rock's collider rests with its bottom at y 0.
        Assert.Equal(0f, rock.GetComponent<Collider2D>().bounds.min.y, 2);
    }

    [Fact]
    public void RunningIntoABarrierTumblesButASlowBumpOnlyStops()
    {
        Level();
        var rock = Loose.First(r => r.name == "rock");
        Player.transform.position = rock.transform.position + new Vector3(-1.5f, 0.5f, 0);
        // Marks where this walk's log messages begin.
        var walk = _log.ToString().Length;
        Run(60, "right");
        Assert.Contains("Stopped", _log.ToString().Substring(walk));
        // The player stops 0.45 to 0.6 left of the rock, stays upright and plays no ouch.
        Assert.InRange(Player.transform.position.x, rock.transform.position.x - 0.6f, rock.transform.position.x - 0.45f);
        Assert.Equal(RigidbodyConstraints2D.FreezeRotation, Body.constraints);
        Assert.DoesNotContain("ouch", Sounds(Player));

        var tree = Collect("tree");
        // Moves the barrier to x -2, so walking left from x 3 runs into it.
        Find<Barrier>().transform.position = new Vector3(-2, 0, 0);
        Player.transform.position = new Vector3(3, 0.5f, 0);
        Scenes.Hold("left");
        RunUntil(() => Sounds(Player).Contains("ouch"), 300);
        // The tumble drops the held tree, unfreezes rotation and sets the body spinning.
        Assert.Null(Held);
        Assert.Null(tree.transform.parent);
        Assert.Equal(RigidbodyConstraints2D.None, Body.constraints);
        Assert.NotEqual(0f, Body.angularVelocity);
        // Hit below its centre, the player bounces back, and at least 2 up from a barrier.
        Assert.True(Body.velocity.x > 1);
        Assert.Equal(2f, Body.velocity.y, 3);
        // Up held while tumbling jumps nobody: landings give no control back.
        var tumble = _log.ToString().Length;
        Scenes.Hold("up");
        // Waits until rotation is frozen again, the body is level and idle. No jump may be logged
        // in the meantime, even with up held.
        RunUntil(() => Body.constraints == RigidbodyConstraints2D.FreezeRotation && Body.rotation == 0 && Animation(Player) == "idle");
        Assert.DoesNotContain("Jumping", _log.ToString().Substring(tumble));
        Run(20, "left");
        Assert.True(Body.velocity.x < 0);
    }

    [Fact]
    public void DeliveredPiecesCompleteTheBlueprintFromTheBottomUp()
    {
        Level();
        var blueprint = Blueprint;
        // Ordered by Bottom, only the lowest piece starts active with the active tint; the others
        // are inactive.
        var pieces = blueprint.BlueprintResources.OrderBy(p => p.Bottom).ToList();
        Color Tint(Resource piece) => piece.GetComponent<SpriteRenderer>().color;
        Assert.Equal(new[] { "tree", "rock", "tree" }, pieces.Select(p => p.name));
        Assert.Equal(new[] { true, false, false }, pieces.Select(p => p.Active));
        Assert.Equal(blueprint.ActiveBlueprintTint, Tint(pieces[0]));
        Assert.Equal(blueprint.InactiveBlueprintTint, Tint(pieces[1]));

        // A rock delivered while a tree is expected is destroyed, logs a failure and completes
        // nothing. Unity's == then reports it as null.
        var rock = Deliver("rock");
        Assert.True(rock == null);
        Assert.Contains("It didn't work", _log.ToString());
        Assert.DoesNotContain(pieces, p => p.Complete);

        // The right piece completes the bottom one and activates the next.
        Deliver("tree");
        Assert.Equal(new[] { true, false, false }, pieces.Select(p => p.Complete));
        Assert.Equal(new[] { true, true, false }, pieces.Select(p => p.Active));
        Assert.Equal(blueprint.CompleteBlueprintTint, Tint(pieces[0]));
        Assert.Equal(blueprint.ActiveBlueprintTint, Tint(pieces[1]));

        Deliver("rock");
        Deliver("tree");
        Assert.All(pieces, p => Assert.True(p.Complete));
        Assert.Same(blueprint.GetComponent<Rigidbody2D>(), Camera.main.GetComponent<CameraController>()._target);
        var angle = blueprint._rotator.localRotation.eulerAngles.z;
        Run(10);
        // Over 10 frames the rotator turns 180 × 20 × 10 × dt / 180 = 200 × dt degrees. The 180s
        // cancel.
        Assert.Equal(180f * 20 * 10 * Time.fixedDeltaTime / 180, blueprint._rotator.localRotation.eulerAngles.z - angle, 2);
    }

    [Fact]
    public void TheSkyTurnsAndFadesThroughTheDay()
    {
        Level();
        var blueprint = Blueprint;
        // Seconds into the day, the rotator's angle, the night's alpha and the eve's alpha.
        foreach (var (seconds, angle, night, eve) in new[] { (15, 15f, 0.6f, 0.1f), (60, 60f, 0.1f, 0.1f), (120, 120f, 0f, 0.5f), (165, 165f, 0.5f, 1f) })
        {
            RunUntil(() => Time.time >= seconds, 9000);
            Assert.Equal(angle, blueprint._rotator.localRotation.eulerAngles.z, 0);
            Assert.Equal(night, blueprint._night.color.a, 1);
            Assert.Equal(eve, blueprint._eve.color.a, 1);
        }
    }

    [Fact]
    public void AtDayEndTheDragonFliesOffWithTheHouseBuiltOrBroken()
    {
        Level();
        // Delivers tree, rock, tree in the bottom-up order the blueprint asks for.
        foreach (var name in new[] { "tree", "rock", "tree" })
        {
            Deliver(name);
        }
        var blueprint = Blueprint;
        // When the house appears: both sounds are silent, the camera is over the dragon, the timer
        // and pieces are hidden, the win sign shows, and the house is upright.
        RunUntil(() => blueprint._house.activeSelf);
        Assert.Equal(0f, blueprint.GetComponent<AudioSource>().volume);
        Assert.Equal(0f, blueprint._snores.volume);
        Assert.Equal(blueprint.transform.position.x, Camera.main.transform.position.x, 0);
        Assert.False(blueprint._timer.activeSelf);
        Assert.DoesNotContain(blueprint.BlueprintResources, p => p.gameObject.activeSelf);
        Assert.True(blueprint._youWin.activeSelf);
        Assert.False(blueprint._youLose.activeSelf);
        Assert.Equal(0f, blueprint._house.transform.rotation.eulerAngles.z);
        RunUntil(() => Animation(blueprint) == "wake up");
        RunUntil(() => Animation(blueprint) == "flying");
        Assert.Same(blueprint._skyAnchor, Camera.main.GetComponent<CameraController>()._target);
        // Reaching the second fly anchor ends the flight. Action then loads build index 2 after
        // the win.
        RunUntil(() => blueprint.transform.position.Equals(blueprint._flyAnchor2.position));
        Run(1, "action");
        Assert.Equal(2, SceneManager.GetActiveScene().buildIndex);

        // Restarts from the title within the same fact, and the second level gets no deliveries.
        Scenes.Start();
        Level();
        blueprint = Blueprint;
        blueprint._speedMultiplier = 20;
        RunUntil(() => blueprint._house.activeSelf);
        Assert.True(blueprint._youLose.activeSelf);
        Assert.False(blueprint._youWin.activeSelf);
        // The unbuilt house comes out tilted between 45 and 315 degrees and squashed to 0.3–0.5 in
        // y. Once its body simulates, it moves.
        Assert.InRange(blueprint._house.transform.rotation.eulerAngles.z, 45f, 315f);
        Assert.InRange(blueprint._house.transform.localScale.y, 0.3f, 0.5f);
        var house = blueprint._house.GetComponent<Rigidbody2D>();
        RunUntil(() => house.simulated);
        var offset = blueprint._house.transform.localPosition;
        Run(10);
        Assert.NotEqual(offset, blueprint._house.transform.localPosition);
        RunUntil(() => blueprint.transform.position.Equals(blueprint._flyAnchor2.position));
        Run(1, "action");
        // After the loss, action reloads build index 1, and the old blueprint is destroyed.
        Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
        Assert.True(blueprint == null);
    }

    [Fact]
    public void TheCameraLeadsThePlayerZoomsWithSpeedAndTheDragonAndPansToOtherTargets()
    {
        Level();
        var camera = Camera.main;
        var controller = camera.GetComponent<CameraController>();
        // Disables every obstacle, so the player can run left unhindered.
        foreach (var obstacle in Scenes.Obstacles().ToList())
        {
            obstacle.gameObject.SetActive(false);
        }
        Player.transform.position = new Vector3(-30, 0.5f, 0);
        Run(30);
        // Standing still, the camera centres on the player at size 1.
        Assert.Equal(Player.transform.position.x, camera.transform.position.x, 2);
        Assert.Equal(Player.transform.position.y, camera.transform.position.y, 2);
        Assert.Equal(1f, camera.orthographicSize, 2);
        // After a long run left, the camera leads ahead of the player and zooms out past 1.1.
        Run(175, "left");
        Assert.True(camera.transform.position.x < Player.transform.position.x - 0.1f);
        Assert.True(camera.orthographicSize > 1.1f);

        Player.transform.position = new Vector3(5, 0.5f, 0);
        Run(30);
        // Near the dragon at x 5, the size settles at 3.
        Assert.Equal(3f, camera.orthographicSize, 1);
        // The camera takes half the zoom above the minimum and the other scaler the rest.
        Assert.Equal(3f, camera.transform.localScale.x * controller._otherScaler.localScale.x, 1);

        // Pointing the camera at the sky anchor shows a pan rather than a jump. After one frame it
        // is still low and not near. It reaches the target within 1000 frames.
        controller._target = Blueprint._skyAnchor;
        Run(1);
        Assert.False(controller.IsNearTarget);
        Assert.True(camera.transform.position.y < 1);
        RunUntil(() => controller.IsNearTarget, 1000);
    }
}
