/*
 * Tests that upgrade an operator's appsettings.json against the built-in commented template.
 * SettingsUpgrade.Run rewrites a file on disk, keeps a backup and reports what it added, renamed,
 * rewrote and removed. SettingsUpgrade.Merge does the same on strings and records into a
 * SettingsUpgradeResult. The checks cover template comments staying beside their keys under either
 * line ending, the upgraded file still binding to AppSettings with the operator's values, a second
 * run finding nothing to do, an unparsable file left untouched, and a file's list replacing the
 * default list. Each test works in its own temporary folder.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ElreTix.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace ElreTix.Tests;

public sealed class SettingsUpgradeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and no test
    /// sees another's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("elretix-settings-").FullName;

    /// <summary>
    /// Recursive, so the settings file and anything written beside it go with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void OldFileIsUpgradedWithTheTemplatesComments()
    {
        var path = Path.Combine(_dir, "appsettings.json");
        // An old-style file: operator values to keep, the boolean AnonymizeUploads that the
        // upgrade turns into AnonymizeMode, an old ClientHostId value that gets rewritten, a key
        // the template does not know, and a Logging section.
        File.WriteAllText(path, """
            {
              "App": {
                "LogRetentionDays": 7,
                "Drarotec": { "ClientHostId": "Branovex-Drarotec-Reports", "AnonymizeUploads": true, "PollIntervalSeconds": 30 },
                "Obsolete": 1
              },
              "Logging": { "LogLevel": { "Default": "Warning" } }
            }
            """);

        var result = SettingsUpgrade.Run(path);

        // The error text is the assertion message, so a run that did not write shows why.
        Assert.True(result.Written, result.Error);
        Assert.True(File.Exists(result.BackupPath));
        Assert.Contains("App:MinimizeToTray", result.Added);
        // A section missing as a whole is reported once with a trailing wildcard, not key by key.
        Assert.Contains("App:Romexis:*", result.Added);
        // A rename also converts the value: true becomes "Anonymize".
        Assert.Equal(new[] { "App:Drarotec:AnonymizeUploads -> App:Drarotec:AnonymizeMode (\"Anonymize\")" }, result.Renamed);
        Assert.Equal(new[] { "App:Drarotec:ClientHostId: Branovex-Drarotec-Reports -> ElreTix-for-Drarotec" }, result.Rewritten);
        // Keys the template does not hold are dropped and listed.
        Assert.Equal(new[] { "App:Obsolete" }, result.Removed);

        var text = File.ReadAllText(path);
        // Every comment of the template still stands before its own key.
        var template = SettingsUpgrade.LoadTemplateText();
        // Each match pairs a line holding only a // comment with the quoted key on the next line;
        // group 1 is the comment, group 2 the key with its quotes.
        var commented = Regex.Matches(template, @"^ *(//[^\n]*)\n *(""\w+"")", RegexOptions.Multiline);
        Assert.NotEmpty(commented);
        // The upgraded file must hold the same comment directly followed by that key; the comment
        // is escaped because it may contain regex characters.
        foreach (Match m in commented)
            Assert.Matches(Regex.Escape(m.Groups[1].Value) + @"\n *" + m.Groups[2].Value, text);

        // The program reads the operator's values, the converted ones and the defaults from it.
        var app = new ConfigurationBuilder().AddJsonFile(path).Build().GetSection("App").Get<AppSettings>()!;
        // 7 and 30 are the operator's own values, kept through the upgrade.
        Assert.Equal(7, app.LogRetentionDays);
        Assert.Equal(30, app.Drarotec.PollIntervalSeconds);
        // Still reads true although the raw file no longer holds the AnonymizeUploads key, as
        // checked below.
        Assert.True(app.Drarotec.AnonymizeUploads);
        Assert.Equal("ElreTix-for-Drarotec", app.Drarotec.ClientHostId);
        // Comments must be skipped because the upgraded file carries the template's comments,
        // which strict JSON parsing rejects.
        var root = JsonNode.Parse(text, documentOptions: new() { CommentHandling = JsonCommentHandling.Skip })!;
        Assert.Null(root["App"]!["Drarotec"]!["AnonymizeUploads"]);
        Assert.Equal("Warning", (string?)root["Logging"]!["LogLevel"]!["Default"]);

        // The upgrade is idempotent: the upgraded file leaves nothing to change.
        Assert.False(SettingsUpgrade.Run(path).Changed);
    }

    /// <summary>The built-in template and the shipped file hold every setting the code knows, and nothing else.</summary>
    [Theory]
    [InlineData(null)]
    [InlineData("appsettings.json")]
    public void ShippedSettingsAreComplete(string? shippedFile)
    {
        var template = SettingsUpgrade.LoadTemplateText();
        Assert.NotNull(template);
        // With null the template is checked against itself; otherwise the appsettings.json in the
        // test's base directory is.
        var text = shippedFile is null ? template : File.ReadAllText(Path.Combine(AppContext.BaseDirectory, shippedFile));
        var report = new SettingsUpgradeResult("appsettings.json");

        SettingsUpgrade.Merge(template, text, report);

        // Any key added or removed fails the test, and the keys are listed in the message.
        Assert.False(report.Changed, string.Join(", ", report.Added.Concat(report.Removed)));
    }

    [Theory]
    [InlineData("\n")]
    [InlineData("\r\n")]
    public void CommentsStayWithTheirEntries(string newline)
    {
        // Covers each comment placement: a header block before the root, a line before a key, a
        // two-line block, a same-line trailing comment, a line before a closing brace and a
        // comment after one; the trailing comma after "Logs" must be tolerated.
        var template = """
            /* header */
            {
              // before App
              "App": {
                /* block
                   two lines */
                "LogFolder": "Logs", // same line
                // before the end
              },
              "Tool": { "A": 1 } // after Tool
            }
            """.ReplaceLineEndings(newline);

        // A one-line user file without comments whose values must replace the template's.
        var merged = SettingsUpgrade.Merge(template, """{ "App": { "LogFolder": "D:\\Logs" }, "Tool": { "A": 2 } }""",
            new SettingsUpgradeResult("appsettings.json"));

        // The raw string ends with an empty line, so the expected prefix ends with a newline; the
        // backslashes stay JSON-escaped as the user wrote them.
        Assert.StartsWith("""
            /* header */
            {
              // before App
              "App": {
                /* block
                   two lines */
                "LogFolder": "D:\\Logs", // same line

            """.ReplaceLineEndings(newline), merged);
        // The one-line Tool object comes back in the template's indented layout, with its trailing
        // comment after the closing brace and a final newline.
        Assert.EndsWith("""
                // before the end
              },
              "Tool": {
                "A": 2
              } // after Tool
            }

            """.ReplaceLineEndings(newline), merged);
        // All line breaks use the template's newline, so "\n" and "\r\n" are never mixed.
        Assert.Equal(merged.ReplaceLineEndings(newline), merged);
    }

    [Fact]
    public void MalformedFileIsReportedAndLeftAlone()
    {
        var path = Path.Combine(_dir, "appsettings.json");
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(path, """{ "App": { "LogFolder": """);

        var result = SettingsUpgrade.Run(path);

        Assert.StartsWith("the file could not be parsed", result.Error);
        Assert.False(result.Written);
        // The file is byte for byte unchanged, and no backup is made when nothing is written.
        Assert.Equal("""{ "App": { "LogFolder": """, File.ReadAllText(path));
        Assert.False(File.Exists(path + SettingsUpgrade.BackupSuffix));
    }

    [Fact]
    public void ListInTheFileReplacesTheDefaultList()
    {
        var path = Path.Combine(_dir, "appsettings.json");
        // Lists set in the file, one of them empty, with AnnotatedAnatomies left unset.
        File.WriteAllText(path, """
            { "App": { "Server": { "SharedSections": ["Drarotec"] }, "Report": { "RootCanalCountCodes": [1010], "AnnotatedColors": { "FilledAnatomies": [] } } } }
            """);
        var services = new ServiceCollection();
        AppSettings.Bind(services, new ConfigurationBuilder().AddJsonFile(path).Build().GetSection("App"));

        var app = services.BuildServiceProvider().GetRequiredService<IOptions<AppSettings>>().Value;

        // The file's lists stand alone rather than being added to the defaults, and an empty list
        // stays empty.
        Assert.Equal(["Drarotec"], app.Server.SharedSections);
        Assert.Equal([1010], app.Report.RootCanalCountCodes);
        Assert.Empty(app.Report.AnnotatedColors.FilledAnatomies);
        // A list the file does not set keeps the default of a fresh ReportSettings.
        Assert.Equal(new ReportSettings().AnnotatedAnatomies, app.Report.AnnotatedAnatomies);
    }
}
