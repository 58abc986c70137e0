/*
 * Runs one level's day as a coroutine started in Start, then plays out the ending. Four phases
 * turn _rotator and fade the night and evening overlays; afterwards the camera moves to this
 * object, the music fades, and the outcome is whether every registered resource is complete.
 * Resources join through Register. Build matches a delivered resource by name, marks it complete
 * and destroys the delivered object; once all are complete it raises _speedMultiplier so the rest
 * of the day passes quickly. The ending shows the house, wakes and flies the dragon, and on Action
 * loads the next scene or reloads this one.
 */
using Spine.Unity;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
public class Blueprint : MonoBehaviour
{
    /// <summary>
    /// Raised on every Register and Build, so subscribers should attach before resources register.
    /// </summary>
    public event System.Action UpdateTint;
    public Color ActiveBlueprintTint;
    public Color InactiveBlueprintTint;
    public Color CompleteBlueprintTint;
    public SpriteRenderer _day;
    public SpriteRenderer _eve;
    public SpriteRenderer _night;
    public GameObject _house;
    public GameObject _timer;
    public GameObject _youLose;
    public GameObject _youWin;
    public Rigidbody2D _skyAnchor;
    public AudioSource _effectsSource;
    public Transform _rotator;
    public Transform _flyAnchor1;
    public Transform _flyAnchor2;
    public float _dawnTime = 30.0f;
    public float _morningTime = 60.0f;
    public float _afternoonTime = 60.0f;
    public float _eveningTime = 30.0f;
    public float _flyTime = 4f;
    public float _musicFadeTime = 1.0f;
    public Vector3 _failVelocity = new Vector3(15f, 15f, 0f);
    public float _speedMultiplier = 1f;
    public float _extraSpin = 1000f;
    public float _flapPeriod = 1f;
    public float _flapOffset = 1f;
    public AudioClip _dragonRoar;
    public AudioClip _dragonSnore;
    public AudioClip _dragonTakingOff;
    public AudioClip _dragonWing;
    public AudioClip _successSound;
    public AudioClip _failureSound;
    public AudioClip _constructionSound;
    public AudioClip[] _buildSounds;
    private SkeletonAnimation _animation;
    private CameraController _camera;
    public AudioSource _snores;
    public List<Resource> BlueprintResources = new List<Resource>();
    // Start is called before the first frame update
    void Start()
    {
        _animation = GetComponent<SkeletonAnimation>();
        _camera = Camera.main.GetComponent<CameraController>();
        StartCoroutine(Timer());
    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Each registered resource counts toward the win check in Build and Timer.
    /// </summary>
    public void Register(Resource blueprintResource)
    {
        BlueprintResources.Add(blueprintResource);
        UpdateTint();
    }

    public void Build(Resource resource)
    {
        Debug.Log(string.Format("Built a {0}", resource.gameObject.name));
        // Takes the first registered resource that is Active, not yet Complete, and has the same
        // name, so several same-named entries are filled one per build.
        var match = BlueprintResources.FirstOrDefault(a => a.Active && !a.Complete && a.name == resource.name);
        if (match == null)
        {
            Debug.Log("It didn't work");
        }
        else
        {
            match.Complete = true;
            Debug.Log("It worked!");
        }
        // The sound, the Destroy and the tint update happen whether or not a match was found.
        _effectsSource.PlayOneShot(LevelGenerator.RandomFrom(_buildSounds), 0.7f);
        Destroy(resource.gameObject);
        UpdateTint();
        // All returns true on an empty list, so with nothing registered any build triggers the
        // speed-up.
        if (BlueprintResources.All(a => a.Complete))
        {
            _camera._target = GetComponent<Rigidbody2D>();
            // Phase timers advance by fixedDeltaTime times this value, so a 60 s phase then ends
            // in about 3 s of real time.
            _speedMultiplier = 20f;
        }
    }

    private void Fade(float time, float duration, float nightStart, float nightEnd, float eveStart, float eveEnd)
    {
        // Mathf.Lerp clamps its fraction, so when the last step overshoots duration the end alpha
        // is held; at dawn's midpoint (15 of 30 s) night alpha is 0.6 and evening 0.1.
        _night.color = new Color(1f, 1f, 1f, Mathf.Lerp(nightStart, nightEnd, time / duration));
        _eve.color = new Color(1f, 1f, 1f, Mathf.Lerp(eveStart, eveEnd, time / duration));
    }

    private IEnumerator Timer()
    {
        var totalTime = 0f;
        // With the defaults this is 180 s; the rotator turns 180 degrees over it, so 90 s in gives
        // 90 degrees.
        var levelTime = _dawnTime + _morningTime + _afternoonTime + _eveningTime;
        var time = 0f;
        // Dawn
        while (time < _dawnTime)
        {
            // Rotation is set before totalTime advances, so it reflects the previous step.
            _rotator.localRotation = Quaternion.AngleAxis(180f * totalTime / levelTime, Vector3.forward);
            time += Time.fixedDeltaTime * _speedMultiplier;
            totalTime += Time.fixedDeltaTime * _speedMultiplier;
            // Dawn: night overlay fades from 1 to 0.2 while the evening overlay rises to 0.2.
            Fade(time, _dawnTime, 1f, 0.2f, 0f, 0.2f);
            yield return new WaitForFixedUpdate();
        }
        // Morning
        time = 0;
        while (time < _morningTime)
        {
            _rotator.localRotation = Quaternion.AngleAxis(180f * totalTime / levelTime, Vector3.forward);
            time += Time.fixedDeltaTime * _speedMultiplier;
            totalTime += Time.fixedDeltaTime * _speedMultiplier;
            // Morning clears both overlays.
            Fade(time, _morningTime, 0.2f, 0f, 0.2f, 0f);
            yield return new WaitForFixedUpdate();
        }
        // Noon
        time = 0;
        while (time < _afternoonTime)
        {
            _rotator.localRotation = Quaternion.AngleAxis(180f * totalTime / levelTime, Vector3.forward);
            time += Time.fixedDeltaTime * _speedMultiplier;
            totalTime += Time.fixedDeltaTime * _speedMultiplier;
            // Afternoon brings the evening overlay up to full.
            Fade(time, _afternoonTime, 0f, 0f, 0f, 1f);
            yield return new WaitForFixedUpdate();
        }
        // Evening
        time = 0;
        while (time < _eveningTime)
        {
            _rotator.localRotation = Quaternion.AngleAxis(180f * totalTime / levelTime, Vector3.forward);
            time += Time.fixedDeltaTime * _speedMultiplier;
            totalTime += Time.fixedDeltaTime * _speedMultiplier;
            // Evening fades the night overlay in on top of the full evening overlay.
            Fade(time, _eveningTime, 0f, 1f, 1f, 1f);
            yield return new WaitForFixedUpdate();
        }
        // Switch the camera
        _camera._target = GetComponent<Rigidbody2D>();
        AudioSource music = GetComponent<AudioSource>();
        time = 0;
        while (time < _musicFadeTime)
        {
            // The fade uses plain fixedDeltaTime, unaffected by _speedMultiplier.
            time += Time.fixedDeltaTime;
            music.volume = Mathf.Lerp(1f, 0f, time / _musicFadeTime);
            _snores.volume = Mathf.Lerp(1f, 0f, time / _musicFadeTime);
            yield return new WaitForFixedUpdate();
        }
        _timer.SetActiveRecursively(false);
        // Wait for the camera to reach the dragon
        yield return new WaitUntil(() => _camera.IsNearTarget);
        // The outcome is read once here; every later branch uses this value.
        var success = BlueprintResources.All(a => a.Complete);
        // Dragon noise
        if (success)
        {
            _effectsSource.PlayOneShot(_successSound, 1f);
            yield return new WaitForSeconds(1.6f);
        }
        else
        {
            _effectsSource.PlayOneShot(_failureSound, 1f);
            yield return new WaitForSeconds(0.5f);
        }
        foreach (var blueprintResource in BlueprintResources)
        {
            blueprintResource.gameObject.SetActive(false);
        }
        _effectsSource.PlayOneShot(_constructionSound, 1f);

        //Change the scene for win lose.
        _house.SetActive(true);
        if (success)
        {
            _youLose.SetActive(false);
            yield return new WaitForSeconds(1.5f);
        }
        else
        {
            _youWin.SetActive(false);
            // The int overload of Random.Range excludes 315, so the tilt is a whole angle from 45
            // to 314 degrees.
            _house.transform.rotation = Quaternion.AngleAxis(Random.Range(45, 315), Vector3.forward);
            var scale = _house.transform.localScale;
            _house.transform.localScale = new Vector3(Random.Range(0.6f, 0.8f) * scale.x, Random.Range(0.3f, 0.5f) * scale.y, scale.z);
            yield return new WaitForSeconds(2.5f);
        }
        // Dragon wakes up
        _effectsSource.PlayOneShot(_dragonRoar, 1f);
        // Waits until the "wake up" animation on track 0 finishes once.
        yield return new WaitForSpineAnimationComplete(_animation.AnimationState.SetAnimation(0, "wake up", false));
        yield return new WaitForSeconds(0.2f);
        // Camera follows the sky
        _camera._target = _skyAnchor;
        yield return new WaitForSeconds(1f);
        // Wait for the camera to reach the sky
        yield return new WaitUntil(() => _camera.IsNearTarget);
        // Fly into the sky
        _effectsSource.PlayOneShot(_dragonTakingOff, 1f);
        _animation.AnimationState.SetAnimation(0, "flying", true);
        time = 0;
        Rigidbody2D housePhysics = _house.GetComponent<Rigidbody2D>();
        var flaps = 0;
        while (time < _flyTime)
        {
            // One wing sound per crossed period, at most one per step; with period 1 and offset 1
            // they fall after 1, 2 and 3 s of a 4 s flight.
            if (flaps * _flapPeriod + _flapOffset < time)
            {
                _effectsSource.PlayOneShot(_dragonWing, 1f);
                flaps += 1;
            }
            // Only on failure, once past half the flight; the simulated check makes the launch
            // happen once.
            if (time > 0.5f * _flyTime && !housePhysics.simulated && !success)
            {
                housePhysics.simulated = true;
                // Adds between 0.5 and 1 times _extraSpin, with a random sign.
                housePhysics.angularVelocity += Random.Range(0.5f, 1f) * _extraSpin * (Random.value > 0.5 ? -1 : 1);
                housePhysics.velocity = _failVelocity;
            }
            time += Time.fixedDeltaTime;
            // Linear path between the anchors; the fraction reaches 1 as time reaches _flyTime.
            transform.position = Vector3.Lerp(_flyAnchor1.position, _flyAnchor2.position, time / _flyTime);
            yield return new WaitForFixedUpdate();
        }
        // Polled each frame until the Action button is held.
        yield return new WaitUntil(() => Input.GetButton("Action"));
        if (success)
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex + 1);
        }
        else
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
    }
}
