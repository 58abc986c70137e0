/*
 * On Start, lays _maxTiles random ground tiles end to end from _groundAnchor along the object's
 * rotated left, then places obstacles from _obstacleAnchor until their x passes the ground's end.
 * Obstacles come from groups in turn: each group's prefabs are shuffled and drawn without repeats,
 * the group is reshuffled until used _repetitions times, and then the next group follows, wrapping
 * around. RandomFrom is public and also used by Blueprint.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class ShuffleList
{
    public GameObject[] _obstacles;
    public int _repetitions = 1;
    public float _minObstacleDistance = 3;
    public float _maxObstacleDistance = 8;
}

public class LevelGenerator : MonoBehaviour
{
    [SerializeField] GameObject[] _groundTiles;
    [SerializeField] private Transform _groundAnchor;
    [SerializeField] private ShuffleList[] _obstacles;
    [SerializeField] private Transform _obstacleAnchor;
    [SerializeField] private int _maxTiles = 100;


    // Start is called before the first frame update
    void Start()
    {
        var orientation = transform.rotation * Vector3.left;
        var groundPosition = _groundAnchor.position;

        for (int i = 0; i < _maxTiles; i++)
        {
            var groundTile = Instantiate(RandomFrom(_groundTiles), groundPosition, transform.rotation);
            var groundRenderer = groundTile.GetComponent<SpriteRenderer>();
            // Tile width in world units is sprite pixel width times x scale over pixels per unit;
            // 256 px at scale 1 and 128 px per unit advances 2 units.
            groundPosition += orientation * groundRenderer.sprite.rect.width * groundTile.transform.localScale.x / groundRenderer.sprite.pixelsPerUnit;
        }

        var position = _obstacleAnchor.position;

        var index = 0;
        var repetitions = 0;
        var shuffledObstacles = new List<GameObject>();
        // Compares x only, so it stops once an obstacle lands at or beyond the last ground
        // position's x.
        while (position.x > groundPosition.x)
        {
            if (shuffledObstacles.Count == 0)
            {
                // Checked only when the shuffled set is empty, so a group's whole set is placed
                // before it can be left.
                if (repetitions >= _obstacles[index]._repetitions)
                {
                    index = (index + 1) % _obstacles.Length;
                    repetitions = 0;
                }
                // ToList hands Shuffle a copy, since Shuffle empties the list it is given.
                shuffledObstacles = Shuffle(_obstacles[index]._obstacles.ToList());
                repetitions += 1;
            }
            position += orientation * Random.Range(_obstacles[index]._minObstacleDistance, _obstacles[index]._maxObstacleDistance);
            var newObstacle = Instantiate(shuffledObstacles[0], position, transform.rotation);
            // Keeps the prefab's name instead of Unity's "(Clone)" suffix, so name comparisons
            // such as the one in Blueprint.Build see the prefab name.
            newObstacle.name = shuffledObstacles[0].name;
            shuffledObstacles.RemoveAt(0);
        }
    }

    // Update is called once per frame
    void Update()
    {

    }

    public static T RandomFrom<T>(IList<T> list)
    {
        // The int overload excludes Count, so any index is valid; an empty list throws.
        return list[Random.Range(0, list.Count)];
    }

    private List<T> Shuffle<T>(List<T> objects)
    {
        var shuffledObjects = new List<T>();
        // Picks and removes a random element until none remain, leaving the input list empty.
        while (objects.Any())
        {
            var randomObject = RandomFrom(objects);
            objects.Remove(randomObject);
            shuffledObjects.Add(randomObject);
        }
        return shuffledObjects;
    }
}
