/*
 * Editor-creatable asset holding the list of every pet definition.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(
    fileName="PetDatabase", 
    menuName="Pets/PetDatabase"
)]
public class PetDatabase : ScriptableObject
{
    public List<PetDefinition> allPets;
}
