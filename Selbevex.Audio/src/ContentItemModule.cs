using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>content.item</c>: an imported content item (a sound font, a sample) as a value other modules
/// read: its content handle from the song's <see cref="IContentSource"/>, 0 when unresolved.
/// </summary>
public static class ContentItemModule
{
    public const string TypeId = "content.item";

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports =
        [
            new PortDescriptor { Id = "out", Name = "Content", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = int.MaxValue, Kind = PortKind.Content },
        ],
    };

    public static int Handle(ModuleInstance item, IContentSource? content) =>
        content is not null && item.ContentItemId is { } id ? content.HandleOf(id) : 0;
}
