/// <summary>
/// Declares one method, OffsetBeat, which takes a float offset.
/// </summary>
public interface IBPM
{
	void OffsetBeat(float offset);
}
