/*
 * Gives the integer saved in SaveManager under dataName, or defaultValue when there is no save
 * manager or no key. SetValue raises the static ValueChanged event with the old and new value, but
 * only when the value changes. Add reads the value, then writes the sum back.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "SavedIntVariable", menuName = "Saving/Saved Int Variable")]
public class SavedIntVariable : ScriptableObject
{
	[Tooltip("Unique key used in SaveManager.SaveData.intVariables.")]
	public string dataName;

	[Tooltip("Default value if nothing is saved yet.")]
	public int defaultValue;

	public static event Action<SavedIntVariable, int, int> ValueChanged;

	public int GetValue()
	{
		SaveManager saveManager = Singleton.Instance?.saveManager;
		if (saveManager == null || string.IsNullOrEmpty(dataName))
		{
			return defaultValue;
		}
		return saveManager.GetSavedInt(dataName, defaultValue);
	}

	public void SetValue(int newValue)
	{
		SaveManager saveManager = Singleton.Instance?.saveManager;
		// Without a save manager or key, nothing is written and no event is raised.
		if (!(saveManager == null) && !string.IsNullOrEmpty(dataName))
		{
			// The old value is read before the write so the event can report it.
			int value = GetValue();
			saveManager.SetSavedInt(dataName, newValue);
			if (value != newValue)
			{
				SavedIntVariable.ValueChanged?.Invoke(this, value, newValue);
			}
		}
	}

	public void Add(int delta)
	{
		// Without a save manager this adds to defaultValue, and SetValue then discards the result.
		int value = GetValue();
		SetValue(value + delta);
	}
}
