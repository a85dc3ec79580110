/*
 * On enable, sets this object's SpriteRenderer sprite to the one paired with the run's current
 * biome. With no current biome, or no matching pair, the sprite stays as it was.
 */
using System.Collections.Generic;
using UnityEngine;

public class SetSpriteBasedOnBiome : MonoBehaviour
{
    public List<SpriteBiomePair> spriteBiomePairs;
    [System.Serializable]
    public class SpriteBiomePair
    {
        public Biome biome;
        public Sprite sprite;
    }
    private void OnEnable()
    {
        if (Singleton.Instance.runManager.currentBiome == null)
        {
            return;
        }
        var sr = GetComponent<SpriteRenderer>();
        // The loop has no break, so if several pairs match, the last one wins.
        for (int i = 0; i < spriteBiomePairs.Count; i++)
        {
            if (spriteBiomePairs[i].biome == Singleton.Instance.runManager.currentBiome)
            {
                sr.sprite = spriteBiomePairs[i].sprite;
            }
        }
        
    }
}
