using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Runs <c>gen.soundfont</c>: finds the component's font (its <see cref="ModuleInstance.SoundFontId"/> among
/// the song's fonts, then the built-in ones; else the content handle on <c>font</c>) and plays it through
/// <see cref="SoundFontState"/>. With heavy loads deferred a font not yet in memory is asked for in the
/// background and the voice stays silent until it arrives.
/// </summary>
internal sealed class SoundFontNode(ModuleInstance i, GraphContext ctx) : GraphNodes.Node(i, SoundFontModule.Descriptor)
{
    private readonly SoundFontState _state = new(ctx.SampleRate);
    private SoundFontFile? _font;
    private int _handle;

    public override void Render(GraphContext ctx, int n)
    {
        _font ??= Find(ctx.Services);
        _state.Render(_font, C(P("pitch")), On(P("gate")), C(P("trigger")), C(P("velocity")), C(P("tone")), C(P("tune")),
            (int)MathF.Round(C(P("preset"))), n, OL, OR);
    }

    public override void Reset() => _state.Reset();

    private SoundFontFile? Find(GraphServices? services)
    {
        var defer = services?.DeferHeavyLoads == true;
        if (Instance?.SoundFontId is { } id)
        {
            var song = services?.SoundFonts;
            var font = defer ? song?.TryResolveLoaded(id) ?? BuiltInSoundFonts.TryGetLoaded(id) : song?.Resolve(id) ?? BuiltInSoundFonts.Resolve(id);
            if (font is null && defer)
            {
                if (id == BuiltInSoundFonts.YdpGrandPianoId) BuiltInSoundFonts.PreloadInBackground();
                else if (song is not null) BackgroundLoads.Request(new BackgroundLoads.Key(song, id, 0L), () => song.Resolve(id) is not null);
            }
            return font;
        }
        // A content handle is read once per voice; a font that does not parse leaves the voice silent.
        var handle = (int)MathF.Round(C(P("font")));
        if (handle <= 0 || handle == _handle || services?.Content is not { } content) return null;
        _handle = handle;
        var bytes = content.Bytes(handle);
        try
        {
            return bytes.Length == 0 ? null : SoundFontFile.Parse(EzsfContainer.IsEzsf(bytes) ? EzsfContainer.DecodeToSf2(bytes) : bytes);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
}
