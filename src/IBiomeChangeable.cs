/// <summary>
/// Implementing types accept a Biome value through a single SetBiome method.
/// </summary>
public interface IBiomeChangeable
{
	void SetBiome(Biome biome);
}
