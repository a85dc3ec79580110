/*
 * Reports the requirement as met whenever the pet manager holds a current pet, whichever pet it
 * is.
 */
using UnityEngine;


public class AnyPetEquippedRequirement : Requirement
{
    public override bool IsRequirementMet()
    {
        if (Singleton.Instance.petManager.currentPet != null)
            return true;

        return false;
    }

    public override string GetRequirementDescription()
    {
        return "Any pet equipped";
    }


}
