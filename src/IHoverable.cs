/*
 * Implementing types supply title, description, type, rarity, trigger and value strings plus a
 * Sprite image, and the title, description and type getters take an optional HoverableModifier
 * that defaults to null.
 */
using UnityEngine;

public interface IHoverable
{
	string GetTitleText(HoverableModifier hoverableModifier = null);

	string GetDescriptionText(HoverableModifier hoverableModifier = null);

	string GetTypeText(HoverableModifier hoverableModifier = null);

	string GetRarityText();

	string GetTriggerText();

	Sprite GetImage();

	string GetValueText();
}
