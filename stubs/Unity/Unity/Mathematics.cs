// Stand-in for Unity's Unity.Mathematics package: int2, the only type the game uses (a pair of ints).
namespace Unity.Mathematics
{
    [System.Serializable]
    public struct int2 : System.IEquatable<int2>
    {
        public int x, y;
        public bool Equals(int2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is int2 v && Equals(v);
        public override int GetHashCode() => System.HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
    }
}
