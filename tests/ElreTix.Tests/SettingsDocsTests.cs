/*
 * Checks how comments in the settings JSON survive a save: they are copied to a sidecar file
 * beside the settings file, and the comment lookup merges sidecar and file. The lookup is checked
 * for key joining, case, error recovery and a missing file. Other tests check that editor
 * summaries come from the built-in defaults' comments and that legal-notice acceptance depends on
 * the recorded version. Each test instance works in its own temporary folder, which Dispose
 * deletes recursively.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using ElreTix.App;
using ElreTix.Configuration;
using ElreTix.UI;
using Xunit;

namespace ElreTix.Tests;

/// <summary>The settings editor's descriptions and the legal-notice acceptance record.</summary>
public sealed class SettingsDocsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("elretix-docs-").FullName;
    private string SettingsPath => Path.Combine(_dir, "appsettings.json");
    private string SidecarPath => Path.Combine(_dir, SettingsDocs.SidecarName);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Covers stacked line comments, a trailing comment, a multi-line block comment, a comment
    /// inside an array, comments after an array and an object, and a header comment before the
    /// root.
    /// </summary>
    private const string Commented = """
        // Header of the file.
        {
          "App": {
            // Where studies are dropped.
            // One folder per workstation.
            "Inbox": "C:\\In", // trailing words
            "Watcher": {
              /* Seconds to wait
               * before a study counts as complete. */
              "SettleSeconds": 5,
              "Extensions": [
                // an item's comment
                ".dcm"
              ], // the array's own
              "Nested": { "Deep": 1 } // after an object
            },
            "Quiet": true
          }
        }
        """;

    [Fact]
    public void Comments_survive_a_save_through_the_sidecar()
    {
        File.WriteAllText(SettingsPath, Commented);

        // SettingsForm's save: the sidecar first, then the plain-JSON save that drops the comments.
        SettingsDocs.SaveSidecar(SettingsPath);
        var file = new SettingsFile(SettingsPath);
        file.Set("App:Quiet", JsonValue.Create(false));
        file.Save();
        // The settings file now holds no comments, so the lookups below can only be answered from
        // the sidecar written before the save.
        Assert.DoesNotContain("//", File.ReadAllText(SettingsPath));

        var comments = SettingsDocs.LoadJsonComments(SettingsPath);
        // Stacked and trailing comments join with single spaces in file order; the next line's
        // lowercase key shows lookups ignore case, and the block comment's leading asterisks are
        // dropped.
        Assert.Equal("Where studies are dropped. One folder per workstation. trailing words", comments["App:Inbox"]);
        Assert.Equal("Seconds to wait before a study counts as complete.", comments["app:watcher:settleseconds"]);
        Assert.Equal("the array's own", comments["App:Watcher:Extensions"]);
        Assert.Equal("after an object", comments["App:Watcher:Nested"]);
        // A comment before the root describes the file, not the first setting.
        Assert.False(comments.ContainsKey("App"));
        // A setting with no comment gets no entry, and a comment on an array element attaches to
        // no key.
        Assert.False(comments.ContainsKey("App:Quiet"));
        Assert.DoesNotContain(comments.Values, v => v.Contains("an item's comment"));
    }

    [Fact]
    public void Comments_in_the_file_override_the_sidecar_and_a_broken_file_keeps_what_was_read()
    {
        // The sidecar holds stale text for Inbox and a key the settings file no longer has.
        File.WriteAllText(SidecarPath, """{ "App:Inbox": "old text", "App:Gone": "kept from the sidecar" }""");
        File.WriteAllText(SettingsPath, """
            { "App": {
                // new text
                "Inbox": "x",
                // before the error
                "Port": 5480,
                "Broken": tru
            } }
            """);

        // The settings text breaks at the unfinished literal, yet comments read before the break
        // still count, and the file's comment replaces the sidecar's.
        var comments = SettingsDocs.LoadJsonComments(SettingsPath);

        Assert.Equal("new text", comments["App:Inbox"]);
        Assert.Equal("kept from the sidecar", comments["App:Gone"]);
        Assert.Equal("before the error", comments["App:Port"]);
        // A settings path that does not exist gives an empty result rather than an exception.
        Assert.Empty(SettingsDocs.LoadJsonComments(Path.Combine(_dir, "missing", "appsettings.json")));
    }

    [Fact]
    public void Saving_without_comments_writes_no_sidecar()
    {
        File.WriteAllText(SettingsPath, """{ "App": { "Inbox": "x" } }""");
        SettingsDocs.SaveSidecar(SettingsPath);
        Assert.False(File.Exists(SidecarPath));
    }

    /// <summary>The editor's descriptions come from the comments of the built-in defaults, at
    /// every depth of the settings tree; a property outside it has none.</summary>
    [Theory]
    [InlineData(typeof(AppSettings), nameof(AppSettings.LogRetentionDays), true)]
    [InlineData(typeof(ServerSettings), nameof(ServerSettings.SeatTimeoutSeconds), true)]
    [InlineData(typeof(RomexisPathMapping), nameof(RomexisPathMapping.From), false)]
    public void Summary_comes_from_the_built_in_defaults(Type type, string property, bool described)
    {
        var summary = SettingsDocs.Summary(type.GetProperty(property, BindingFlags.Public | BindingFlags.Instance)!);
        // The third case shows a property type outside the defaults tree gets an empty summary.
        Assert.Equal(described, summary.Length > 0);
    }

    [Fact]
    public void Legal_notice_is_asked_until_the_current_version_is_recorded()
    {
        // The record sits in a folder that does not exist yet, so Record has to create it.
        var record = Path.Combine(_dir, "machine", "legal-notice-accepted.txt");
        Assert.False(LegalAcknowledgement.IsAccepted(record));

        LegalAcknowledgement.Record(record, "2020-01-01");
        // A record holding any other version string still counts as not accepted.
        Assert.False(LegalAcknowledgement.IsAccepted(record));

        LegalAcknowledgement.Record(record);
        Assert.True(LegalAcknowledgement.IsAccepted(record));
        // Record without a version writes the current notice version as the record's first line.
        Assert.Equal(LegalAcknowledgement.NoticeVersion, File.ReadLines(record).First());
    }
}
