/// <summary>
/// Declares a single parameterless Kill method for implementing types to define.
/// </summary>
public interface IKillable
{
	void Kill();
}
