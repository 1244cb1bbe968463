namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>
/// The timing half of <c>central/buddies.html</c>'s <c>schedulePulse</c> and
/// <c>pushPulse</c>: 20s while the window has focus, 60s behind, and a doubling 5-minute
/// ceiling when the worker stops answering.
/// </summary>
public sealed class PulseSchedule
{
	public static readonly TimeSpan Focused = TimeSpan.FromSeconds( 20 );
	public static readonly TimeSpan Background = TimeSpan.FromSeconds( 60 );
	public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes( 5 );

	private DateTime? next;

	public int Failures { get; private set; }
	public DateTime? Next => next;

	/// <summary>
	/// The clean interval: <c>PULSE_INTERVAL.focused : PULSE_INTERVAL.background</c>.
	/// </summary>
	public static TimeSpan Interval( bool focused ) => focused ? Focused : Background;

	/// <summary>
	/// <c>pushPulse</c>'s backoff: double the interval once per failure, and stop doubling as
	/// soon as it reaches the ceiling. Capped, not compounding — two hundred failures do not
	/// overflow this.
	/// </summary>
	public static TimeSpan Backoff( int failures, bool focused )
	{
		var wait = Interval( focused );
		// Stops as soon as wait reaches the ceiling, so the doubling never runs long enough to
		// overflow. Focused: 1 failure 40s, 2 80s, 3 160s, 4 320s capped to 300s.
		for (var i = 0; i < failures && wait < MaxBackoff; i++)
			wait += wait;

		// Clamps the last doubling, which can overshoot, e.g. 320s down to 300s.
		return wait < MaxBackoff ? wait : MaxBackoff;
	}

	/// <summary>
	/// Never scheduled, or just reset, counts as due immediately.
	/// </summary>
	public bool IsDue( DateTime now ) => next is null || now >= next.Value;

	/// <summary>A sync landed: clear the strike count and wait the clean interval.</summary>
	public void Succeeded( DateTime now, bool focused )
	{
		Failures = 0;
		next = now + Interval( focused );
	}

	/// <summary>A sync failed: strike it and wait the backoff.</summary>
	public void Failed( DateTime now, bool focused )
	{
		Failures++;
		// The first failure already doubles: focused waits 40s, background 120s.
		next = now + Backoff( Failures, focused );
	}

	/// <summary>
	/// A focus change moved the clean interval under a pending timer. Pull the timer in to
	/// the new interval, never out — <c>schedulePulse</c> does the same and leaves a timer
	/// that would fire sooner alone. Does nothing while backing off: a strike wins.
	/// </summary>
	public void Retarget( DateTime now, bool focused )
	{
		// Only moves a timer earlier; a later pending one is pulled in to now plus the new
		// interval.
		if (Failures == 0 && next is { } pending && pending > now + Interval( focused ))
			next = now + Interval( focused );
	}

	public void Reset()
	{
		// Leaves no timer, so the next IsDue is true.
		Failures = 0;
		next = null;
	}
}
