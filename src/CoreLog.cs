using System.Diagnostics;

namespace MelsaNex.ModCore;

/// <summary>Logs under the platform's own name, so its lines are not mistaken for any one mod's.</summary>
internal static class CoreLog
{
    /// <summary>
    /// With no log yet, the message is dropped.
    /// </summary>
    public static void Info(string message) => Plugin.Log?.LogInfo("[modcore] " + message);
    public static void Warn(string message) => Plugin.Log?.LogWarning("[modcore] " + message);
    public static void Error(string message) => Plugin.Log?.LogError("[modcore] " + message);

    /// <summary>High-frequency chatter, gated on <c>LogLobbyEvents</c>.</summary>
    public static void Trace(string message)
    {
        // Off when the setting is missing.
        if (Plugin.LogLobbyEvents != null && Plugin.LogLobbyEvents.Value) Info(message);
    }

    /// <summary>A delegate's declaring type and method, for naming a handler in a log line.</summary>
    public static string NameOf(Delegate d) =>
        d?.Method == null ? "?" : d.Method.DeclaringType?.Name + "." + d.Method.Name;

    private static readonly HashSet<string> Seen = [];

    /// <summary>Warns once per process for <paramref name="key"/>, however often the state is rediscovered.</summary>
    public static void Once(string key, string message)
    {
        // Add returns false for a key already seen, so a repeat is silent.
        if (Seen.Add(key)) Warn(message);
    }

    /// <summary>A scope that measures its body and warns when it took 15 ms or more.</summary>
    public static SlowScope Slow(string what) => new(what);

    /// <summary>
    /// Warns only when disposed, so it is meant for a using statement.
    /// </summary>
    public readonly struct SlowScope : IDisposable
    {
        private readonly string _what;
        private readonly long _start;

        internal SlowScope(string what)
        {
            _what = what;
            _start = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            // Timestamp ticks to milliseconds, e.g. 150,000 ticks at a Frequency of 10,000,000
            // gives 15 ms.
            var ms = (Stopwatch.GetTimestamp() - _start) * 1000.0 / Stopwatch.Frequency;
            // The cast truncates, so 15.9 ms is reported as 15.
            if (ms >= 15) Warn($"slow: {_what} took {(int)ms} ms");
        }
    }
}
