/*
 * Implementing types accept BonkParams through Bonk, support Remove, and expose their Unity
 * GameObject.
 */
using UnityEngine;

public interface IBonkable
{
	void Bonk(BonkParams bp);

	void Remove();

	GameObject GetGameObject();
}
