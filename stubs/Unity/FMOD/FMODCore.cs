// Stand-in for the FMOD for Unity plugin's core API types (namespace FMOD): RESULT, GUID, VECTOR, ATTRIBUTES_3D.
namespace FMOD
{
    /// <summary>
    /// Only four of FMOD's result codes exist here, and apart from OK their numeric values differ
    /// from FMOD's, so casting to or from int does not match the real enum.
    /// </summary>
    public enum RESULT { OK, ERR_INVALID_HANDLE, ERR_INVALID_PARAM, ERR_EVENT_NOTFOUND }

    // A 128-bit event id; converts to and from System.Guid.
    public struct GUID : System.IEquatable<GUID>
    {
        public int Data1, Data2, Data3, Data4;

        public GUID(System.Guid guid)
        {
            var b = guid.ToByteArray();
            Data1 = System.BitConverter.ToInt32(b, 0); Data2 = System.BitConverter.ToInt32(b, 4);
            Data3 = System.BitConverter.ToInt32(b, 8); Data4 = System.BitConverter.ToInt32(b, 12);
        }

        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;

        public static implicit operator System.Guid(GUID g)
        {
            var b = new byte[16];
            System.BitConverter.GetBytes(g.Data1).CopyTo(b, 0); System.BitConverter.GetBytes(g.Data2).CopyTo(b, 4);
            System.BitConverter.GetBytes(g.Data3).CopyTo(b, 8); System.BitConverter.GetBytes(g.Data4).CopyTo(b, 12);
            return new System.Guid(b);
        }
        public static implicit operator GUID(System.Guid g) => new GUID(g);
        public static bool operator ==(GUID a, GUID b) => a.Equals(b);
        public static bool operator !=(GUID a, GUID b) => !a.Equals(b);
        public bool Equals(GUID o) => Data1 == o.Data1 && Data2 == o.Data2 && Data3 == o.Data3 && Data4 == o.Data4;
        public override bool Equals(object o) => o is GUID g && Equals(g);
        public override int GetHashCode() => System.HashCode.Combine(Data1, Data2, Data3, Data4);
        public override string ToString() => ((System.Guid)this).ToString("B");
    }

    public struct VECTOR { public float x, y, z; }

    public struct ATTRIBUTES_3D { public VECTOR position, velocity, forward, up; }
}
