/*
 * Measures a delay from the first Elapsed call, using caller-supplied tick counts and tick
 * frequency, until Reset starts it over.
 */
namespace Selbevex.Core;

public sealed class RevealDelay
{
    readonly double delaySeconds;
    long startedAt;
    bool running;

    public RevealDelay(double delaySeconds)
    {
        this.delaySeconds = delaySeconds;
    }

    public bool Running => running;

    /// <summary>
    /// The first call after construction or Reset stores now as the start. Example: frequency 1000,
    /// delay 0.5 and start 2000 give true from now = 2500. A frequency of zero or less returns
    /// false.
    /// </summary>
    public bool Elapsed(long now, long frequency)
    {
        if (!running)
        {
            running = true;
            startedAt = now;
        }

        if (frequency <= 0)
        {
            return false;
        }

        double seconds = (double)(now - startedAt) / frequency;
        return seconds >= delaySeconds;
    }

    public void Reset()
    {
        running = false;
        startedAt = 0;
    }
}
