using System.Collections;
using UnityEngine;

//Base type for prizes awarded through dialogue
[System.Serializable]
public abstract class Prize
{
    public Sprite icon;
    public DialogueLine awardLine;

    /// <summary>
    /// Runs as a coroutine. The grant and the award line both complete before the coroutine
    /// finishes.
    /// </summary>
    public abstract IEnumerator AwardPrize(DialogueContext dc);
}

//A prize type that gives coins, when it's time to display the prize message, coins will be obtained
[System.Serializable]
public class CoinsPrize: Prize
{
    public int numberCoins=10;

    public override IEnumerator AwardPrize(DialogueContext dc)
    {
        // Coins are granted before the line is shown.
        Singleton.Instance.playerStats.AddCoins(numberCoins);
        Singleton.Instance.uiManager.DisplayCoinsGainedAnimation(numberCoins);

        // Overwrites the authored line on every award, for example "+10" followed by the coin
        // icon.
        awardLine.dialogueLine = string.Format("+{0}{1}!",numberCoins,LanguageManager.coinIcon);
        Task awardLineTask = new Task(awardLine.RunTask(dc), true);

        while (awardLineTask.Running)
            yield return null;
    }
}

//A prize type that gives lives, when it's time to display the prize message, lives will be obtained
[System.Serializable]
public class LivesPrize: Prize
{
    public int numberLives = 1;

    public override IEnumerator AwardPrize(DialogueContext dc)
    {
        // Lives are granted before the line is shown. The authored award line text is used
        // unchanged.
        Singleton.Instance.playerStats.AddLife(numberLives);

        Task awardLineTask = new Task(awardLine.RunTask(dc), true);

        while (awardLineTask.Running)
            yield return null;
    }
}

//A prize type that gives an item to the player.
[System.Serializable]
public class ItemPrize: Prize
{
    public System.Collections.Generic.List<Item> itemPool;

    public override IEnumerator AwardPrize(DialogueContext dc)
    {
        Task awardLineTask = new Task(awardLine.RunTask(dc), true);

        while (awardLineTask.Running)
            yield return null;

        Vector2 itemPosition = Vector2.zero; //The item doesnt need to position stuff
        // The upper bound is exclusive, giving an index from 0 to Count-1. itemPool must not be
        // empty.
        int randomIndex = Random.Range(0,itemPool.Count);
        Item selectedItem = itemPool[randomIndex];

        Item itemToTake = Singleton.Instance.itemManager.GenerateItemWithWrapper(
            selectedItem, itemPosition                                    
        );
        
        ItemSlot itemSlot = DialogueTask.CreateItemSlot(dc);
        Singleton.Instance.itemManager.AddItemToSlot(itemToTake,itemSlot);

        // A single choice button lets the player decline the item.
        dc.dialogueBox.ActivateButtons(1);
        DialogueButton passButton = dc.dialogueBox.choiceButtons[0];
        passButton.buttonPressed = false;
        passButton.SetText(LanguageManager.pass.GetLocalizedString());

        // Waits until the player passes or the item ends up in the inventory.
        while(!passButton.buttonPressed
        && itemToTake != null 
        && !Singleton.Instance.itemManager.GetItemsInInventory().Contains(itemToTake))
            yield return null;

        // An item that was not taken into the inventory is destroyed.
        if (itemToTake != null && !Singleton.Instance.itemManager.GetItemsInInventory().Contains(itemToTake)) 
            itemToTake.DestroyItem(false,false,false,false);

        //No matter if the item was taken in or traded, the slot gets destroyed
        itemSlot.DestroySlot();
        dc.dialogueBox.HideAllChoiceButtons();
    }
}
