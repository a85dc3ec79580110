/// <summary>
/// Pairs parameterless StartTwitchFeature and StopTwitchFeature methods that implementing types
/// must provide.
/// </summary>
public interface ITwitchFeature
{
	void StartTwitchFeature();

	void StopTwitchFeature();
}
