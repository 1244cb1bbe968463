namespace Selbevex.Services;

/// <summary>What a claimed drag from a wave source would offer where it is dropped.</summary>
public sealed class DraggedItem
{
}
