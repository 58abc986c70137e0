/*
 * Handles an item that can be carried and thrown, or that can serve as a piece of a blueprint.
 * Ordinary items are raised by an offset and randomly scaled on start. They are carried by
 * parenting to an anchor with physics off, and thrown by making the body dynamic again. Blueprint
 * pieces register with the scene's Blueprint and recolour themselves whenever it raises
 * UpdateTint. Once the Spine component is gone and there is no SpriteRenderer, Update adds one
 * with _backupSprite, and for blueprints it runs Start again so the sprite branch applies.
 */
using System.Linq;
using UnityEngine;
using Spine.Unity;
using UnityEngine.SceneManagement;

public class Resource : MonoBehaviour {
    public string AnimationName;
    [SerializeField]
    private bool _isBlueprint;
    [SerializeField]
    private float _mass = 1;
    [SerializeField]
    private float _verticalOffset = 0;
    [SerializeField]
    private PhysicsMaterial2D _thrownMaterial;
    public Vector3 _pickupOffset = new Vector3(0.5f, 0.5f, 0);
    [SerializeField]
    private float _minScale = 0.9f;
    [SerializeField]
    private float _maxScale = 1.1f;

    private Rigidbody2D _rigidbody;
    private SpriteRenderer _renderer;
    private Blueprint _blueprint;
    private int _originalLayer;
    public Sprite _backupSprite;

    // Blueprint stuff:
    public bool Active;
    public bool Complete;
    public float Top, Bottom;

    private SkeletonAnimation _animation;

    private void Start() {
        _rigidbody = GetComponent<Rigidbody2D>();
        _originalLayer = gameObject.layer;

        _renderer = GetComponent<SpriteRenderer>();

        _animation = GetComponent<SkeletonAnimation>();

        if (_isBlueprint) {
            if (_animation != null)
            {
                // The Spine components are removed here; Update then adds a SpriteRenderer and
                // calls Start again, which takes the branch below.
                Destroy(_animation);
              
                Destroy(GetComponent<MeshFilter>());
                Destroy(GetComponent<MeshRenderer>());
            }
            else
            {
                _blueprint = FindObjectOfType<Blueprint>();
                _renderer.color = _blueprint.InactiveBlueprintTint;
                _rigidbody.simulated = false;
                _blueprint.UpdateTint += UpdateTint;

                Bounds bounds = GetComponent<Rigidbody2D>().GetComponent<Collider2D>().bounds;
                // UpdateTint compares these collider bounds between pieces.
                Top = bounds.max.y;
                Bottom = bounds.min.y;

                _blueprint.Register(this);
            }
        }
        else {
            transform.position += Vector3.up * _verticalOffset;

            // By default, each ordinary item gets a random uniform scale between 0.9 and 1.1.
            var scale = Random.Range(_minScale, _maxScale);
            transform.localScale = transform.localScale * scale;
        }
    }

    public void UpdateTint() {
        // A piece is active when every registered piece is either complete or has its top above
        // this piece's bottom, so an incomplete piece lying wholly below keeps it inactive.
        Active = _blueprint.BlueprintResources.All(r => r.Top > Bottom || r.Complete);
        _renderer.color = Complete ? _blueprint.CompleteBlueprintTint : Active ? _blueprint.ActiveBlueprintTint : _blueprint.InactiveBlueprintTint;
    }

    private void Update()
    {
        if (_animation == null && _renderer == null)
        {
            _renderer = gameObject.AddComponent<SpriteRenderer>();
            _renderer.sortingOrder = 1;
            Debug.Log(_renderer);
            _renderer.sprite = _backupSprite;
            if (_isBlueprint)
            {
                Start();
            }
        }
    }

    public void Launch(Vector3 force) {
        if(_renderer != null)
        {
            _renderer.sortingOrder = 0;
        }
    
        // The item is detached from the hand anchor before physics resumes, so the body moves on
        // its own.
        transform.parent = null;
        _rigidbody.bodyType = RigidbodyType2D.Dynamic;
        _rigidbody.simulated = true;
        _rigidbody.mass = _mass;
        _rigidbody.AddForce(force);
        GetComponent<Collider2D>().sharedMaterial = _thrownMaterial;
        gameObject.layer = 11;
    }

    public void PickUp(Transform pickupAnchor) {
        if (_animation != null)
        {
            Destroy(_animation);
          
            Destroy(GetComponent<MeshFilter>());
            Destroy(GetComponent<MeshRenderer>());
        }

        if (_renderer != null)
        {
            _renderer.sortingOrder = 1;
        }

        transform.parent = pickupAnchor;
        transform.localRotation = Quaternion.identity;
        // Physics stays off while carried, so the item follows the anchor without colliding.
        _rigidbody.simulated = false;
    }

    public void SetFlip(bool flipped)
    {
        Vector3 pickupOffset = _pickupOffset;
        if (flipped)
        {
            // Mirrors the vertical offset when flipped; Player.Update calls this every frame.
            pickupOffset.y = -pickupOffset.y;
        }
        transform.localPosition = pickupOffset;
    }

    public void OnTriggerEnter2D(Collider2D collision) {
        var blueprint = collision.GetComponent<Blueprint>();

        if (blueprint != null) {
            blueprint.Build(this);
        }
    }

}
