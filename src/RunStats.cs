/// <summary>
/// Holds one run counter, totalBonks, as a double.
/// </summary>
public class RunStats
{
    public double totalBonks;
}
