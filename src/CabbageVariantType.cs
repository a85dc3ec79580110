/// <summary>
/// The special kinds a cabbage can be turned into (see Cabbage.SetVariant); None is a plain cabbage.
/// </summary>
public enum CabbageVariantType
{
    None,
    Rainbow
}
