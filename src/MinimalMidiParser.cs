/*
 * Reads a Standard MIDI File from a byte array and returns its notes with start and end times in
 * seconds, using one fixed tempo given by the caller. Parse reads the header, then walks each
 * track's events in order and keeps a per-track map of sounding notes. ReadVarLen decodes delta
 * times and lengths, and the swap helpers turn the file's big-endian fields into native integers.
 * Events other than note on and note off are read past without producing output.
 */
using System.Collections.Generic;
using System.IO;

public static class MinimalMidiParser
{
    public struct MidiNote
    {
        public int noteNumber;
        public float startSec;
        public float endSec;
    }

    /// <summary>
    /// Tempo meta events are skipped, so every tick converts at the given bpm. Notes are added when
    /// they end, so within a track the list is ordered by end time, not start time, and tracks
    /// follow one another. A note still sounding when its track ends is dropped.
    /// </summary>
    public static List<MidiNote> Parse(byte[] bytes, float bpm)
    {
        var notes = new List<MidiNote>();

        using (var ms = new MemoryStream(bytes))
        using (var br = new BinaryReader(ms))
        {
            string headerChunk = new string(br.ReadChars(4));
            if (headerChunk != "MThd") return notes;
            // BinaryReader reads little-endian, but MIDI stores big-endian, so the bytes 00 00 00
            // 06 read as 0x06000000 and Swap32 turns them back into 6.
            int headerLength = Swap32(br.ReadInt32());
            var format = Swap16(br.ReadInt16());
            int trackCount = Swap16(br.ReadInt16());
            var division = Swap16(br.ReadInt16());

            // Skips any header bytes beyond the six read above, so the stream lands on the first
            // track chunk.
            if (headerLength > 6)
                br.ReadBytes(headerLength - 6);

            int tpq = division;
            // Division is taken as ticks per quarter note. At 120 bpm and 480 ticks, 60 / 120 /
            // 480 gives about 0.00104 s per tick, so tick 960 maps to 1.0 s.
            double secondsPerTick = 60.0 / bpm / tpq;

            for (int t = 0; t < trackCount; t++)
            {
                string trkChunk = new string(br.ReadChars(4));
                int trkLen = Swap32(br.ReadInt32());
                // The end is measured from just after the length field, and the event loop stops
                // there. Tick count, running status and pending notes start fresh for each track.
                long end = br.BaseStream.Position + trkLen;

                int tick = 0;
                byte running = 0;
                var pendingStarts = new Dictionary<int, Pending>();

                while (br.BaseStream.Position < end)
                {
                    int delta = ReadVarLen(br);
                    tick += delta;

                    // Peeks without consuming. A set top bit means a new status byte; otherwise
                    // the byte is data and the previous status is reused (running status).
                    int maybeStatus = br.PeekChar();
                    if (maybeStatus < 0) break;

                    if ((maybeStatus & 0x80) != 0)
                        running = br.ReadByte();

                    byte status = running;
                    if (status == 0xFF)
                    {
                        byte meta = br.ReadByte();
                        int mlen = ReadVarLen(br);
                        br.ReadBytes(mlen);
                        continue;
                    }

                    if (status == 0xF0 || status == 0xF7)
                    {
                        int slen = ReadVarLen(br);
                        br.ReadBytes(slen);
                        continue;
                    }

                    int hi = status & 0xF0;
                    if (hi == 0x90 || hi == 0x80)
                    {
                        int data1 = br.ReadByte();
                        int data2 = br.ReadByte();

                        // A note on with velocity 0 counts as a note off. Pending starts are keyed
                        // by note number only, so a second note on for the same pitch, on any
                        // channel, replaces the earlier start.
                        if (hi == 0x90 && data2 > 0)
                        {
                            pendingStarts[data1] = new Pending { note = data1, startTick = tick };
                        }
                        else
                        {
                            if (pendingStarts.TryGetValue(data1, out var p))
                            {
                                notes.Add(new MidiNote
                                {
                                    noteNumber = data1,
                                    startSec = (float)(p.startTick * secondsPerTick),
                                    endSec   = (float)(tick        * secondsPerTick)
                                });
                                pendingStarts.Remove(data1);
                            }
                        }
                    }
                    else
                    {
                        // Program change and channel pressure carry one data byte, and every other
                        // channel message reaching this branch carries two.
                        int toSkip = (hi == 0xC0 || hi == 0xD0) ? 1 : 2;
                        br.ReadBytes(toSkip);
                    }
                }
            }

            return notes;
        }
    }

    /// <summary>
    /// Decodes a variable-length quantity. Each byte adds seven bits, and a set high bit means more
    /// bytes follow: 0x81 0x00 gives 1, then (1 &lt;&lt; 7) | 0 = 128.
    /// </summary>
    private static int ReadVarLen(BinaryReader br)
    {
        int value = 0;
        byte b;
        do
        {
            b = br.ReadByte();
            value = (value << 7) | (b & 0x7F);
        } while ((b & 0x80) != 0);
        return value;
    }

    private static short Swap16(short v) => (short)((v & 0xFF) << 8 | (v >> 8 & 0xFF));
    private static int Swap32(int v) => (v & 0xFF) << 24 | (v & 0xFF00) << 8 | (v >> 8 & 0xFF00) | (v >> 24 & 0xFF);

    private struct Pending
    {
        public int note;
        public int startTick;
    }
}
