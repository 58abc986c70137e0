/*
 * Drives a 2D character with two coroutine state machines that run side by side: one for ground
 * movement and actions (stopped, walking, running, braking, collecting, spinning) and one for
 * jumping. Each state is a coroutine that reads input every fixed step and writes the Rigidbody2D
 * velocity through the helper setters. A state hands over by calling State or JumpingState, which
 * stop the previous coroutine before starting the next. The shared flags _onGround and _fast are
 * set by the states and by OnCollisionEnter2D, and they decide whether movement input applies and
 * whether a collision sends the character tumbling. A carried Resource is held on an anchor that
 * follows the arm bone, and Update throws it.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Spine.Unity;
using Spine;

public class Player : MonoBehaviour {

    private Rigidbody2D _rigidbody;
    private SkeletonAnimation _animation;
    [SerializeField]
    private Transform _pickupAnchor;

    /// <summary>
    /// Distance covered since the last footstep sound, fed by SetHorizontalSpeed; the remainder
    /// carries over so steps stay evenly spaced.
    /// </summary>
    private float _footstepsCounter;

    public AudioClip[] _footsteps;
    public AudioClip _ouch;
    public AudioClip _chopSound;
    public AudioClip _swordSound;
    public AudioClip _rockSound;

    private AudioSource _audio;

    /// <summary>
    /// Set by Running and cleared by the slower states; a Resource or Barrier hit while it is set
    /// leads to Spinning instead of Stopped.
    /// </summary>
    private bool _fast;
    /// <summary>
    /// The looping animation that ChangeAnimation falls back to after a one-shot override ends.
    /// </summary>
    private string _mainAnimation;

    // Resource is being carried
    private Resource _holding;
    /// <summary>
    /// Time.fixedTime at pickup; Update refuses a throw until _launchDelay has passed after it.
    /// </summary>
    private float _pickupTime;

    [SerializeField]
    private float _walkingSpeed = 1.5f;
    [SerializeField]
    private float _walkingDeceleration = -2f;
    [SerializeField]
    private float _walkingSmoothing = 0.1f;
    /// <summary>
    /// Seconds of held input before Walking hands over to Running; also the divisor that normalises
    /// walkingTime.
    /// </summary>
    [SerializeField]
    private float _walkingTimeLimit = 2f;
    [SerializeField]
    private float _runningSpeed = 3f;
    [SerializeField]
    private float _runningDeceleration = -1f;
    [SerializeField]
    private float _runningAcceleration = 2f;
    [SerializeField]
    private float _activeBrakingDeceleration = -2f;
    [SerializeField]
    private float _brakingDeceleration = -1f;
    [SerializeField]
    private float _jumpSpeed = 3f;
    [SerializeField]
    private float _jumpHoldAcceleration = 5f;
    [SerializeField]
    private float _jumpHoldFloat = 2f;
    [SerializeField]
    private float _jumpDelay = 0.15f;
    [SerializeField]
    private float _standUpSpeed = 1f;
    [SerializeField]
    private float _stabiliseTime = 1f;
    [SerializeField]
    private float _stabiliseSpeedLimit = 0.01f;
    [SerializeField]
    private float _stabiliseSpinLimit = 1f;
    [SerializeField]
    private float _runAnimationSpeedScaling = 1f;
    [SerializeField]
    private float _pickupRadius = 0.5f;
    [SerializeField]
    private float _launchDelay = 0.3f;
    [SerializeField]
    private Vector2 _launchVector = new Vector2(3, 3);
    [SerializeField]
    private float _extraSpin = 30f;
    [SerializeField]
    private float _maximumControllableAirSpeed = 0.1f;

    public float _footstepDistance = 0.1f;

    // --------------------------------------------------
    // **State Machine**
    // --------------------------------------------------

    IEnumerator _state, _jumpingState;
    // The character is on the ground
    private bool _onGround = true;

    /// <summary>
    /// Both machines must start here: a null _jumpingState makes Controllable false, and then
    /// collisions never restore movement.
    /// </summary>
    private void Start() {
        _audio = GetComponent<AudioSource>();
        _rigidbody = GetComponent<Rigidbody2D>();
        _animation = GetComponent<SkeletonAnimation>();
        State(Stopped());
        JumpingState(NotJumping());
    }

    private void Update() {
        // The bone coordinates are treated as local to this transform and converted with
        // TransformPoint, so the anchor follows the arm every frame.
        Bone fArmObject = _animation.Skeleton.FindBone("fArm object");
        _pickupAnchor.position = transform.TransformPoint(new Vector3(fArmObject.worldX, fArmObject.worldY, 0));
        _pickupAnchor.rotation = Quaternion.AngleAxis(fArmObject.WorldRotationX, Vector3.forward);

        if(_holding != null)
        {
            _holding.SetFlip(_animation.Skeleton.FlipX);
        }

        // Launch holding resource.
        if(Input.GetButtonDown("Action") && _holding != null && _pickupTime + _launchDelay < Time.fixedTime)
        {
            // With the defaults, a throw facing right is (3, 3) plus the character's own velocity,
            // and facing left it is (-3, 3). Resource.Launch applies the sum as a force.
            Vector2 launchVector = _launchVector;
            if (_animation.Skeleton.FlipX)
            {
                launchVector.x *= -1;
            }
            _holding.Launch(launchVector + _rigidbody.velocity);
            _holding = null;
        }
    }

    /// <summary>
    /// Stops the current movement coroutine before starting the new one, and passing null only
    /// stops it. States call this and then yield break, so nothing after the call runs in the old
    /// state.
    /// </summary>
    private void State(IEnumerator routine) {
        if (_state != null) {
            StopCoroutine(_state);
        }

        _state = routine;

        if (routine != null) {
            StartCoroutine(routine);
        }
    }

    /// <summary>
    /// Same hand-over as State, for the jumping machine; Spinning sets null here to take control
    /// away, because Controllable checks this field.
    /// </summary>
    private void JumpingState(IEnumerator routine) {
        if (_jumpingState != null) {
            StopCoroutine(_jumpingState);
        }

        _jumpingState = routine;

        if (routine != null) {
            StartCoroutine(routine);
        }
    }

    /// <summary>
    /// With an override, it plays that animation once on track 0 and queues the looping main
    /// animation behind it; a null main keeps the previous one. Without an override, the main
    /// animation restarts only when it changes, so the per-step calls from Walking and Running only
    /// update timeScale.
    /// </summary>
    private void ChangeAnimation(string mainAnimation, string overrideAnimation = null, float speed = 1f) {
        _animation.timeScale = speed;

        if (overrideAnimation != null) {
            if (mainAnimation != null) {
                _mainAnimation = mainAnimation;
            }

            _animation.AnimationState.SetAnimation(0, overrideAnimation, false);
            _animation.AnimationState.AddAnimation(0, _mainAnimation, true, 0);
        }
        else if (mainAnimation != null && _mainAnimation != mainAnimation) {
            _mainAnimation = mainAnimation;
            _animation.AnimationState.SetAnimation(0, _mainAnimation, true);
        }
    }

    private IEnumerator Stopped() {
        Debug.Log("Stopped");
        ChangeAnimation(_holding == null ? "idle" : "idle-holding");

        _fast = false;

        while (true) {
            if (_onGround) {
                // Pins horizontal speed to zero while grounded, so any slide stops; in the air the
                // velocity is left to physics.
                SetHorizontalSpeed(0);

                if (Input.GetAxis("Horizontal") != 0) {
                    State(Walking(Input.GetAxis("Horizontal")));
                }
                else if (Input.GetButton("Action") && _holding == null) {
                    State(Collecting());
                }
            }

            yield return new WaitForFixedUpdate();
        }
    }

    private IEnumerator NotJumping() {
        Debug.Log("Not jumping");

        // A jump needs Vertical held and at least _jumpDelay (0.15 s by default) since this state
        // began; every collision restarts this state, so each contact resets the wait.
        float landTime = Time.fixedTime;
        ChangeAnimation(null);

        while (true)
        {
            if (Input.GetAxis("Vertical") > 0 && Time.fixedTime > landTime + _jumpDelay)
            {
                JumpingState(Jumping());
            }

            yield return new WaitForFixedUpdate();
        }
    }

    private IEnumerator Jumping() {
        // The loop has no exit of its own. The next collision of any kind sets _onGround again and
        // returns this machine to NotJumping.
        _onGround = false;
        Debug.Log("Jumping");
        ChangeAnimation(null, _holding == null ? "jump" : "jump-holding");
        
        SetVerticalSpeed(_jumpSpeed);

        while (true) {

            // The longer the button is held, the higher the player jumps.
            if (Input.GetAxis("Vertical") > 0) {
                // With the defaults, holding up adds 5 per second while rising and 2 per second
                // while falling, which slows the descent.
                IncreaseVerticalSpeed((_rigidbody.velocity.y > 0 ? _jumpHoldAcceleration : _jumpHoldFloat) * Time.fixedDeltaTime);
            }

            var direction = Input.GetAxis("Horizontal");
            // Steering acts only while the sideways speed is nearly zero: it sets 0.1 toward the
            // input, or 0 with no input, so faster jumps keep their momentum.
            if (Math.Abs(_rigidbody.velocity.x) <= _maximumControllableAirSpeed) { 
                SetHorizontalSpeed(_maximumControllableAirSpeed * Math.Sign(direction));
            }

            yield return new WaitForFixedUpdate();
        }
    }

    private IEnumerator Holding() {
        _onGround = false;
        Debug.Log("Holding");
        ChangeAnimation("run-holding");

        SetVerticalSpeed(_jumpSpeed);

        while (true) {

            // The longer the button is held, the higher the player jumps.
            if (Input.GetAxis("Vertical") > 0) {
                IncreaseVerticalSpeed((_rigidbody.velocity.y > 0 ? _jumpHoldAcceleration : _jumpHoldFloat) * Time.fixedDeltaTime);
            }

            yield return new WaitForFixedUpdate();
        }
    }

    private IEnumerator Walking(float direction, bool skipAccelerate = false) {
        Debug.Log("Walking");
        _fast = false;
        _animation.Skeleton.FlipX = direction < 0;
        ChangeAnimation("run");
        // Coming back from Running skips the smooth start, the first _walkingSmoothing of the ramp.
        float walkingTime = skipAccelerate ? _walkingSmoothing * _walkingTimeLimit : 0;

        while (walkingTime < _walkingTimeLimit) {

            var axis = Input.GetAxis("Horizontal");

            if (_onGround) {
                // Pressing the other way while walking stops outright; braking only follows
                // Running.
                if (axis * direction < 0) {
                    State(Stopped());
                    yield break;
                }
                else if (Input.GetButton("Action") && _holding == null) {
                    State(Collecting());
                    yield break;
                }
                else if (axis * direction > 0) {
                    // With continuous input, walkingTime reaches _walkingTimeLimit (2 s by
                    // default) and the loop exits into Running. While airborne none of this runs,
                    // so the timer pauses.
                    walkingTime += Time.fixedDeltaTime;
                }
                else {
                    // Releasing input caps walkingTime at the end of the smooth start, then drains
                    // it at 2 per second, so with defaults the walk stops after about 0.1s.
                    walkingTime = Mathf.Min(walkingTime, _walkingSmoothing * _walkingTimeLimit);
                    walkingTime += _walkingDeceleration * Time.fixedDeltaTime;

                    if (walkingTime < 0) {
                        State(Stopped());
                        yield break;
                    }
                }

                // x = normalised time since starting to walk
                // Smooth start: speed rises from 0 to _walkingSpeed, 0 <= x <= _walkingSmoothing
                // Smooth end: speed rises from _walkingSpeed to _runningSpeed, 1 >= x >= 1f - _walkingSmoothing
                // Otherwise speed = _walkingSpeed
                var normalisedWalkingTime = walkingTime / _walkingTimeLimit;
                var walkingSpeed = _walkingSpeed;

                if (normalisedWalkingTime < _walkingSmoothing) {
                    // With the defaults the smooth start is the first 0.2 s: at walkingTime 0.1, x
                    // is 0.05 and the speed is 0.75.
                    walkingSpeed = Mathf.Lerp(0, _walkingSpeed, normalisedWalkingTime / _walkingSmoothing);
                }
                else if (normalisedWalkingTime > 1f - _walkingSmoothing) {
                    // At walkingTime 1.9, x is 0.95, t is 0.5 and the speed is 2.25, so Running
                    // takes over at 3 without a jump in speed.
                    walkingSpeed = Mathf.Lerp(_walkingSpeed, _runningSpeed, (normalisedWalkingTime - 1f + _walkingSmoothing) / _walkingSmoothing);
                }

                ChangeAnimation(
                    _holding == null ? "run" : "run-hold",
                    null,
                    walkingSpeed * _runAnimationSpeedScaling
                );

                SetHorizontalSpeed(walkingSpeed * Mathf.Sign(direction));
            }

            yield return new WaitForFixedUpdate();
        }

        State(Running(direction));
    }

    private IEnumerator Collecting() {
        Bone bone = _animation.Skeleton.FindBone("tool");
        Vector3 toolPosition = transform.TransformPoint(new Vector3(bone.worldX, bone.worldY, 0));

        // A cast with zero direction only finds colliders that overlap the circle, and the first
        // hit in the result that has a Resource component is taken.
        var closestResource = Physics2D.CircleCastAll(toolPosition, _pickupRadius, Vector2.zero)
            .Select(h => h.collider.GetComponent<Resource>())
            .FirstOrDefault(r => r != null);

        // With no resource in reach, the axe animation plays and nothing is picked up.
        string animation = closestResource != null ? closestResource.AnimationName : "useAxe";

        // The sound follows the animation name: useAxe gives the chop, useSword the sword, and any
        // other name the rock sound.
        var clip = animation == "useAxe" ? _chopSound : animation == "useSword" ? _swordSound : _rockSound;
        _audio.PlayOneShot(clip);

        // Waits one frame before starting the animation and stopping the body; the velocity is
        // zeroed once, not held at zero.
        yield return new WaitForSeconds(0);
        ChangeAnimation(animation);
        _rigidbody.velocity = Vector2.zero;

        yield return new WaitForSeconds(0.3f);
        // The clip plays a second time 0.3 s in, and the pickup lands 0.7 s after the animation
        // starts; input is not read during this time.
        _audio.PlayOneShot(clip);

        yield return new WaitForSeconds(0.4f);

        if (closestResource != null) {
            closestResource.PickUp(_pickupAnchor);
            _holding = closestResource;
            _pickupTime = Time.fixedTime;
        }

        State(Stopped());
    }

    private IEnumerator Running(float direction, float? startingSpeed = null) {
        Debug.Log("Running");
        ChangeAnimation("run");
        _fast = true;
        // Braking passes its remaining speed in here, so a resumed run keeps its pace instead of
        // dropping to _runningSpeed.
        float speed = startingSpeed ?? _runningSpeed;

        while (true) {
            if (_onGround) {
                var axis = Input.GetAxis("Horizontal");

                if (axis * direction > 0) {
                    speed += Time.fixedDeltaTime * _runningAcceleration;
                }
                else if (axis * direction < 0) {
                    State(Braking(speed, direction));
                    yield break;
                }
                else {
                    speed += _runningDeceleration * Time.fixedDeltaTime;

                    // With no input, speed falls by 1 per second: a run at 4 reaches 3 after a
                    // second and returns to Walking with the smooth start skipped.
                    if (speed <= _runningSpeed) {
                        State(Walking(direction, true));
                        yield break;
                    }
                }

                ChangeAnimation(
                    _holding == null ? "run" : "run-hold",
                    null,
                    speed * _runAnimationSpeedScaling
                );

                SetHorizontalSpeed(speed * Mathf.Sign(direction));
            }

            yield return new WaitForFixedUpdate();
        }
    }

    private IEnumerator Braking(float speed, float direction) {
        Debug.Log("Braking");
        ChangeAnimation("skid");

        while (speed > 0) {
            if (_onGround) {
                var axis = Input.GetAxis("Horizontal");

                if (axis * direction > 0) {
                    // Pressing forward again resumes walking or running, depending on how much
                    // speed is left.
                    if (speed <= _runningSpeed) {
                        State(Walking(direction));
                    }
                    else {
                        State(Running(direction, speed));
                    }
                    yield break;
                }
                else if (axis * direction < 0) {
                    // With the defaults, holding the opposite direction brakes at 2 per second,
                    // and letting go brakes at 1 per second.
                    speed += _activeBrakingDeceleration * Time.deltaTime;
                }
                else {
                    speed += _brakingDeceleration * Time.deltaTime;
                }

                if (speed <= _walkingSpeed) {
                    // Below walking speed the character no longer counts as fast, so a hit ends in
                    // Stopped instead of Spinning.
                    _fast = false;
                }

                SetHorizontalSpeed(speed * Mathf.Sign(direction));
            }

            yield return new WaitForFixedUpdate();
        }

        State(Stopped());
    }

    private IEnumerator Spinning(Collision2D collision, bool spinFaster) {
        _audio.PlayOneShot(_ouch);

        Debug.Log("Spinning");

        // Drop any held resource.
        if(_holding != null)
        {
            // The held resource is thrown back against the collision's relative velocity, applied
            // as a force.
            _holding.Launch(-collision.relativeVelocity);
            _holding = null;
        }

        ChangeAnimation(null, "jump");
        _fast = false;
        // Rotation is unfrozen so the body can tumble under physics.
        _rigidbody.constraints = RigidbodyConstraints2D.None;

        // If the collision point is below the centre of mass, propel the player into the air.
        if (collision.contacts.All(a => a.point.y < _rigidbody.worldCenterOfMass.y)) {
            // The velocity is reversed from the collision only when every contact lies below the
            // centre of mass, which bounces the character upward.
            _rigidbody.velocity = -collision.relativeVelocity;
        }

        if (spinFaster) {
            var velocity = _rigidbody.velocity;
            // On a Barrier hit, vertical speed is raised to at least 2, and with the default
            // _extraSpin 15 to 30 degrees per second of spin is added in a random direction.
            velocity.y = Math.Max(velocity.y, 2f);
            _rigidbody.velocity = velocity;
            _rigidbody.angularVelocity += UnityEngine.Random.Range(0.5f, 1f) * _extraSpin * (UnityEngine.Random.value > 0.5f ? -1 : 1);
        }

        // With the jumping machine cleared, Controllable is false, so collisions while tumbling
        // only set _onGround.
        JumpingState(null);
        float lastMovementTime = Time.fixedTime;

        // Waits until the body stays under both the speed and spin limits for a full
        // _stabiliseTime (1 s by default); any movement restarts the wait.
        while (lastMovementTime + _stabiliseTime > Time.fixedTime) {
            if (_rigidbody.velocity.magnitude > _stabiliseSpeedLimit || Mathf.Abs(_rigidbody.angularVelocity) > _stabiliseSpinLimit) {
                lastMovementTime = Time.fixedTime;
            }

            yield return new WaitForFixedUpdate();
        }

        ChangeAnimation("run");
        _rigidbody.constraints = RigidbodyConstraints2D.FreezeRotation;

        // Stand up.
        while (_rigidbody.rotation != 0) {
            _rigidbody.rotation = Mathf.MoveTowardsAngle(_rigidbody.rotation, 0, _standUpSpeed * Time.deltaTime);
            yield return new WaitForFixedUpdate();
        }

        // Restarting both machines together hands control back to the player.
        State(Stopped());
        JumpingState(NotJumping());
    }

    // --------------------------------------------------
    // **Rigidbody Helpers**
    // --------------------------------------------------

    private void SetHorizontalSpeed(float speed)
    {
        // With a 0.02 s step and a speed of 1.5, the counter gains 0.03 per call, so a step sounds
        // every fourth call and 0.02 carries over. This also runs in the air.
        _footstepsCounter += Math.Abs(speed) * Time.fixedDeltaTime;
        if (_footstepsCounter > _footstepDistance)
        {
            Debug.Log("step");
            _audio.PlayOneShot(LevelGenerator.RandomFrom(_footsteps));
            _footstepsCounter -= _footstepDistance;
        }
        
        // Only the horizontal component is replaced; vertical velocity from gravity or a jump is
        // kept.
        _rigidbody.velocity = new Vector2(speed, _rigidbody.velocity.y);
    }

    private void SetVerticalSpeed(float speed) {
        _rigidbody.velocity = new Vector2(_rigidbody.velocity.x, speed);
    }

    private void IncreaseVerticalSpeed(float speed) {
        _rigidbody.velocity = new Vector2(_rigidbody.velocity.x, _rigidbody.velocity.y + speed);
    }

    // --------------------------------------------------
    // **Collision Callbacks**
    // --------------------------------------------------

    private void OnCollisionEnter2D(Collision2D collision) {
        // Any collision counts as landing, side hits included.
        Debug.Log(string.Format("Landed - {0}", collision.relativeVelocity));
        _onGround = true;

        // During Spinning the jumping machine is null, so this block is skipped until the
        // character has stood up.
        if (Controllable()) {
            JumpingState(NotJumping());

            // A fast character that hits a Resource or Barrier starts Spinning, with extra spin
            // only for a Barrier; a slow one just stops.
            if (collision.collider.GetComponent<Resource>() != null || collision.collider.GetComponent<Barrier>() != null) {
                if (_fast) {
                    State(Spinning(collision, collision.collider.GetComponent<Barrier>()));
                }
                else {
                    State(Stopped());
                }
            }
        }
    }

    private bool Controllable() {
        return _jumpingState != null;
    }

}
