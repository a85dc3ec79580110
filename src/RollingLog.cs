/*
 * Fixed-size ring buffer: Push overwrites the oldest entry once the buffer is full, and
 * ForEachNewestFirst walks backward from the last write.
 */
using System;

[Serializable]
public sealed class RollingLog<T>
{
    private T[] _buf;
    private int _head;   // next write index
    private int _count;  // number of valid items (<= capacity)

    public int Capacity => _buf.Length;
    public int Count => _count;

    public RollingLog(int capacity)
    {
        // A capacity below 1 is raised to 1 so the modulo in Push never divides by zero.
        if (capacity < 1) capacity = 1;
        _buf = new T[capacity];  
        _head = 0;

        _count = 0;
    }

    public void Clear()
    {
        // Only the indices reset; old items stay in the array but can no longer be reached.
        _head = 0; _count = 0;
    }

    public void Push(in T item)
    {
        _buf[_head] = item;
        // For example, with capacity 3, after four pushes head is 1, count stays 3, and index 0
        // holds the newest item.
        _head = (_head + 1) % _buf.Length;
        if (_count < _buf.Length) _count++;
    }

    /// visitor gets newest->oldest, return false to stop early
    public void ForEachNewestFirst(Func<T, bool> visitor)
    {
        int n = _count;
        if (n == 0) return;

        // Continuing that example, head 1 starts the walk at index 0, then 2, then 1, from newest
        // to oldest.
        int idx = (_head - 1 + _buf.Length) % _buf.Length; // last written
        for (int i = 0; i < n; i++)
        {
            if (!visitor(_buf[idx])) break;
            idx = (idx - 1 + _buf.Length) % _buf.Length;
        }
    }
}
