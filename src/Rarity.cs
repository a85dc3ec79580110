/*
 * Lists four rarity tiers whose implicit values run from Common at 0 to Arcane at 3.
 */
using UnityEngine;

public enum Rarity
{ 
	Common,
	Rare,
	Legendary,
	Arcane
}
