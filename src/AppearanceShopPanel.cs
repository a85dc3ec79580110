using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The appearance shop: offers the skins of a database, leaving out the ones not in the demo when the build is a demo,
/// each on a button (its name, and its cost until owned). Pressing one buys the skin, if its requirements are met
/// and its metacurrency cost can be paid, keeping it in the save as owned, and wears it; an owned skin is just worn.
/// </summary>
public class AppearanceShopPanel : MenuPanel
{
    public List<Skin> skinsOnSale = new List<Skin>();
    public Button skinButtonPrefab;
    public Transform skinButtonParent;

    public void PopulateFromDatabase(SkinDatabase database)
    {
        skinsOnSale.Clear();
        bool demo = Singleton.Instance != null && Singleton.Instance.buildManager != null && Singleton.Instance.buildManager.IsDemoMode();
        foreach (SkinDatabase.SkinInfo info in database.skinInfos)
            if (info != null && info.skin != null && (!demo || info.InDemo)) skinsOnSale.Add(info.skin);

        if (skinButtonPrefab == null || skinButtonParent == null) return;
        foreach (Transform child in skinButtonParent) Destroy(child.gameObject);
        foreach (Skin skin in skinsOnSale)
        {
            Button button = Instantiate(skinButtonPrefab, skinButtonParent);
            button.GetComponentInChildren<TMP_Text>().text = IsOwned(skin) ? skin.displayName : skin.displayName + " " + skin.cost.GetIconAndCostString();
            button.onClick.AddListener(() => BuySkin(skin));
        }
    }

    public bool IsOwned(Skin skin) => skin.unlockedByDefault || Singleton.Instance.saveManager.GetOwnedSkinIDs().Contains(skin.dataName);

    /// <summary>Wears skin, buying it first unless owned; false (and nothing paid) when it can't be bought.</summary>
    public bool BuySkin(Skin skin)
    {
        if (!IsOwned(skin))
        {
            if (!skin.requirements.TrueForAll(r => r == null || r.IsRequirementMet()) || skin.cost == null || !skin.cost.PlayerCanAfford()) return false;
            skin.cost.SubtractPlayerMetacurrency();
            SaveManager save = Singleton.Instance.saveManager;
            save.saveData.ownedSkinIDs.Add(skin.dataName);
            save.SaveToDisk();
        }
        Singleton.Instance.skinManager.EquipSkin(skin);
        return true;
    }
}
