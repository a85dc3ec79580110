// Stand-in for the FMOD for Unity plugin's FMODUnity.EventReference (a serialized event id and its path).
namespace FMODUnity
{
    [System.Serializable]
    public struct EventReference
    {
        public FMOD.GUID Guid;
        public string Path;

        public bool IsNull => Guid.IsNull;
        public override string ToString() => string.IsNullOrEmpty(Path) ? Guid.ToString() : Guid + " (" + Path + ")";
    }
}
