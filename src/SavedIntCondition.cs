/*
 * Dialogue condition that compares a saved integer against compareTo using the chosen comparison.
 * A missing variable makes the condition false.
 */
using UnityEngine;

public class SavedIntCondition : DialogueCondition
{
    [Header("Saved Int")]
    public SavedIntVariable variable;
    
    [Header("Comparison")]
    public ComparisonType comparison = ComparisonType.EqualTo;

    public int compareTo;

    public enum ComparisonType
    {
        GreaterThan,
        LessThan,
        EqualTo,
    }

    public override bool IsConditionMet()
    {

        if (variable == null)
            return false;

        int val = variable.GetValue();

        switch (comparison)

        {
            case ComparisonType.GreaterThan:
                return val > compareTo;

            case ComparisonType.LessThan:
                return val < compareTo;


            
            case ComparisonType.EqualTo:
                return val == compareTo;
        }

        // Reached only when comparison holds a value outside the three enum members, such as an
        // int cast to the enum.
        return false;
    }
}
