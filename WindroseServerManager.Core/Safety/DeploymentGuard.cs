namespace WindroseServerManager.Core.Safety;

/// <summary>
/// Single choke point for destructive filesystem operations in Windrose Server Manager.
/// <para>
/// Code paths that delete / overwrite / move / copy over server files call
/// <see cref="AssertSafeTarget"/> before the destructive operation. The configured
/// <c>InstallRoot</c> is the only safe root.
/// </para>
/// <para>
/// Refuses with <see cref="OutOfScopeException"/> when the target file is not strictly
/// under <c>expectedInstallRoot</c>.
/// </para>
/// </summary>
public static class DeploymentGuard
{
    /// <summary>
    /// Assert that <paramref name="executablePath"/> resolves strictly inside
    /// <paramref name="expectedInstallRoot"/>. Throws <see cref="OutOfScopeException"/>
    /// otherwise. The comparison is case-insensitive.
    ///
    /// <para>
    /// Trailing-separator is normalized so both <c>C:\Logs\App</c> and <c>C:\Logs\App\</c>
    /// are accepted. Paths with a shared prefix but outside the root (e.g.
    /// <c>C:\Logs\App2\x</c> when root is <c>C:\Logs\App</c>) are refused.
    /// </para>
    /// </summary>
    /// <param name="executablePath">Path of the file the operation wants to act on.</param>
    /// <param name="expectedInstallRoot">Path of the configured server root.</param>
    /// <param name="operation">Short tag (e.g. "Delete", "Copy-over") carried in the refusal.</param>
    /// <exception cref="ArgumentException">Either path argument is null/whitespace.</exception>
    /// <exception cref="OutOfScopeException">Target is outside the configured install root.</exception>
    public static void AssertSafeTarget(string executablePath, string expectedInstallRoot, string operation)
    {
        // Null, empty and whitespace-only paths are rejected before any path resolution, as
        // ArgumentException rather than OutOfScopeException.
        if (string.IsNullOrWhiteSpace(executablePath))
            throw new ArgumentException("Executable path is required.", nameof(executablePath));
        if (string.IsNullOrWhiteSpace(expectedInstallRoot))
            throw new ArgumentException("Expected install root is required.", nameof(expectedInstallRoot));

        // GetFullPath resolves relative segments such as "..", so "C:\Logs\App\..\x" is compared
        // as "C:\Logs\x" and refused.
        string target = Path.GetFullPath(executablePath);
        // Trailing separators are trimmed and exactly one is appended, so "C:\Logs\App" and
        // "C:\Logs\App\" give the same prefix; matching on the prefix with its separator refuses
        // the sibling "C:\Logs\App2\x".
        string root   = Path.GetFullPath(expectedInstallRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string prefix = root + Path.DirectorySeparatorChar;

        // Because the prefix ends in a separator, the root folder itself never passes; only paths
        // strictly below it do.
        if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new OutOfScopeException(operation, target, prefix);
    }

    /// <summary>
    /// Returns <c>true</c> when <paramref name="executablePath"/> is strictly under
    /// <paramref name="expectedInstallRoot"/>, <c>false</c> otherwise.
    /// </summary>
    public static bool IsUnder(string executablePath, string expectedInstallRoot)
    {
        // Unlike AssertSafeTarget, blank input yields false instead of throwing.
        if (string.IsNullOrWhiteSpace(executablePath) || string.IsNullOrWhiteSpace(expectedInstallRoot))
            return false;

        // Same normalization as AssertSafeTarget, so the two methods give the same answer for
        // non-blank input.
        string target = Path.GetFullPath(executablePath);
        string root   = Path.GetFullPath(expectedInstallRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string prefix = root + Path.DirectorySeparatorChar;

        return target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Raised when a destructive filesystem operation targets a path that is not strictly
/// under the configured <c>InstallRoot</c>.
/// </summary>
public sealed class OutOfScopeException : InvalidOperationException
{
    /// <summary>Operation tag, e.g. "Delete", "Copy-over".</summary>
    public string Operation    { get; }
    /// <summary>Resolved absolute target path.</summary>
    public string TargetPath   { get; }
    /// <summary>Resolved absolute prefix; target did not start with this.</summary>
    public string ExpectedRoot { get; }

    /// <summary>
    /// ExpectedRoot receives the separator-terminated prefix, not the bare root.
    /// </summary>
    public OutOfScopeException(string operation, string targetPath, string expectedRoot)
        : base($"DeploymentGuard refused operation '{operation}' on '{targetPath}' — not under configured InstallRoot '{expectedRoot}'.")
    {
        Operation    = operation;
        TargetPath   = targetPath;
        ExpectedRoot = expectedRoot;
    }
}
