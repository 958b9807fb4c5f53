/*
 * Supplies the bearer token used for Drarotec API calls. In API-key mode it hands back the
 * configured key unchanged; otherwise it keeps one token in memory, tries a protected file under
 * local application data once, and only then posts the stored email and password to the auth
 * endpoint. A one-slot semaphore serializes that slow path, and callers that waited reuse the
 * first caller's result. Invalidate and SignOut clear both memory and file so the next
 * GetTokenAsync logs in again.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ElreTix.Configuration;
using ElreTix.Models;

namespace ElreTix.Services
{
    public sealed class TokenStore
    {
        /// <summary>
        /// Web defaults give camelCase property names when the auth request is serialized.
        /// </summary>
        private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);

        private readonly DrarotecSettings _cfg;
        private readonly DrarotecCredentials _creds;
        private readonly IHttpClientFactory _factory;
        private readonly ILogger<TokenStore> _log;
        private readonly string _cachePath;
        /// <summary>
        /// Guards the disk check and the login; SemaphoreSlim allows awaiting inside, which a plain
        /// lock would not.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Null means no token is known; written inside the lock but also read outside it by the
        /// fast path.
        /// </summary>
        private string? _cached;
        /// <summary>
        /// Limits the persisted-file read to once per process; SignOut resets it.
        /// </summary>
        private bool _diskChecked;

        public TokenStore(IOptions<AppSettings> opt, DrarotecCredentials creds, IHttpClientFactory factory, ILogger<TokenStore> log)
        {
            _cfg = opt.Value.Drarotec;
            _creds = creds;
            _factory = factory;
            _log = log;
            _cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElreTix-for-Drarotec", "token.cache");
        }

        public async Task<string> GetTokenAsync(CancellationToken ct)
        {
            // API-key mode: the token is fixed, so never touch the login/disk cache.
            if (_creds.EffectiveMode == DrarotecAuthMode.ApiKey && !string.IsNullOrWhiteSpace(_creds.ApiToken))
                return _creds.ApiToken!;

            // Copying the field to a local means Invalidate nulling it between the check and the
            // return cannot hand back null.
            var cached = _cached;
            if (cached != null) return cached;

            await _lock.WaitAsync(ct);
            try
            {
                // Re-check after acquiring the lock: another caller may have logged in while this
                // one waited.
                cached = _cached;
                if (cached != null) return cached;

                // Reuse a disk-persisted token so a rapid restart doesn't log in again. Checked once per process.
                if (!_diskChecked)
                {
                    _diskChecked = true;
                    var disk = TryLoadFromDisk();
                    if (disk != null)
                    {
                        _log.LogInformation("Reusing persisted Drarotec token from previous run.");
                        // Set _cached before returning so later calls take the fast in-memory path.
                        _cached = disk;
                        return _cached;
                    }
                }

                // If ExchangeAsync throws, _cached stays null and the lock is still released, so
                // the next call retries the login.
                _cached = await ExchangeAsync(ct);
                SaveToDisk(_cached);
                return _cached;
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Does not take the lock and leaves _diskChecked set, so the next GetTokenAsync goes
        /// straight to a fresh login.
        /// </summary>
        public void Invalidate()
        {
            // API-key tokens are fixed — there's nothing to "re-auth".
            if (_creds.EffectiveMode == DrarotecAuthMode.ApiKey) return;
            _cached = null;
            DeleteCacheFile();
        }

        /// <summary>
        /// Drop the token entirely (memory + disk cache) so the next use performs a fresh login with the
        /// credentials in the store. Used when the operator switches user or fixes the password — a token
        /// cached for the previous credentials must not be reused.
        /// </summary>
        public void SignOut()
        {
            _cached = null;
            // Reset so a later GetTokenAsync may consult the file again; the file is deleted just
            // below.
            _diskChecked = false;
            DeleteCacheFile();
        }

        private void DeleteCacheFile()
        {
            // A delete failure is only logged, so the file may survive and be reused after a
            // restart.
            try { if (File.Exists(_cachePath)) File.Delete(_cachePath); }
            catch (Exception ex) { _log.LogDebug(ex, "Could not delete token cache file."); }
        }

        /// <summary>
        /// Disk caching needs both the configuration opt-in and a Windows host; otherwise the token
        /// lives only in memory.
        /// </summary>
        private bool CanPersist => _cfg.CacheTokenToDisk && OperatingSystem.IsWindows();

        /// <summary>Returns the cached token if the disk file is present, readable, and decrypts cleanly; otherwise null.</summary>
        private string? TryLoadFromDisk()
        {
            if (!CanPersist) return null;
            try
            {
                if (!File.Exists(_cachePath)) return null;
                var raw = File.ReadAllText(_cachePath).Trim();
                // A whitespace-only result counts as no token; any read or reveal exception
                // deletes the file so a bad cache is not retried.
                var token = SecretProtector.Reveal(raw);
                return string.IsNullOrWhiteSpace(token) ? null : token;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Persisted token unreadable; a fresh login will be performed.");
                try { File.Delete(_cachePath); } catch { /* ignore */ }
                return null;
            }
        }

        /// <summary>Writes the token to disk in protected form; best-effort (cache miss on failure).</summary>
        private void SaveToDisk(string token)
        {
            if (!CanPersist) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
                // Overwrites any earlier cache file.
                File.WriteAllText(_cachePath, SecretProtector.Protect(token));
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Could not persist token to disk (will re-login after restarts).");
            }
        }

        private async Task<string> ExchangeAsync(CancellationToken ct)
        {
            // Fails before any network call; the message distinguishes an existing but unreadable
            // credential store from none at all.
            if (string.IsNullOrWhiteSpace(_creds.Email) || string.IsNullOrWhiteSpace(_creds.Password))
                throw new InvalidOperationException(
                    CredentialStore.Exists
                        ? "A credential store exists at " + CredentialStore.StorePath + " but could not be read by this account (or was written on another machine). Grant this account read access to the file, or re-run '" + AppIdentity.ExeName + " --setup'."
                        : "No Drarotec credentials configured. Run '" + AppIdentity.ExeName + " --setup' interactively (stores them encrypted, machine-wide). Credentials are not read from appsettings.json.");

            var http = _factory.CreateClient();
            http.BaseAddress = new Uri(_cfg.BaseUrl.TrimEnd('/') + "/");
            http.Timeout = TimeSpan.FromSeconds(60);

            using var resp = await http.PostAsJsonAsync("v2/auth/token",
                new AuthTokenRequest(_creds.ClientHostId, _creds.Email!, _creds.Password!), J, ct);
            // Read before the status check so the error message can include the server's body.
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"Drarotec 'authenticate' failed: {(int)resp.StatusCode} {resp.ReasonPhrase}. Body: {body}");

            // An empty body parses as an empty object, so the caller sees the missing-token error,
            // not a JSON parse error.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            string? token = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() : null;
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Auth response did not contain a 'token'.");

            _log.LogInformation("Authenticated with Drarotec ({Host}); token cached.", _cfg.BaseUrl);
            return token;
        }
    }
}
