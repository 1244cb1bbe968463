using System;

namespace Selbevex.Audio;

/// <summary>
/// The one place the engine reaches for the optional GPU DSP path (#85).
///
/// <para>
/// The host application — not this class — knows about Vulkan: it builds the
/// provider and hands it in via <see cref="Register"/>. Keeping the Vulkan
/// wrapper out of this assembly is deliberate, for two reasons. First, this
/// assembly is headless-pure, so the full engine test suite never depends on
/// GPU hardware it cannot have in CI. Second, while GPU DSP is off, the
/// call-site check never touches a driver.
/// </para>
///
/// <para>
/// The user-facing kill switch has two layers that compose with AND:
/// </para>
/// <list type="bullet">
///   <item><description><b>Build flag</b> — no provider is registered at all, which leaves
///   <see cref="Support"/> reporting "not supported on this build" and every source on the CPU
///   linear path.</description></item>
///   <item><description><b>Runtime slider</b> — <see cref="PreferenceEnabled"/>.</description></item>
/// </list>
/// <para>
/// Every failure mode (a build without the provider, a host whose probe fails, no device,
/// device creation failure) reports through <see cref="Support"/> or <see cref="Log"/> and
/// resolves to "stay on CPU" rather than throwing.
/// </para>
/// </summary>
public static class GpuDsp
{
    private static readonly object Gate = new();

    private static IGpuDspProvider? _provider;
    private static GpuDspSupport?    _support;
    private static bool              _preferenceEnabled;
    private static bool              _loggedFallback;

    /// <summary>
    /// Sink for one-line, human-readable diagnostics (probe results, the first
    /// fallback). Optional — the host wires it to its log when it has one.
    /// </summary>
    public static Action<string>? Log { get; set; }

    /// <summary>
    /// Installs the host's provider and invalidates any cached probe. Pass <c>null</c> to
    /// remove it: the default build is the provider-less one, so an unsupported platform and a
    /// build without the flag are the same state by construction.
    /// </summary>
    public static void Register(IGpuDspProvider? provider)
    {
        lock (Gate)
        {
            _provider = provider;
            _support  = null;   // forces a re-probe on the next read
        }
    }

    /// <summary>Whether a compute-capable adapter can host GPU DSP sources.</summary>
    /// <remarks>
    /// Probed once, then cached. The cache is why flipping <see cref="PreferenceEnabled"/>
    /// needs no re-probe and no Vulkan touch on the caller's thread.
    /// </remarks>
    public static GpuDspSupport Support
    {
        get
        {
            lock (Gate)
            {
                if (_support is { } cached) return cached;

                GpuDspSupport support;
                if (_provider is null)
                {
                    support = GpuDspSupport.No("Not supported on this build");
                }
                else
                {
                    // The probe runs while the lock is held, so concurrent readers wait for the
                    // one probe instead of each starting their own.
                    try { support = _provider.Probe(); }
                    // A probe is never allowed to take the process down: a failing probe
                    // simply means GPU DSP stays off.
                    catch (Exception ex)
                    {
                        support = GpuDspSupport.No("No compute-capable GPU");
                        Log?.Invoke($"GPU DSP: probe failed ({ex.GetType().Name}: {ex.Message}); staying on the CPU path.");
                    }
                }

                // A failed probe is cached like any other result, so the failure is logged once
                // and a broken probe is not retried until Register clears the cache.
                _support = support;
                // The result is logged only on a fresh probe. Later reads return the cached value
                // early and stay silent.
                Log?.Invoke("GPU DSP: " + support);
                return support;
            }
        }
    }

    /// <summary>
    /// The user's toggle. Default OFF. No syscall and no driver call on the caller's thread.
    /// </summary>
    public static bool PreferenceEnabled
    {
        get { lock (Gate) { return _preferenceEnabled; } }
        set { lock (Gate) { _preferenceEnabled = value; } }
    }

    /// <summary>
    /// Whether new sources should route their inserts through GPU DSP right now: the user
    /// wants it AND the platform can run it.
    /// </summary>
    public static bool Enabled => PreferenceEnabled && Support.Supported;

    /// <summary>
    /// Builds the context a new source will own, or returns false — and only ever logs, once —
    /// when the source must stay on the CPU linear path instead.
    /// </summary>
    public static bool TryGetContext(out IGpuDspContext? context)
    {
        context = null;
        // This is checked first, so with the toggle off no lock beyond the flag read is taken and
        // no provider is touched. Support still probes once if nothing has been cached yet.
        if (!Enabled) return false;

        IGpuDspProvider? provider;
        // Copy the provider under the lock and call it outside, so a slow CreateContext never
        // blocks the Support getter, the toggle or Register. If Register swaps the provider
        // mid-call, this source still gets a context from the one it read.
        lock (Gate) provider = _provider;
        // Enabled can still see a cached "supported" that a Register(null) on another thread has
        // since cleared, so the provider is checked again here.
        if (provider is null) return false;

        try
        {
            var created = provider.CreateContext();
            // A null context means "no device" and is a normal fallback, not an error. The source
            // stays on the CPU path just as when creation throws.
            if (created is null)
            {
                LogFallbackOnce("GPU DSP: no device available; using the CPU path.");
                return false;
            }
            context = created;
            return true;
        }
        catch (Exception ex)
        {
            LogFallbackOnce($"GPU DSP: device creation failed ({ex.GetType().Name}: {ex.Message}); using the CPU path.");
            return false;
        }
    }

    private static void LogFallbackOnce(string message)
    {
        // Only the flag is set under the lock. The sink runs outside it, so a Log handler that
        // reads Support or PreferenceEnabled cannot deadlock. The first caller to flip the flag is
        // the only one that logs.
        lock (Gate)
        {
            if (_loggedFallback) return;
            // The flag is never cleared except by ResetForTests. Re-registering a provider does
            // not make a later fallback log again.
            _loggedFallback = true;
        }
        Log?.Invoke(message);
    }

    /// <summary>Test seam: drop the provider, the cached probe and the toggle.</summary>
    public static void ResetForTests()
    {
        lock (Gate)
        {
            _provider          = null;
            _support           = null;
            _preferenceEnabled = false;
            _loggedFallback    = false;
        }
    }
}
