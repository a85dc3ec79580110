/// <summary>
/// Pairs AssignBall, which takes a Ball, with a parameterless UnAssignBall.
/// </summary>
public interface IBallAssign
{
	void AssignBall(Ball b);

	void UnAssignBall();
}
