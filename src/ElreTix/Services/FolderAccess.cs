using System.Security.AccessControl;
using System.Security.Principal;

using ElreTix.Configuration;

using Microsoft.Extensions.Configuration;

namespace ElreTix.Services;

/// <summary>
/// Makes a configured folder writable by ordinary users.
/// </summary>
public static class FolderAccess
{
    /// <summary>
    /// Resolves a configured folder against what the account's environment
    /// provides.
    /// </summary>
    public static string Expand(string? path)
        => string.IsNullOrWhiteSpace(path)
            ? ""
            : Environment.ExpandEnvironmentVariables(path.Trim());

    /// <summary>
    /// The folder that log lines go to.
    /// </summary>
    public static string ConfiguredLogFolder()
    {
        try
        {
            // Settings are read directly here so the folder can be known without a built host. A
            // missing settings file only gives no value.
            var folder = Expand(
                new ConfigurationBuilder()
                    .SetBasePath(AppContext.BaseDirectory)
                    .AddJsonFile(SettingsLocation.ActivePath, optional: true)
                    .Build()["App:LogFolder"]);
            // Path.Combine returns a rooted value unchanged. So "D:\Logs" stays as it is, while
            // "Logs2" becomes Logs2 under the application folder.
            return folder.Length > 0
                ? Path.Combine(AppContext.BaseDirectory, folder)
                : Path.Combine(AppContext.BaseDirectory, "Logs");
        }
        catch
        {
            // Any failure to read the settings falls back to the default Logs folder beside the
            // executable.
            return Path.Combine(AppContext.BaseDirectory, "Logs");
        }
    }

    /// <summary>
    /// Grants Users the right to add and remove their own files in
    /// <paramref name="folder"/>, allowing for it not to exist yet.
    /// </summary>
    /// <returns>
    /// Why it could not be done, or <c>null</c> when the grant is in place.
    /// </returns>
    public static string? EnsureUsersCanModify(string folder)
    {
        // An empty folder is reported as a reason, never as success.
        if (string.IsNullOrWhiteSpace(folder)) return "no folder configured";
        if (!OperatingSystem.IsWindows()) return "not Windows";
        try
        {
            // CreateDirectory creates intermediate folders, so a fresh setup
            // needs no separate step
            var dir = Directory.CreateDirectory(folder);
            return Grant(dir);
        }
        catch (UnauthorizedAccessException)
        {
            // Raised when this account may not create the folder or change its access list.
            return "access denied — run as administrator, or ask the folder's owner";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? Grant(DirectoryInfo dir)
    {
        // Identified by SID rather than by name, so the group resolves on any display language of
        // Windows.
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        var acl = dir.GetAccessControl(AccessControlSections.Access);
        // Both explicit and inherited rules count when checking for an existing grant.
        var existing = acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .OfType<FileSystemAccessRule>();
        // The grant must reach files and subfolders created later, not only the folder itself.
        var wanted = (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        if (existing.Any(r => r.IdentityReference == users
                              && r.AccessControlType == AccessControlType.Allow
                              && (r.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify
                              && (r.InheritanceFlags & wanted) == wanted)) return null;

        acl.AddAccessRule(new FileSystemAccessRule(users,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles
            | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes
            | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile
            | FileSystemRights.Delete
            | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes
            | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            wanted, PropagationFlags.None, AccessControlType.Allow));
        // Only the access section was read, so only that section is written back.
        dir.SetAccessControl(acl);
        return null;
    }
}
