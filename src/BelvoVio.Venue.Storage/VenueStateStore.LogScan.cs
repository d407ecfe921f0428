using System.Text;

namespace BelvoVio.Venue.Storage;

public sealed partial class StateCorruptException
{
    public StateCorruptException(string reason, Exception? inner = null) : base(reason, inner) => Reason = reason;
}

internal sealed partial class VenueStateStore
{
    /// <summary>Replays the log over the model its base built. A log older than the base is the leftover of a
    /// compaction that stopped before its new log, whose records the base already holds: it is not adopted (false).
    /// The first record that is not whole (short, failing its header check, or breaking the chain) ends the log and
    /// is cut, unless a plausible record follows it: then committed records sit behind damage, and that is
    /// corruption, not a torn tail.</summary>
    private bool ScanLog(FileStream stream, StateModel model)
    {
        var length = stream.Length;
        stream.Position = 0;
        ReadHeader(stream, LogMagic, out var fileGeneration, out var bound);
        if (fileGeneration < generation) return false;
        if (fileGeneration != generation || !bound.AsSpan().SequenceEqual(baseHash)) throw Corrupt("log-binding");
        var offset = (long)HeaderBytes;
        var link = chain;
        var header = new byte[RecordHeaderBytes];
        while (offset < length)
        {
            var why = Frame(stream, offset, length, header, out var size);
            byte[]? payload = null, next = null;
            if (why is null)
            {
                payload = new byte[size];
                stream.ReadExactly(payload);
                next = Chain(link, payload);
                if (!next.AsSpan().SequenceEqual(header.AsSpan(12))) why = "chain";
            }
            if (why is not null)
            {
                if (!ZeroTail(stream, offset, length) && FrameFollows(stream, offset + 1, length, header)) throw Corrupt("log-" + why);
                Torn(stream, offset, length, why);
                break;
            }
            try
            {
                using var input = new BinaryReader(new MemoryStream(payload!), Encoding.UTF8);
                StateCodec.Apply(input, model, untilEnd: true);
                if (input.BaseStream.Position != size) throw Corrupt("record-trailing-bytes");
            }
            catch (Exception error) when (error is InvalidDataException or EndOfStreamException
                or ArgumentException or FormatException or OverflowException)
            {
                throw Corrupt("record-undecodable", error);
            }
            link = next!;
            offset += RecordHeaderBytes + size;
        }
        logBytes = offset;
        chain = link;
        stream.Position = offset;
        return true;
    }

    /// <summary>Null when a whole record header sits at the offset: its magic, a passing header check and a
    /// payload inside the file; otherwise why not.</summary>
    private static string? Frame(FileStream stream, long offset, long length, byte[] header, out int size)
    {
        size = 0;
        if (length - offset < RecordHeaderBytes) return "short header";
        stream.Position = offset;
        stream.ReadExactly(header);
        if (!header.AsSpan(0, 4).SequenceEqual(RecordMagic)) return "magic";
        size = BitConverter.ToInt32(header, 4);
        if (BitConverter.ToUInt32(header, 8) != HeaderCheck(RecordMagic, size, header.AsSpan(12))) return "header check";
        if (size < 1 || size > MaximumRecordBytes || size > length - offset - RecordHeaderBytes) return "short record";
        return null;
    }

    private static bool FrameFollows(FileStream stream, long from, long length, byte[] header)
    {
        var buffer = new byte[64 * 1024];
        for (var position = from; length - position >= RecordHeaderBytes;)
        {
            stream.Position = position;
            var count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length - position));
            var hit = buffer.AsSpan(0, count).IndexOf(RecordMagic);
            if (hit < 0) { position += Math.Max(1, count - 3); continue; }
            if (Frame(stream, position + hit, length, header, out _) is null) return true;
            position += hit + 1;
        }
        return false;
    }
}
