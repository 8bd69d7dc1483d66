using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QuareFen.IssueReporting.Collection;

/// <summary>The facts of this machine: operating system, architectures, runtime, locales, machine, user.</summary>
public sealed record MachineFacts(string OperatingSystem, string OperatingSystemArchitecture,
    string ProcessArchitecture, string Runtime, string InstalledFrameworks, string Locale,
    string UiLocale, string MachineName, string UserName)
{
    /// <summary>
    /// Read them. <paramref name="frameworksUnreadable"/> is what went wrong with the registry,
    /// if anything did, so it can be logged without failing the collection.
    /// </summary>
    public static MachineFacts Read(out Exception? frameworksUnreadable) => new(
        OperatingSystem: RuntimeInformation.OSDescription,
        OperatingSystemArchitecture: RuntimeInformation.OSArchitecture.ToString(),
        ProcessArchitecture: RuntimeInformation.ProcessArchitecture.ToString(),
        Runtime: RuntimeInformation.FrameworkDescription,
        InstalledFrameworks: ReadInstalledFrameworks(out frameworksUnreadable),
        Locale: CultureInfo.CurrentCulture.Name,
        UiLocale: CultureInfo.CurrentUICulture.Name,
        MachineName: Environment.MachineName,
        UserName: Environment.UserName);

    static string ReadInstalledFrameworks(out Exception? problem)
    {
        // Assigned first because every return path must set it; null tells the caller the registry
        // was read without error.
        problem = null;

        try
        {
            // Always the 32-bit view of the registry, whatever the process architecture.
            using RegistryKey? root = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");

            // A missing NDP key yields an empty list with no problem reported, unlike the empty
            // result of a failure.
            if (root == null)
                return string.Empty;

            var found = new List<string>();

            foreach (string versionKeyName in root.GetSubKeyNames())
            {
                // Only the v-prefixed version keys (v2.0.50727, v4, ...) are listed.
                if (!versionKeyName.StartsWith('v'))
                    continue;

                using RegistryKey? versionKey = root.OpenSubKey(versionKeyName);

                // The version is read from the version key itself, or else from its "Full" subkey.
                string? release = versionKey?.GetValue("Version") as string;
                // A Version value that is not a string counts as absent, so the Full subkey is
                // tried too.
                release ??= versionKey?.OpenSubKey("Full")?.GetValue("Version") as string;

                // A key with no readable version is still listed by name alone, e.g. "v4".
                found.Add(release == null
                    ? versionKeyName
                    : FormattableString.Invariant($"{versionKeyName} ({release})"));
            }

            // For example "v2.0.50727 (2.0.50727.4927), v4".
            return string.Join(", ", found);
        }
        catch (Exception ex)
        {
            // Any registry failure blanks the whole list rather than keeping the keys read so far.
            problem = ex;
            return string.Empty;
        }
    }
}
