namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// The master NRT lane's view of the mix-ahead ring, as <see cref="ChannelWindowReader"/> is a channel's:
    /// song frames read from the ring relative to an anchor (a song frame and the ring position holding it);
    /// frames the ring no longer or not yet holds read as silence and are counted.
    /// </summary>
    private sealed class MixAheadReader(NaiveSongRenderer renderer) : ITfxSourceReader
    {
        private long _song, _stream;

        /// <summary>Frames asked for since the anchor that the ring could not serve.</summary>
        public long Uncovered { get; private set; }

        public void Anchor(long songFrame, long stream)
        {
            _song = songFrame;
            _stream = stream;
            Uncovered = 0;
        }

        public void Read(long songFrame, int frames, short[] left, short[] right, int offset)
        {
            var (ringL, ringR) = (renderer._aheadL, renderer._aheadR);
            int mask = ringL.Length - 1;
            for (int i = 0; i < frames; i++)
            {
                long stream = _stream + (songFrame + i - _song);
                if (ringL.Length > 0 && stream >= renderer._aheadStart && stream < renderer._aheadEnd)
                {
                    left[offset + i] = ringL[(int)(stream & mask)];
                    right[offset + i] = ringR[(int)(stream & mask)];
                }
                else
                {
                    left[offset + i] = right[offset + i] = 0;
                    Uncovered++;
                }
            }
        }
    }
}
