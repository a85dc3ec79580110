using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Makes the scene this object is in the active scene as it starts, so a scene loaded additively becomes the one new
/// objects go to. It runs in Start: during Awake a scene that is loading is not loaded yet and can't be made active.
/// </summary>
public class SetActiveSceneOnAwake : MonoBehaviour
{
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        SceneManager.SetActiveScene(gameObject.scene);
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
