namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>A hold on the renderer's gate, released on dispose; <see cref="Entered"/> is false when the gate
    /// was not free in time.</summary>
    private readonly struct GateScope : IDisposable
    {
        private readonly object? _gate;

        public GateScope(object gate, bool entered)
        {
            _gate = entered ? gate : null;
            Entered = entered;
        }

        public bool Entered { get; }

        public void Dispose()
        {
            if (_gate is not null) Monitor.Exit(_gate);
        }
    }
}
