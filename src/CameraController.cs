/*
 * Each physics step moves and zooms the camera to follow _target, a body that other scripts
 * reassign. Zoom is the largest of a minimum, the target's horizontal speed, and closeness to the
 * dragon, smoothed and then split between this object's scale and _otherScaler. A target with a
 * Player component gets a clamped look-ahead with direct vertical tracking; any other target is
 * approached with slower cinematic smoothing. IsNearTarget is refreshed every step for scripts
 * that wait on it.
 */
using UnityEngine;

public class CameraController : MonoBehaviour
{

    public Rigidbody2D _target;
    [SerializeField] private Vector3 _offset = -Vector3.forward * 5;
    [SerializeField] private float _prediction = 0.2f;
    [SerializeField] private float _maximumOffset = 0.4f;
    [SerializeField] private float _cameraSmoothTime = 0.1f;
    [SerializeField] private float _cameraMaxSpeed = 0.1f;
    [SerializeField] private float _velocityZoom = 0.2f;
    [SerializeField] private float _minimumZoom = 1f;
    [SerializeField] private float _dragonZoomMaxDistance = 10f;
    [SerializeField] private float _dragonZoomMinDistance = 3f;
    [SerializeField] private float _dragonZoomSize = 3f;
    [SerializeField] private Transform _dragon;
    [SerializeField] private float _nearDragonXLimit = 5f;
    [SerializeField] private float _nearTargetLimit = 0.2f;
    /// <summary>
    /// Written every FixedUpdate; compares only x and y against _nearTargetLimit.
    /// </summary>
    public bool IsNearTarget;
    [SerializeField] private float _cameraCinematicSmoothTime = 3f;
    [SerializeField] private float _cameraCinematicMaxSpeed = 5f;
    private Vector3 _cameraVelocity;
    public Transform _otherScaler;

    Camera _camera;
    private float _smoothedOffsetX;
    private float _smoothedOffsetVelocity;
    private float _smoothedZoom;
    private float _smoothedZoomVelocity;
    // Start is called before the first frame update
    void Start()
    {
        _camera = GetComponent<Camera>();
        _smoothedZoom = _camera.orthographicSize;
    }

    // FixedUpdate is called at physics length
    void FixedUpdate()
    {
        var targetPosition = Vector3.zero;
        var distanceFromDragon = Vector3.Distance(_target.position, _dragon.position);
        // Arguments are reversed, so the factor is 0 at 10 units or more and 1 at 3 or less; at
        // 6.5 units it is 0.5, giving a dragon zoom of Lerp(1, 3, 0.5) = 2.
        var dragonFactor = Mathf.Clamp01(Mathf.InverseLerp(_dragonZoomMaxDistance, _dragonZoomMinDistance, distanceFromDragon));
        var finalDragonZoom = Mathf.Lerp(_minimumZoom, _dragonZoomSize, dragonFactor);
        var desiredZoom = Mathf.Max(_minimumZoom, Mathf.Abs(_target.velocity.x) * _velocityZoom, finalDragonZoom);
        // The smooth time is taken from _cameraMaxSpeed and the speed cap is 999.
        _smoothedZoom = Mathf.SmoothDamp(_smoothedZoom, desiredZoom, ref _smoothedZoomVelocity, _cameraMaxSpeed, 999f, Time.fixedDeltaTime);
        // For scale s = (zoom - min) * 0.5 + 1 and _otherScaler = zoom / s, their product stays
        // equal to zoom; at zoom 3, s is 2 and the other scale 1.5.
        transform.localScale = Vector3.one * ((_smoothedZoom - _minimumZoom) * 0.5f + 1);
        _otherScaler.localScale = Vector3.one * _smoothedZoom / ((_smoothedZoom - _minimumZoom) * 0.5f + 1);
        _camera.orthographicSize = _smoothedZoom;
        if (_target.GetComponent<Player>() != null)
        {
            // Orthographic size times aspect is half the visible width.
            var aspectWidth = _smoothedZoom * _camera.aspect;

            var desiredOffsetX = _target.velocity.x * _prediction;
            // With zoom 1, aspect 16:9 and limit 0.4, the lead is held within about ±0.71 units.
            desiredOffsetX = Mathf.Clamp(desiredOffsetX, -aspectWidth * _maximumOffset, aspectWidth * _maximumOffset);

            _smoothedOffsetX = Mathf.SmoothDamp(_smoothedOffsetX, desiredOffsetX, ref _smoothedOffsetVelocity, _cameraSmoothTime, _cameraMaxSpeed, Time.fixedDeltaTime);

            // Only x is smoothed; y follows the target directly, and z comes from _offset.
            targetPosition = new Vector3(_target.position.x + _smoothedOffsetX, _target.position.y, 0);
            transform.position = targetPosition + _offset;
        }
        else
        {
            // Non-player targets such as the dragon or sky anchor are approached with the slower
            // cinematic smooth time and speed cap.
            transform.position = Vector3.SmoothDamp(transform.position, _target.transform.position + _offset, ref _cameraVelocity, _cameraCinematicSmoothTime, _cameraCinematicMaxSpeed, Time.fixedDeltaTime);
        }
        IsNearTarget = Vector2.Distance(transform.position, _target.transform.position) < _nearTargetLimit;
    }
}
