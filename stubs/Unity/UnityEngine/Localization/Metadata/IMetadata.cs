// Stand-in for Unity Localization's UnityEngine.Localization.Metadata namespace (src imports it; only the marker interface is held).
namespace UnityEngine.Localization.Metadata
{
    /// <summary>Marks data that can be attached to locales, tables and entries.</summary>
    public interface IMetadata { }
}
