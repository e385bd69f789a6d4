/*
 * Builds the version label once and caches it, appending a build number in parentheses whenever
 * one is returned.
 */
using UnityEngine;
public static class AppVersion
{
    private static string cachedLabel;

    public static string Label => cachedLabel ??= BuildLabel();

    private static string BuildLabel()
    {
        var version = Application.version;
        var build = GetPlatformBuildNumber();

        return build != null
            ? $"{version}({build})"
            : version;
    }

    private static string GetPlatformBuildNumber()
    {
        return null;
    }
}
