using System.Collections;
using UnityEngine;

/// <summary>
/// Demo ending. With no current pet, only noPetLine plays. Otherwise the pet is shown, the player
/// takes that pet's chaos cabbage perk from an event slot, and the cabbage is saved and announced.
/// </summary>
public class DemoEndDialogueTask : DialogueTask
{

    public DialogueLine noPetLine;
    public DialogueLine petChoosesLine;
    public DialogueLine petChoseLine;
    private Item instantiatedCCPerk;
    private bool perkAdded;

    //localization
    public UnityEngine.Localization.LocalizedString chaosCabbageCollectLoc;
    public UnityEngine.Localization.LocalizedString petPlayingLoc;

    public DialogueSequenceTask postCCAddLine;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        PetDefinition currentPet = Singleton.Instance.petManager.currentPet;
        if (currentPet == null)
        {
            //no pet
            Task noPetTask = new Task(noPetLine.RunTask(dc));
            while (noPetTask.Running) { yield return null; }
            yield break;   // <-- Exit the task completely

        }

        //show pet choosing
        Task petChoosesTask = new Task(petChoosesLine.RunTask(dc));
        while (petChoosesTask.Running) { yield return null; }

        //show what pet we have
        //with localized version
        if (petPlayingLoc != null && !petPlayingLoc.IsEmpty)
        {

            // The line text is replaced only when the localized string is set. Otherwise
            // petChoseLine keeps its authored text.
            petChoseLine.dialogueLine = petPlayingLoc.GetLocalizedString(new { petName = currentPet.GetDisplayName() });
        }

        petChoseLine.overrideSprite = currentPet.itemPrefab.icon;
        petChoseLine.playSFX = true;
        Task petChoseTask = new Task(petChoseLine.RunTask(dc));
        while (petChoseTask.Running) { yield return null; }

        //give the chaos cabbage perk
        //we need to wait until the player has chosen, then we move forward

        ItemManager.ItemPurchasedEvent += ItemPurchasedListener;
        ItemSlot itemSlot = Instantiate(Singleton.Instance.itemManager.itemSlotPrefab, dc.dialogueBox.itemSlotParent);
        itemSlot.transform.localPosition = new Vector3(0f, 0f, 0f);
        itemSlot.isEventSlot = true;

        //lets get the one for the correct type

        /// GRAB THE PROPER CC
        var chaosCabbageToGive = Singleton.Instance.chaosManager.GetChaosCabbageFromPetDef(currentPet);
        Item ccPerk = chaosCabbageToGive.item;

        // Marked purchasable so the player can take it from the slot. The wait below ends only
        // when ItemPurchasedEvent reports this exact instance.
        instantiatedCCPerk = Singleton.Instance.itemManager.GenerateItemWithWrapper(ccPerk, itemSlot.transform.position, itemSlot.transform);
        instantiatedCCPerk.purchasable = true;
        Singleton.Instance.itemManager.AddItemToSlot(instantiatedCCPerk, itemSlot);
        // Reset after subscribing and after the item exists. The loop has no timeout, so the task
        // stays running until this perk is purchased.
        perkAdded = false;


        //wait until perk has been added
        while (!perkAdded)
        {
            yield return null;
        }

        //unsubscribe
        ItemManager.ItemPurchasedEvent -= ItemPurchasedListener;

        //destroy the slot and the item
        itemSlot.DestroySlot();

        //add cabbage to save file
        Singleton.Instance.chaosManager.AddChaosCabbageToSaveFile(chaosCabbageToGive);

        //wait a bit,
        yield return new WaitForSeconds(3f);

        //tell them they got a cabbage now :), our first in fact!

        DialogueLine youCollectedLine = new DialogueLine();

        // Without a localized string, the fallback builds English text from the non-localized
        // displayName.
        if (chaosCabbageCollectLoc != null && !chaosCabbageCollectLoc.IsEmpty)
        {
            youCollectedLine.dialogueLine = chaosCabbageCollectLoc.GetLocalizedString(new { cabbageName = chaosCabbageToGive.displayNameLoc.GetLocalizedString() });
        }
        else
        {
            youCollectedLine.dialogueLine = "You collected the Chaos Cabbage of " + chaosCabbageToGive.displayName + "!";
        }


        Task youCollectedTask = new Task(youCollectedLine.RunTask(dc));
        while (youCollectedTask.Running) { yield return null; }

        //finally, post CC check
        Task postCCAddTask = new Task(postCCAddLine.RunTask(dc));
        while (postCCAddTask.Running) { yield return null; }
    }

    /// <summary>
    /// Reference comparison: purchases of any other item are ignored.
    /// </summary>
    void ItemPurchasedListener(Item item)
    {

        if (item != instantiatedCCPerk)
        {
            return;
        }
        else
        {
            perkAdded = true;
            return;

        }
    }
}
