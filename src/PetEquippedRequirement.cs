/*
 * Is met when the equipped pet is this exact definition, so a null pet matches having no pet
 * equipped.
 */
using UnityEngine;


public class PetEquippedRequirement : Requirement
{
    public PetDefinition pet;
    public override bool IsRequirementMet()
    {
        if (Singleton.Instance.petManager.currentPet == pet)
            return true;

        return false;
    }

    public override string GetRequirementDescription()
    {
        if (pet == null)
            return "No pet equipped";

        return pet.displayName + " equipped";
    }


}
