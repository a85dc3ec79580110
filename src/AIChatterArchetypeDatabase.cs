/*
 * Holds the list of archetypes and returns one chosen uniformly at random, or null when the list
 * is null or empty.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenuAttribute(fileName  = "AIChatterArchetypeDatabase", menuName = "Twitch/AI Chatter Archetype Database")]
public class AIChatterArchetypeDatabase : ScriptableObject
{
    public List<AIChatterArchetype> archetypes = new();

    public AIChatterArchetype Pick()
    {
        if (archetypes == null || archetypes.Count == 0) return null;
        return archetypes[Random.Range(0, archetypes.Count)];
    }
}
