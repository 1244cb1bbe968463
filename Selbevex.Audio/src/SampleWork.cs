namespace Selbevex.Audio;

/// <summary>How a bar's sample voices reach a channel's work buffers: not at all, copied over them, or added in.</summary>
internal enum SampleWork { None, Copy, Add }
