using System;
using System.Collections.Generic;

namespace Selbevex.Services
{
    /// <summary>Session-only secrets for hosts with nothing safe to write to: the browser, and any host that
    /// has not wired a real store. Losing them on reload is the honest alternative to the web host's hard-coded
    /// demo key living in a compiled constant, which is where this abstraction was forced through.</summary>
    public sealed class MemorySecretStore : IServiceSecretStore
    {
        /// <summary>
        /// The composite "service/key" name is compared case-insensitively too, so clearing and
        /// lookups both ignore case in either part.
        /// </summary>
        private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

        public string ProtectionDescription => "Held in memory only — not saved";

        public string? Get(string serviceId, string key)
            => values.TryGetValue(serviceId + "/" + key, out var value) ? value : null;

        public void Set(string serviceId, string key, string? value)
        {
            var name = serviceId + "/" + key;
            // Setting null or empty removes the entry, so Get then returns null rather than an
            // empty string.
            if (string.IsNullOrEmpty(value)) values.Remove(name); else values[name] = value;
        }

        public void ClearService(string serviceId)
        {
            // The trailing '/' in the prefix keeps clearing "abc" from also removing secrets of a
            // service named "abcd". The keys are copied first so removal does not break the
            // enumeration.
            foreach (var key in new List<string>(values.Keys))
                if (key.StartsWith(serviceId + "/", StringComparison.OrdinalIgnoreCase)) values.Remove(key);
        }
    }
}
