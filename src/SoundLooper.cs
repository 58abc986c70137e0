using UnityEngine;
using Spine.Unity;
using UnityEngine.SceneManagement;

public class SoundLooper : MonoBehaviour
{
    private AudioClip _clip;
    private static SoundLooper _instance;

    // Start is called before the first frame update
    void Start()
    {
        // A copy arriving with a reloaded scene destroys itself, so only the first instance
        // persists across loads.
        if (_instance != null)
        {
              Destroy(this.gameObject);
        }
        else
        {
            _instance = this;
            DontDestroyOnLoad(this.gameObject);
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Build index 0 is the first scene in the build settings.
            SceneManager.LoadScene(0);
        }
    }
}
