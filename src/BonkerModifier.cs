/*
 * Applies bonk value, bonks per second, kill count and sprite overrides to every Bonker under a
 * spawned object, inactive children included. The bonk value comes either from a difficulty-based
 * value or from bonkValueSet. Either source can be forced negative and scaled by the player's
 * weapon power multiplier. Bonks per second is scaled by the same multiplier when
 * multiplyByWeaponPower is set.
 */
using System;
using UnityEngine;

[System.Serializable]
public class BonkerModifier : SpawnedObjectModifier
{
    /// <summary>
    /// A negative value leaves the bonk value alone unless useDifficultyAmount is set.
    /// </summary>
    [SmartValueInclude]
    public double bonkValueSet = -1d;
    [SmartValueInclude]
    public double bonksPerSecondSet = -1;
    public int bonksBeforeKillSet = -1;
    public Sprite spriteOverride;
    public bool negativeBonk;
    public bool useDifficultyAmount;
    public bool multiplyByWeaponPower;
    public DifficultyDouble bonkValueDifficultySet;

    public override void ApplyModifier(GameObject go)
    {
        // Passing true includes Bonkers on inactive children.
        Bonker[] bonkerArray = go.GetComponentsInChildren<Bonker>(true);
        if (bonkerArray.Length <= 0) return;
        foreach (Bonker bonker in bonkerArray)
        {
            if (spriteOverride != null)
            {
                bonker.SetSprite(spriteOverride);
            }

            double newBV = 0;
            // The difficulty value takes precedence: when it is used, bonkValueSet is ignored
            // entirely.
            if (useDifficultyAmount)
            {
                if (negativeBonk)
                {
                    // Math.Abs makes the result negative whatever the source's sign, so 5 and -5
                    // both become -5 before weapon power scales it.
                    newBV = -Math.Abs(bonkValueDifficultySet.GetDouble());
                    if (multiplyByWeaponPower)
                        newBV *= Singleton.Instance.playerStats.GetWeaponPowerMult();
                    bonker.SetBonkValue(newBV);
                }
                else
                {
                    newBV = bonkValueDifficultySet.GetDouble();
                    if (multiplyByWeaponPower)
                        newBV *= Singleton.Instance.playerStats.GetWeaponPowerMult();
                    bonker.SetBonkValue(newBV);
                }
            }
            else if (bonkValueSet >= 0d)
            {
                // This branch is reached only for a bonkValueSet of zero or more, and zero still
                // sets a bonk value of zero.
                if (negativeBonk)
                {
                    newBV = -Math.Abs(bonkValueSet);
                    if (multiplyByWeaponPower)
                        newBV *= Singleton.Instance.playerStats.GetWeaponPowerMult();
                    bonker.SetBonkValue(newBV);
                }
                else
                {
                    newBV = bonkValueSet;
                    if (multiplyByWeaponPower)
                        newBV *= Singleton.Instance.playerStats.GetWeaponPowerMult();
                    bonker.SetBonkValue(newBV);
                }
            }

            // E.g. 2 bonks per second with a weapon power multiplier of 1.5 sets 3.
            if (bonksPerSecondSet >= 0d)
            {
                if (multiplyByWeaponPower)
                    bonker.SetBonksPerSecond(bonksPerSecondSet * Singleton.Instance.playerStats.GetWeaponPowerMult());
                else
                    bonker.SetBonksPerSecond(bonksPerSecondSet);
            }

            // Zero is accepted as an override; only negatives are skipped.
            if (bonksBeforeKillSet >= 0)
            {
                bonker.bonksBeforeKill = bonksBeforeKillSet;
            }
        }
    }
}
