/// <summary>
/// Declares one parameterless OnSpawn method that implementing types must provide.
/// </summary>
public interface ISpawnBehavior
{
	void OnSpawn();
}
