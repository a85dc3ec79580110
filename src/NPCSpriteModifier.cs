/*
 * Swaps the NPC sprite in each newly loaded scene except CabbageShoot.
 */
using UnityEngine;

public class NPCSpriteModifier : GameModifier
{
    public Sprite newSprite;

    public override void OnSceneLoaded(string scene, GameObject sceneParent)
    {
        if (scene == "CabbageShoot") return; //we wanna ignore the cabbage shoot scene
        ChangeSprite(sceneParent);
    }

    private void ChangeSprite(GameObject sceneParent)
    {
        // Only the first NPCSprite under the scene parent is changed, and a scene without one is
        // left alone.
        NPCSprite npcSprite = sceneParent.GetComponentInChildren<NPCSprite>();
        if (npcSprite != null)
            npcSprite.spriteRenderer.sprite = newSprite;
    }
}
