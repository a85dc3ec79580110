/*
 * Shows the build manager's version string each time this object is enabled.
 */
using UnityEngine;
using TMPro;

public class VersionText : MonoBehaviour
{
    public TMP_Text text;
    
    void OnEnable()
    {
        text.text = Singleton.Instance.buildManager.version;
    }
}
