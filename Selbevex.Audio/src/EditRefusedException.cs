namespace Selbevex.Audio;

/// <summary>An edit the renderer could not apply because its gate was not free in time.</summary>
public sealed class EditRefusedException(string message) : InvalidOperationException(message);
