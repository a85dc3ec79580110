/*
 * When a scene loads, finds the object tagged SceneBG and swaps its SpriteRenderer's sprite for
 * newSprite, doing nothing if either is missing.
 */
using UnityEngine;

public class BGSpriteModifier : GameModifier
{
    public Sprite newSprite;

    public override void OnSceneLoaded(string scene, GameObject sceneParent)
    {
        base.OnSceneLoaded(scene, sceneParent);

        ChangeSprite(sceneParent);

    }

    private void ChangeSprite(GameObject sceneParent)
    {
        GameObject sceneBG = GameObject.FindGameObjectWithTag("SceneBG");

        if (sceneBG == null) return;

        SpriteRenderer sr = sceneBG.GetComponent<SpriteRenderer>();

        if (sr == null) return;

        sr.sprite = newSprite;

    }
}
