/*
 * Starts the Steam client once at launch, pumps its callbacks each frame while the client is
 * valid, and shuts it down when this component is disabled; the object survives scene loads.
 */
using System;
using UnityEngine;
using Steamworks;

public class SteamManager : MonoBehaviour
{
    [Tooltip("AppID for your Demo build")]
    public uint DemoAppId = 0;
    
    [Tooltip("AppID for your Full build")]
    public uint FullAppId = 0;

    /// <summary>
    /// Always resolves to FullAppId, so Init below runs with the full build's id.
    /// </summary>
    public uint CurrentAppId => FullAppId;
    
    void Awake()
    {
        DontDestroyOnLoad(gameObject);

        try
        {
            // Initialize Steam for the current AppId and run callbacks.
            SteamClient.Init(CurrentAppId, true);
            Debug.Log("Steam client successfully initialized");
        }
        catch (Exception e)
        {
            // A failed Init is only logged; Update and OnDisable guard on SteamClient.IsValid
            // instead.
            Debug.LogError("SteamClient.Init failed: " + e.Message);
        }
    }
    
    void Update()
    {
        // Pump the Steam callbacks so events like UserStatsStored flow.
        if (SteamClient.IsValid)
        {
            SteamClient.RunCallbacks();
        }
    }
    
    void OnDisable()
    {
        if (SteamClient.IsValid)
        {
            SteamClient.Shutdown();
        }
    }
}
