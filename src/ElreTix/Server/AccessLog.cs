using System.Globalization;
using System.Text;

namespace ElreTix.Server;

/// <summary>
/// The server's access log: one line per request (who asked for which patient or image, and
/// whether it was served) in a file per day, <c>access-yyyy-MM-dd.log</c>. Day files older than the
/// retention are deleted whenever a day's file is opened.
/// </summary>
public sealed class AccessLog(string folder, int retentionDays) : IDisposable
{
    private const string Prefix = "access-";
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private DateTime _day;

    /// <summary>Appends one line. A log that cannot be written never fails the request it records.</summary>
    public void Record(string action, ClientIdentity who, string? patientId, string? imageId, string? detail, bool ok)
    {
        var now = DateTime.Now;
        var line = new StringBuilder()
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
            .Append(ok ? " OK   " : " FAIL ").Append(action)
            .Append(" host=").Append(who.Host).Append(" user=").Append(who.User).Append(" ip=").Append(who.Ip);
        if (patientId is not null) line.Append(" patient=").Append(patientId);
        if (imageId is not null) line.Append(" image=").Append(imageId);
        if (detail is not null) line.Append(' ').Append(detail);
        // Ids and the search text come from the URL: a control character could forge a line.
        var text = new string(line.ToString().Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        lock (_lock)
        {
            try
            {
                if (_writer is null || now.Date != _day)
                {
                    _writer?.Dispose();
                    _day = now.Date;
                    Directory.CreateDirectory(folder);
                    Purge();
                    var path = Path.Combine(folder, Prefix + _day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
                    _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }
                _writer.WriteLine(text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }

    /// <summary>Deletes the day files older than the retention (0 or less keeps them all).</summary>
    private void Purge()
    {
        if (retentionDays <= 0) return;
        var oldest = _day.AddDays(-retentionDays);
        foreach (var file in Directory.EnumerateFiles(folder, Prefix + "*.log"))
        {
            var name = Path.GetFileNameWithoutExtension(file)[Prefix.Length..];
            if (DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) && day < oldest)
                File.Delete(file);
        }
    }

    public void Dispose()
    {
        lock (_lock) { _writer?.Dispose(); _writer = null; }
    }
}
