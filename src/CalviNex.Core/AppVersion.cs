using System.Reflection;

namespace CalviNex.Core;

/// <summary>Application-wide version text for log header fields and the UI.</summary>
public static class AppVersion
{
    /// <summary>
    /// Read once per process; a missing informational-version attribute gives empty text.
    /// </summary>
    public static string Text { get; } = typeof(AppVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
}
