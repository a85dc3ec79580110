/*
 * Ties a serialized list of story dialogue triggers to this component's lifetime: each non-null
 * trigger is initialized on enable and removed on disable.
 */
using System.Collections.Generic;
using UnityEngine;

public class StoryManager : MonoBehaviour
{
    [SerializeReference]
    public List<StoryDialogueTrigger> triggers = new List<StoryDialogueTrigger>();
    
    private SaveManager saveManager;
    
    #region Unity Functions

    private void Awake()
    {
        // Taken from the singleton once in Awake, which Unity runs before OnEnable.
        saveManager = Singleton.Instance.saveManager;
    }

    private void OnEnable()
    {
        //Initialize triggers 
        foreach (StoryDialogueTrigger s in triggers)
        {
            s?.InitializeTrigger(this);
        }        
    }

    private void OnDisable()
    {
        foreach (StoryDialogueTrigger s in triggers)
        {
            s?.RemoveTrigger(this);
        }
    }
    
    #endregion
}
