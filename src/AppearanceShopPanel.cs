using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The appearance shop: offers the skins of a database, leaving out the ones not in the demo when the build is a demo.
/// </summary>
public class AppearanceShopPanel : MenuPanel
{
    public List<Skin> skinsOnSale = new List<Skin>();

    public void PopulateFromDatabase(SkinDatabase database)
    {
        skinsOnSale.Clear();
        bool demo = Singleton.Instance != null && Singleton.Instance.buildManager != null && Singleton.Instance.buildManager.IsDemoMode();
        foreach (SkinDatabase.SkinInfo info in database.skinInfos)
            if (info != null && info.skin != null && (!demo || info.InDemo)) skinsOnSale.Add(info.skin);
    }
}
