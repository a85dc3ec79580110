/*
 * Unfreezes random frozen item slots when the cabbage on this object is bonked or is one of the
 * two cabbages in a merge. The handlers listen to static cabbage events and act only when the
 * event names this object's own cabbage. With ballOnly set, bonks not treated as ball hits are
 * ignored.
 */
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

[RequireComponent(typeof(Cabbage))]
public class UnfreezeSlotOnCabbageBonked : MonoBehaviour
{
    private Cabbage _cabbage;
    public bool ballOnly = false;

    private int numberSlotsToUnfreeze = 1;

    void OnEnable()
    {
	    // The events are static and fire for every cabbage, so this reference is what filters
	    // them.
	    _cabbage = GetComponent<Cabbage>();
	    Cabbage.CabbageBonkedEvent += HandleBonk;
	    Cabbage.CabbageMergedEventPreDestroy += HandleMerge;
    }

    void OnDisable()
    {
	    Cabbage.CabbageBonkedEvent -= HandleBonk;
	    Cabbage.CabbageMergedEventPreDestroy -= HandleMerge;

    }
    
    private void HandleBonk(BonkParams bp)
    {
	    if(ballOnly && !bp.treatAsBall) return;
	    if (bp.bonkedCabbage == _cabbage){ UnfreezeSlot();}
    }
    private void HandleMerge(Cabbage.CabbageMergedParams mergeParams)
    {
	    if (mergeParams.oldCabbageA == _cabbage || mergeParams.oldCabbageB == _cabbage)
	    {
		    UnfreezeSlot();
	    }
    }

    private void UnfreezeSlot()
    {
	    var frozenSlots = Singleton.Instance.itemManager.itemSlots.Where(s => s.isFrozen).ToList();
	    // Picks up to numberSlotsToUnfreeze distinct slots; removing each pick prevents repeats,
	    // and with no frozen slots the loop does nothing.
	    for (int i = 0, n = Mathf.Min(numberSlotsToUnfreeze, frozenSlots.Count); i < n; i++)
	    {
		    int idx = Random.Range(0, frozenSlots.Count);
		    frozenSlots[idx].UnFreezeSlot(true);
		    frozenSlots.RemoveAt(idx);
	    }
    }
}
