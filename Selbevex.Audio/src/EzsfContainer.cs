using System.Buffers.Binary;
using System.Text;
using Selbevex.Audio.WavPack;

namespace Selbevex.Audio;

/// <summary>
/// The packs' compressed SoundFont (<c>.ezsf</c>): the magic <c>EZSF</c>, then a SoundFont 2 RIFF
/// form whose sample chunk (<c>smpl</c>) holds a mono WavPack stream of its 16-bit samples instead of
/// the samples themselves. Decoding puts the samples back, giving a plain SoundFont 2 file.
/// </summary>
public static class EzsfContainer
{
    public static ReadOnlySpan<byte> Magic => "EZSF"u8;

    public static bool IsEzsf(byte[] data) => data is { Length: >= 16 } && data.AsSpan(0, 4).SequenceEqual(Magic);

    /// <summary>The SoundFont 2 file; <see cref="InvalidDataException"/> when the container is damaged.</summary>
    public static byte[] DecodeToSf2(byte[] data)
    {
        if (!IsEzsf(data)) throw new InvalidDataException("Not an EZSF container.");
        var form = data.AsSpan(4);
        if (form.Length < 12 || Encoding.ASCII.GetString(form[..4]) != "RIFF" || Encoding.ASCII.GetString(form.Slice(8, 4)) != "sfbk")
            throw new InvalidDataException("An EZSF container holds no SoundFont form.");
        using var output = new MemoryStream();
        output.Write("RIFF\0\0\0\0sfbk"u8);
        Copy(form, 12, form.Length, output);
        var bytes = output.ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)(bytes.Length - 8));
        return bytes;
    }

    /// <summary>Copies the chunks in from..to, decoding the sample chunk and re-sizing the lists around it.</summary>
    private static void Copy(ReadOnlySpan<byte> form, int from, int to, MemoryStream output)
    {
        while (from + 8 <= to)
        {
            var id = Encoding.ASCII.GetString(form.Slice(from, 4));
            var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(form.Slice(from + 4, 4));
            if (size < 0 || from + 8L + size > to) throw new InvalidDataException("An EZSF chunk runs past its container.");
            var start = output.Position;
            output.Write(form.Slice(from, 4));
            output.Write(stackalloc byte[4]);
            if (id == "LIST")
            {
                output.Write(form.Slice(from + 8, 4));
                Copy(form, from + 12, from + 8 + size, output);
            }
            else if (id == "smpl") output.Write(Samples(form.Slice(from + 8, size).ToArray()));
            else output.Write(form.Slice(from + 8, size));
            var written = (int)(output.Position - start - 8);
            var end = output.Position;
            output.Position = start + 4;
            output.Write(BitConverter.GetBytes((uint)written));
            output.Position = end;
            if ((written & 1) != 0) output.WriteByte(0);
            from += 8 + size + (size & 1);
        }
    }

    private static byte[] Samples(byte[] stream)
    {
        try
        {
            var decoder = new WavPackDecoder(stream);
            var pcm = new byte[decoder.SampleCount * decoder.Channels * 2];
            decoder.GetSamples(pcm, 0, decoder.SampleCount);
            return pcm;
        }
        catch (Exception e) when (e is not InvalidDataException)
        {
            throw new InvalidDataException("An EZSF sample stream does not decode.", e);
        }
    }
}
