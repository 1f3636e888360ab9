/*
 * Decides whether the plugin is licensed and keeps that answer for the whole process. The serial
 * number from the plugin settings is first checked against the store urls. A serial that matches
 * must then be backed by a signed proof, read from a file or fetched from the licensing service
 * and saved to that file. Any failure falls back to a 30-day trial whose start is stored, encoded,
 * in a setting. Public callers go through GetLicenseStatusAsync or GetStoreUrlAsync, which reuse
 * static cached values and take a one-slot semaphore so only one check runs at a time.
 * RefreshRegisterAsync and RenewTrialPeriodAsync force a new check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Configuration;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.WebPImages
{
    #region Data test

    /// <summary>
    /// Checks the plugin license: serial number against the store url, signed proof file
    /// from the licensing service and the trial period.
    /// </summary>
    public class TestDataPlugin
    {
        #region Fields

        /// <summary>
        /// XOR mask applied to the trial start's tick count before it is Base64-encoded; the same
        /// mask decodes it, so changing it makes every stored trial start unreadable.
        /// </summary>
        private const long ProofKey = 5726579554595806591L;

        /// <summary>
        /// Trial length in days, used both for the displayed trial end and for the expiry test in
        /// AgeMutateAsync.
        /// </summary>
        private const int TrialPeriodDays = 30;

        /// <summary>
        /// Static, so the value is shared by every instance in the process; it is written only in
        /// CheckRegistrationAsync's finally block and cleared by RenewTrialPeriodAsync.
        /// </summary>
        private static LicenseStatus? _cachedStatus;

        /// <summary>
        /// Process-wide copy of the store url found by the last completed check; GetStoreUrlAsync
        /// treats any non-null value, even an empty one, as a cache hit.
        /// </summary>
        private static string? _cachedStoreUrl;

        /// <summary>
        /// Process-wide copy of the trial end; it stays null when the last check never reached the
        /// trial logic.
        /// </summary>
        private static DateTime? _cachedTrialPeriodEnd;

        // Serializes the registration check so that concurrent requests reuse one result
        // instead of each calling the licensing service.
        private static readonly SemaphoreSlim _registerLatch = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Base address of the licensing service; the validation and trial-renewal paths are
        /// appended to it when posting.
        /// </summary>
        private readonly string _apiUrl = new string(new[] { '2', 'z', '}', '9', 'c', ';', '0', 'e', '\0', 'd', ';', '1', 'j', '<', '2', 'W', 'B', '\0', 'Q', '<', '8', 'b', '@', '&', 'y', 'R', '&', 'r', '=' });

        /// <summary>
        /// Combined with PluginLog.Folder and mapped to a physical path by proofFullPath.
        /// </summary>
        private readonly string _proofFileName = "proof.dattmp";

        private readonly INopFileProvider _fileProvider;

        private readonly ISettingService _settingService;

        private readonly IStoreService _storeService;

        private readonly IWebHelper _webHelper;

        private readonly ILocalizationService _localizationService;

        private readonly IHttpClientFactory _httpClientFactory;

        private readonly ILogger _logger;

        /// <summary>
        /// Per-instance status; null means no check has been loaded into this instance yet, so
        /// GetLicenseStatusAsync looks at the static cache next.
        /// </summary>
        private LicenseStatus? _status;

        /// <summary>
        /// Set as a side effect of CheckSerialNumberAsync to the last url it tested, then reused as
        /// the StoreUrl sent to the licensing service and for the localhost test.
        /// </summary>
        private string? _storeUrl;

        /// <summary>
        /// One list for the object's whole life: GetErrors hands out this same list, so a caller
        /// sees later additions and clears.
        /// </summary>
        private IList<string> _errors;

        /// <summary>
        /// Replaced with a fresh builder at the start of each registration check and trial renewal,
        /// so GetDebug shows only the latest run.
        /// </summary>
        private StringBuilder _builder;

        /// <summary>
        /// Set only by AgeMutateAsync, to the trial start plus TrialPeriodDays.
        /// </summary>
        private DateTime? _trialPeriodEnd;

        #endregion Fields

        #region DTOs

        /// <summary>
        /// Represents a validation request.
        /// </summary>
        public class ValidationRequest
        {
            /// <summary>
            /// Gets or sets the product sysname.
            /// </summary>
            public string ProductSysName { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the store url.
            /// </summary>
            public string StoreUrl { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the serial number.
            /// </summary>
            public string SerialNumber { get; set; } = string.Empty;
        }

        /// <summary>
        /// Represents a validation response.
        /// </summary>
        public class ValidationResponse
        {
            /// <summary>
            /// Gets or sets the timestamp.
            /// </summary>
            public DateTime Timestamp { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether success.
            /// </summary>
            public bool Success { get; set; }

            /// <summary>
            /// Gets or sets the signature.
            /// </summary>
            public string Signature { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the public key.
            /// </summary>
            public string PublicKey { get; set; } = string.Empty;
        }

        /// <summary>
        /// Represents a validation error.
        /// </summary>
        public class ValidationError
        {
            /// <summary>
            /// Gets or sets a value indicating whether success.
            /// </summary>
            public bool Success { get; set; }

            /// <summary>
            /// Gets or sets the error.
            /// </summary>
            public string Error { get; set; } = string.Empty;
        }

        /// <summary>
        /// Represents the proof file.
        /// </summary>
        public class ProofFile
        {
            /// <summary>
            /// Gets or sets the timestamp.
            /// </summary>
            public DateTime Timestamp { get; set; }

            /// <summary>
            /// Gets or sets the signature.
            /// </summary>
            public string Signature { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the public key.
            /// </summary>
            public string PublicKey { get; set; } = string.Empty;
        }

        /// <summary>
        /// Represents a renew trial request.
        /// </summary>
        public class RenewTrialRequest
        {
            /// <summary>
            /// Gets or sets the product sysname.
            /// </summary>
            public string ProductSysName { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the store url.
            /// </summary>
            public string StoreUrl { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the trial start encoded.
            /// </summary>
            public string TrialStartEncoded { get; set; } = string.Empty;
        }

        /// <summary>
        /// Represents a renew trial response.
        /// </summary>
        public class RenewTrialResponse
        {
            /// <summary>
            /// Gets or sets a value indicating whether success.
            /// </summary>
            public bool Success { get; set; }

            /// <summary>
            /// Gets or sets the error.
            /// </summary>
            public string Error { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the trial start encoded.
            /// </summary>
            public string TrialStartEncoded { get; set; } = string.Empty;
        }

        #endregion DTOs

        #region Ctor

        /// <summary>
        /// Dependency-injected constructor; it creates the error list and debug builder, so both
        /// are non-null from the start.
        /// </summary>
        public TestDataPlugin(
            ISettingService settingService,
            IStoreService storeService,
            IWebHelper webHelper,
            ILocalizationService localizationService,
            INopFileProvider fileProvider,
            IHttpClientFactory httpClientFactory,
            ILogger logger)
        {
            _settingService = settingService;
            _storeService = storeService;
            _webHelper = webHelper;
            _localizationService = localizationService;
            _fileProvider = fileProvider;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _errors = new List<string>();
            _builder = new StringBuilder();
        }

        /// <summary>
        /// Resolves each dependency from the global engine container, in the same order as the
        /// parameters of the main constructor, and then chains to it.
        /// </summary>
        [Obsolete("Use the DI constructor; kept for plugins without a NopStartup registration")]
        public TestDataPlugin() : this(
            EngineContext.Current.Resolve<ISettingService>(),
            EngineContext.Current.Resolve<IStoreService>(),
            EngineContext.Current.Resolve<IWebHelper>(),
            EngineContext.Current.Resolve<ILocalizationService>(),
            EngineContext.Current.Resolve<INopFileProvider>(),
            EngineContext.Current.Resolve<IHttpClientFactory>(),
            EngineContext.Current.Resolve<ILogger>())
        { }

        #endregion Ctor

        #region Utilities

        /// <summary>
        /// Verifies the signature.
        /// </summary>
        private bool VerifySignature(ProofFile proofFile, string serialNumber)
        {
            try
            {
                // The signed payload is the full trimmed serial, a pipe and the proof timestamp in
                // PluginLog.Format2 with the invariant culture; these must match the signer byte
                // for byte, or every proof fails.
                var payload = serialNumber + "|" + proofFile.Timestamp.ToString(PluginLog.Format2, CultureInfo.InvariantCulture);

                using var rsa = RSA.Create();
                // The public key comes from the proof itself, as PEM text; malformed PEM throws
                // and ends in the catch below.
                rsa.ImportFromPem(proofFile.PublicKey);

                byte[] signatureBytes = Convert.FromBase64String(proofFile.Signature);
                byte[] dataBytes = Encoding.UTF8.GetBytes(payload);

                // RSA verification with SHA-256 and PKCS#1 v1.5 padding; a wrong signature returns
                // false rather than throwing.
                bool iskeyvalid = rsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                return iskeyvalid;
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad PEM or a signature that is not Base64, counts as a
                // failed verification and leaves a message in _errors.
                _errors.Add("Error in verification: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks the serial number against the store urls.
        /// </summary>
        private async Task<LicenseStatus> CheckSerialNumberAsync(string serialnumber)
        {
            // Checks the serial against each store url; the return value is the status, and
            // _storeUrl is left holding the last url tested.
            _builder.AppendLine("Check serial number");
            var serial = serialnumber.Trim();
            var storeHost = "";
            var datePart = "";
            var status = LicenseStatus.Unregistered;
            // Loaded once and used by both the any-store branch and the url loop below.
            var stores = await _storeService.GetAllStoresAsync();

            // Only serials that pass the prefix and type tests get a parsed date and lose their
            // header; otherwise the whole trimmed serial is compared with an empty date part in
            // the loop below.
            if (serial.StartsWith("SERIAL_PREFIX") && serial.Length >= 12)
            {
                var serialType = serial.Substring(10, 2);
                if (serialType.Equals("SERIAL_TYPE_A") || serialType.Equals("SERIAL_TYPE_B"))
                {
                    int day = 0;
                    int month = 0;
                    int year = 0;
                    // Characters 2–3, 4–5 and 6–9 hold the day, month and year. Each is stored
                    // with an offset that is subtracted below.
                    if (!int.TryParse(serial.Substring(2, 2), out day) || !int.TryParse(serial.Substring(4, 2), out month) || !int.TryParse(serial.Substring(6, 4), out year))
                    {
                        _builder.AppendLine("Serial number date can't be parsed");
                        _errors.Add("Bad serial number");
                        status = LicenseStatus.BadSerialNumber;
                    }
                    else if (day == 0 || month == 0 || year == 0)
                    {
                        _builder.AppendLine("Serial number date is empty");
                        status = LicenseStatus.BadSerialNumber;
                    }
                    else
                    {
                        // Example: stored values 45, 35 and 6160 become day 9, month 3 and year
                        // 2024, so the issue date is 9 March 2024.
                        day -= 36;
                        month -= 32;
                        year -= 4136;
                        DateTime? issueDate = null;
                        try
                        {
                            // An impossible date, such as month 13 or day 31 in a 30-day month,
                            // throws here and is turned into null.
                            issueDate = new DateTime(year, month, day);
                        }
                        catch
                        {
                            issueDate = null;
                        }

                        if (!issueDate.HasValue)
                        {
                            _builder.AppendLine("Serial number date is wrong");
                            _errors.Add("Bad serial number date");
                            status = LicenseStatus.BadSerialNumber;
                        }
                        else
                        {
                            // Support runs one year from issue, with two days of grace. For
                            // example, a serial issued 9 March 2024 is expired if 11 March 2025 is
                            // before PluginLog.NopCommerceReleaseDate.
                            var supportEnd = issueDate.Value.AddYears(1);
                            if (supportEnd.AddDays(2) < PluginLog.NopCommerceReleaseDate)
                            {
                                _builder.AppendLine("Serial number is expired");
                                status = LicenseStatus.Expired;
                            }
                            else
                            {
                                // This serial type is accepted for any store as long as the first
                                // store has a url. That raw, unnormalized url becomes _storeUrl
                                // and the method returns at once. Without such a url, the serial
                                // goes on to the url check below.
                                if (serialType.Equals("SERIAL_TYPE_B"))
                                {
                                    _builder.AppendLine("Serial number for any store");
                                    status = LicenseStatus.Registered;
                                    var firstStore = stores.FirstOrDefault();
                                    if (firstStore != null)
                                    {
                                        _builder.AppendLine($"First store url: {firstStore.Url}");
                                        if (!string.IsNullOrWhiteSpace(firstStore.Url))
                                        {
                                            _storeUrl = firstStore.Url;
                                            return status;
                                        }
                                    }
                                }

                                // What follows the 12-character header is the part compared with
                                // each url's code, and the formatted issue date becomes part of
                                // the key for that comparison.
                                serial = serial.Substring(12);
                                datePart = issueDate.Value.ToString("DATE_FORMAT", new CultureInfo("en-US"));
                            }
                        }
                    }
                }
            }

            // Any match here sets Registered, which also replaces an earlier BadSerialNumber or
            // Expired status. The loop stops at the first match.
            _builder.AppendLine("Check store urls");
            foreach (var store in stores)
            {
                if (string.IsNullOrWhiteSpace(store.Url))
                    continue;

                _builder.AppendLine($"Store url: {store.Url}");
                // _storeUrl is overwritten for every store tried, so after a full loop with no
                // match it holds the last store's normalized url.
                _storeUrl = NormalizeStoreUrl(store.Url);
                _builder.AppendLine($"Normalized url: {_storeUrl}, serial: {serial}, date: {datePart}");
                if (VerifyProduct(_storeUrl.ToCharArray(), serial, datePart))
                {
                    _builder.AppendLine("Serial number matches");
                    status = LicenseStatus.Registered;
                    _builder.AppendLine("Store registered");
                    break;
                }

                _builder.AppendLine("Serial number doesn't match");
            }

            // As a last chance, the host of the current request is tested. Its normalized form
            // becomes _storeUrl, which CheckRegistrationAsync then tests for a localhost prefix.
            if (status != LicenseStatus.Registered)
            {
                _builder.AppendLine("Check store host");
                storeHost = _webHelper.GetStoreHost(false);
                _storeUrl = NormalizeStoreUrl(storeHost);
                if (VerifyProduct(_storeUrl.ToCharArray(), serial, datePart))
                {
                    status = LicenseStatus.Registered;
                }
            }

            return status;
        }

        /// <summary>
        /// Normalizes the store url.
        /// </summary>
        private string NormalizeStoreUrl(string url)
        {
            // A missing url maps to the default host, so the rest of the method and its callers
            // never see an empty string.
            if (string.IsNullOrWhiteSpace(url))
            {
                return "DEFAULT_HOST";
            }

            // Normalization steps run in a fixed order; each later test sees the result of the
            // earlier ones, so reordering them changes which prefixes get removed.
            url = url.Trim().ToLower();
            if (url.StartsWith("SEPARATOR"))
            {
                url = url.Substring(1);
            }

            // Scheme markers are removed wherever they occur, not only at the start.
            url = url.Replace("SCHEME_1", "").Replace("SCHEME_2", "");
            if (url.EndsWith("SEPARATOR"))
            {
                url = url.Substring(0, url.Length - 1);
            }

            // Each prefix branch cuts a fixed number of leading characters, 4, 5 or 8, set in that
            // branch.
            if (url.StartsWith("PREFIX_1"))
            {
                url = url.Substring(4, url.Length - 4);
            }

            if (url.StartsWith("PREFIX_2"))
            {
                url = url.Substring(4, url.Length - 4);
            }

            if (url.StartsWith("DEFAULT_HOST"))
            {
                url = url.Substring(4, url.Length - 4);
            }

            // The default host is excluded here, so its own leading characters are not cut off by
            // this prefix test.
            if (url != "DEFAULT_HOST" && url.StartsWith("PREFIX_3"))
            {
                url = url.Substring(5, url.Length - 5);
            }

            if (url.StartsWith("PREFIX_4"))
            {
                url = url.Substring(8, url.Length - 8);
            }

            // Everything from the first cut mark onwards is dropped, and then everything from the
            // first separator.
            if (url.Contains("CUT_MARK"))
            {
                url = url.Substring(0, url.IndexOf("CUT_MARK"));
            }

            if (url.Contains("SEPARATOR"))
            {
                url = url.Substring(0, url.IndexOf("SEPARATOR"));
            }

            // When a separator is still present, a final segment of exactly two characters is
            // dropped, along with any trailing separator left behind.
            if (url.Contains("SEPARATOR"))
            {
                var index = url.LastIndexOf('/');
                if (url.Substring(index + 1).Length == 2)
                {
                    url = url.Substring(0, index);
                }

                if (url.EndsWith("SEPARATOR"))
                {
                    url = url.Substring(0, url.Length - 1);
                }
            }

            // If trimming removed everything, the default host is used, so the result is never
            // empty.
            if (string.IsNullOrEmpty(url))
            {
                url = "DEFAULT_HOST";
            }

            return url.Trim();
        }

        /// <summary>
        /// Decodes.
        /// </summary>
        private string Decode(Char[] symbols, Char[] hash)
        {
            // Builds one output character per symbol, so the result is exactly as long as the url
            // it encodes.
            StringBuilder sb = new StringBuilder();

            for (short i = 0; i < symbols.Length; i++)
            {
                string cihperStr;
                if (i < hash.Length)
                {
                    // XOR of the two character codes, written as a decimal number. For example,
                    // 'a' (97) with 'b' (98) gives 3.
                    cihperStr = (symbols[i] ^ hash[i]).ToString();
                }
                else
                {
                    // Symbols past the end of the key are XORed with 70. For example, 'a' (97)
                    // becomes 39.
                    cihperStr = (symbols[i] ^ 70).ToString();
                }

                // Only the last decimal digit is kept, so 39 contributes '9' and the output is
                // made of digits only.
                sb.Append(cihperStr.Last());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Verifies the product.
        /// </summary>
        private bool VerifyProduct(Char[] symbols, string serialNumber, string datePart)
        {
            // A serial matches if it equals the digit string encoded with either key. Each key is
            // the date part followed by a product system name. The comparison ignores case.
            if (Decode(symbols, (datePart + PluginLog.SystemName2).ToCharArray()).Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            if (Decode(symbols, (datePart + PluginLog.SystemName2All).ToCharArray()).Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the proof.
        /// </summary>
        private void RemoveProof()
        {
            // Clearing here discards the error left by the failed signature check, so after a
            // retry _errors shows only the retry's own problems.
            _errors.Clear();
            // A missing file is not an error. Only a failing delete is recorded, and the method
            // never throws.
            var path = proofFullPath;
            try
            {
                if (_fileProvider.FileExists(path))
                {
                    _fileProvider.DeleteFile(path);
                }
            }
            catch (Exception ex)
            {
                _errors.Add("Error remove file " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the proof full path.
        /// </summary>
        private string proofFullPath => _fileProvider.MapPath(PluginLog.Folder + "/" + _proofFileName);

        /// <summary>
        ///Reprod timestamp i.
        /// </summary>
        private string ReprodTimestampI(DateTime t)
        {
            // Stores the tick count XORed with ProofKey as 8 Base64-encoded bytes, which
            // ParseTimestampI reverses because XOR with the same mask undoes itself.
            return Convert.ToBase64String(BitConverter.GetBytes(t.Ticks ^ ProofKey));
        }

        /// <summary>
        /// Parses the timestamp i.
        /// </summary>
        private DateTime? ParseTimestampI(string v)
        {
            // Returns null for an empty value, for text that is not Base64, for fewer than 8
            // bytes, and for tick counts outside the DateTime range.
            if (string.IsNullOrEmpty(v)) return null;
            try
            {
                return new DateTime(BitConverter.ToInt64(Convert.FromBase64String(v), 0) ^ ProofKey);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shows the trial key.
        /// </summary>
        private string TrialKey => PluginLog.SystemName3.Replace("I", Convert.ToChar(196).ToString());

        /// <summary>
        /// Ages the mutate.
        /// </summary>
        private async Task AgeMutateAsync()
        {
            // The trial start is stored as a global setting (store 0) whose name comes from
            // TrialKey.
            var strcr = await _settingService.GetSettingByKeyAsync<string>(TrialKey);
            // An unreadable value is treated like a missing one and starts a new trial now.
            var trdt = ParseTimestampI(strcr);
            if (!trdt.HasValue)
            {
                // First call, or unreadable value: the trial starts now and is saved in encoded
                // form.
                trdt = DateTime.UtcNow;
                await _settingService.InsertSettingAsync(new Setting { Name = TrialKey, StoreId = 0, Value = ReprodTimestampI(trdt!.Value) });
            }

            // Elapsed days since the trial started. TrialExpired is set only when more than 30
            // days have passed. Otherwise the status set by the caller is kept. For example, 31.5
            // days gives TrialExpired. After 10 days the status is unchanged and the trial end is
            // 20 days ahead.
            var diffdays = (DateTime.UtcNow - trdt.Value).TotalDays;
            _trialPeriodEnd = trdt.Value.AddDays(TrialPeriodDays);
            if (diffdays > TrialPeriodDays)
            {
                _status = LicenseStatus.TrialExpired;
            }
        }

        #endregion Utilities

        #region Methods

        /// <summary>
        /// Gets the license status async.
        /// </summary>
        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            // Order of lookups: this instance's status, then the process-wide cache without
            // locking, then the cache again while holding the semaphore, and finally a full check.
            if (_status.HasValue)
            {
                return _status.Value;
            }

            // 1. Fast path — the result is already cached for this process.
            var unlocked = _cachedStatus;
            if (unlocked.HasValue)
            {
                _status = unlocked;
                _storeUrl = _cachedStoreUrl;
                _trialPeriodEnd = _cachedTrialPeriodEnd;
                return unlocked.Value;
            }

            // 2. Latched — a concurrent call may have finished the check meanwhile; reuse its result.
            await _registerLatch.WaitAsync();
            try
            {
                // Checked again under the semaphore, because another caller may have filled the
                // cache while this one was waiting.
                unlocked = _cachedStatus;
                if (unlocked.HasValue)
                {
                    _status = unlocked;
                    _storeUrl = _cachedStoreUrl;
                    _trialPeriodEnd = _cachedTrialPeriodEnd;
                    return unlocked.Value;
                }

                // If the check throws, the exception passes through and the cache stays empty, so
                // the next caller tries again.
                await CheckRegistrationAsync(false);
            }
            finally
            {
                _registerLatch.Release();
            }

            // After a check that completes, _status is always set, so the default value is not
            // reached in practice.
            return _status.GetValueOrDefault();
        }

        /// <summary>
        /// Gets the store url async.
        /// </summary>
        public async Task<string> GetStoreUrlAsync()
        {
            // Same three-step lookup as GetLicenseStatusAsync, but keyed on the store url. Any
            // non-null cached url, even an empty one, counts as a hit.
            if (!string.IsNullOrWhiteSpace(_storeUrl))
            {
                return _storeUrl;
            }

            // 1. Fast path.
            var unlocked = _cachedStoreUrl;
            if (unlocked != null)
            {
                _storeUrl = unlocked;
                _status = _cachedStatus;
                _trialPeriodEnd = _cachedTrialPeriodEnd;
                return unlocked;
            }

            // 2. Latched — reuse the concurrent call's cached store URL.
            await _registerLatch.WaitAsync();
            try
            {
                unlocked = _cachedStoreUrl;
                if (unlocked != null)
                {
                    _storeUrl = unlocked;
                    _status = _cachedStatus;
                    _trialPeriodEnd = _cachedTrialPeriodEnd;
                    return unlocked;
                }

                await CheckRegistrationAsync(false);
            }
            finally
            {
                _registerLatch.Release();
            }

            // CheckRegistrationAsync sets _storeUrl to at least an empty string before doing
            // anything else.
            return _storeUrl!;
        }

        /// <summary>
        /// Shows the has errors.
        /// </summary>
        public bool HasErrors()
        {
            // Reflects only the latest check or renewal, since both clear the list first.
            return _errors.Any();
        }

        /// <summary>
        /// Gets the errors.
        /// </summary>
        public IList<string> GetErrors()
        {
            // The live list itself, not a copy.
            return _errors;
        }

        /// <summary>
        /// Gets the debug.
        /// </summary>
        public string GetDebug()
        {
            // Holds the trace of the latest check or renewal, including the serial number and the
            // request payloads.
            return _builder.ToString();
        }

        /// <summary>
        /// Shows the trial period end.
        /// </summary>
        public string GetTrialPeriodEnd()
        {
            // Empty when no trial logic has run in the latest check.
            if (!_trialPeriodEnd.HasValue) return string.Empty;

            // Long date pattern in the current culture.
            return _trialPeriodEnd.Value.ToString("D");
        }

        /// <summary>
        /// Checks the registration and caches the result for the process.
        /// </summary>
        private async Task CheckRegistrationAsync(bool adminInitiated = false)
        {
            // Every field is reset first, so leftovers from an earlier run cannot leak into the
            // new result.
            var failed = false;
            _builder = new StringBuilder();
            _status = LicenseStatus.Unregistered;
            _trialPeriodEnd = null;
            _storeUrl = string.Empty;
            _errors.Clear();

            try
            {
                // The serial is read from the plugin settings each time, so a newly saved serial
                // takes effect on the next check.
                var serialnumber = (await _settingService.LoadSettingAsync<WebPImagesSettings>()).SerialNumber;

                _builder.AppendLine($"Serial number from settings: {serialnumber}");
                // No serial means trial mode only. The status stays Unregistered unless the trial
                // has run out.
                if (string.IsNullOrWhiteSpace(serialnumber))
                {
                    await AgeMutateAsync();
                    return;
                }

                serialnumber = serialnumber.Trim();
                _status = await CheckSerialNumberAsync(serialnumber);

                _builder.AppendLine("Serial number checked");
                _builder.AppendLine($"License status: {_status.ToString()}");
                _builder.AppendLine($"StoreUrl: {_storeUrl}");
                // A localhost url gets Development status in place of any failed status. It skips
                // both the trial and the proof, and is cached like any other result.
                if (_status != LicenseStatus.Registered
                    && _storeUrl!.StartsWith("localhost"))
                {
                    _status = LicenseStatus.Development;
                    _builder.AppendLine($"Development mode set, registered bypassed");
                    return;
                }

                // A serial that is present but does not match also falls back to the trial rules.
                if (_status != LicenseStatus.Registered)
                {
                    await AgeMutateAsync();
                    return;
                }

                _builder.AppendLine($"Check key");
                // Used as the HTTP timeout in seconds: 15 when an admin asked for the check, 5
                // otherwise.
                var iterationCount = adminInitiated ? 15 : 5;
                // The flag is true when the proof came from the saved file, which could be stale.
                var (proof, failedAttempt) = await LoadAndRevalidateProof(serialnumber, iterationCount);
                // No proof at all, from file or service, gives BadProof, and the trial rules may
                // turn that into TrialExpired.
                if (proof == null)
                {
                    _builder.AppendLine($"Load false proof");
                    _status = LicenseStatus.BadProof;
                    await AgeMutateAsync();
                    return;
                }

                // The full trimmed serial is what was signed, not the remainder
                // CheckSerialNumberAsync compares.
                var crypotVerify = VerifySignature(proof, serialnumber);
                _builder.AppendLine($"Cypto verify: {crypotVerify}");
                if (crypotVerify is false)
                {
                    // A retry happens only for a proof read from file, or when an admin asked. The
                    // file is deleted so the next load fetches a fresh proof from the service.
                    if (failedAttempt || adminInitiated)
                    {
                        _builder.AppendLine($"Reload proof and second check");
                        RemoveProof();
                        (proof, failedAttempt) = await LoadAndRevalidateProof(serialnumber, iterationCount);
                        if (proof == null)
                        {
                            _builder.AppendLine($"Load false proof");
                            _status = LicenseStatus.BadProof;
                            await AgeMutateAsync();
                            return;
                        }

                        crypotVerify = VerifySignature(proof, serialnumber);
                        _builder.AppendLine($"Cypto verify: {crypotVerify}");
                    }

                    // Still failing after the optional retry: BadProof, the trial rules, and an
                    // error message for the admin.
                    if (crypotVerify is false)
                    {
                        _status = LicenseStatus.BadProof;
                        await AgeMutateAsync();
                        _errors.Add("Invalid proof");
                        return;
                    }
                }

                // Reached only when the serial matched and the signature checked out.
                _status = LicenseStatus.Registered;
                _builder.AppendLine($"Status set, _status = {_status.ToString()}");

                serialnumber = null;
            }
            catch
            {
                // An unexpected exception is rethrown; the flag stops the finally block from
                // caching a half-finished result.
                failed = true;
                throw;
            }
            finally
            {
                // Runs after every early return too, so statuses such as Development, BadProof and
                // TrialExpired are cached just like Registered.
                if (!failed)
                {
                    // Cache the result for the process so concurrent callers don't repeat the check.
                    _cachedStatus = _status;
                    _cachedStoreUrl = _storeUrl;
                    _cachedTrialPeriodEnd = _trialPeriodEnd;

                    // Only the expired statuses are logged. A logging failure is swallowed so it
                    // cannot change the result.
                    if (_status == LicenseStatus.Expired || _status == LicenseStatus.TrialExpired)
                    {
                        try
                        {
                            await _logger.WarningAsync($"⏱  PLUGIN-TRIAL — {PluginLog.SystemName}: Problem with data loading");
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the proof from the proof file or, when it is missing or unreadable,
        /// requests a new one from the licensing service and writes it to the proof file.
        ///
        /// Returns (proof, failedVerification):
        ///   failedVerification is true when the proof was read from the existing file,
        ///   so a failed signature check may be retried with a fresh proof.
        /// </summary>
        private async Task<(ProofFile? proof, bool failedVerification)> LoadAndRevalidateProof(
            string serialnumber, int iterationCount)
        {
            // The proof is stored at a single path shared by all stores.
            var path = proofFullPath;
            _builder.AppendLine($"Proof path: {path}");

            // An existing file is trusted as it is, and the service is not called. The true flag
            // lets the caller delete the file and retry if the signature fails.
            if (_fileProvider.FileExists(path) == true)
            {
                _builder.AppendLine("file exists");

                try
                {
                    var allText = await _fileProvider.ReadAllTextAsync(path, Encoding.UTF8);
                    var proof = JsonConvert.DeserializeObject<ProofFile>(allText);
                    // A file containing JSON null gives a null proof here, which the caller treats
                    // as BadProof.
                    return (proof, true);
                }
                catch (Exception ex)
                {
                    _builder.AppendLine($"Error load proof: {ex.Message}");
                    _errors.Add("Proof file could not be read at " + path + ": " + ex.Message);
                }
            }

            // Reached when the file is missing or could not be read; a fresh proof is requested
            // from the service.
            _builder.AppendLine("file doesn't exist");
            try
            {
                var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
                // The timeout must be set before the first request on this client.
                client.Timeout = TimeSpan.FromSeconds(iterationCount);

                // The store url sent is the one left in _storeUrl by CheckSerialNumberAsync.
                var reqObj = new ValidationRequest
                {
                    SerialNumber = serialnumber,
                    StoreUrl = _storeUrl ?? string.Empty,
                    ProductSysName = PluginLog.SystemName2,
                };

                var jsonPayload = JsonConvert.SerializeObject(reqObj);
                var content = new StringContent(jsonPayload, Encoding.UTF8, MimeTypes.ApplicationJson);
                _builder.AppendLine($"\n{_apiUrl}\n");
                _builder.AppendLine($"{jsonPayload}\n");
                var res = await client.PostAsync(_apiUrl + "/Validate/MLOZSWIN", content);
                _builder.AppendLine($"\n{res.IsSuccessStatusCode}\n");
                // On an HTTP error, the body is read as a ValidationError so the service's message
                // can be added to _errors, and no file is written.
                if (res.IsSuccessStatusCode == false)
                {
                    var stringData = await res.Content.ReadAsStringAsync();
                    _builder.AppendLine($"\n{stringData}\n");
                    var errorResponseBody = JsonConvert.DeserializeObject<ValidationError>(stringData);

                    _errors.Add($"API returned fail validation: {res.StatusCode}\r\n{errorResponseBody!.Error}");

                    return (null, false);
                }

                var json = await res.Content.ReadAsStringAsync();
                _builder.AppendLine($"\n{json}\n");

                // A success status code is not enough: the body must also deserialize with Success
                // set to true.
                var obj = JsonConvert.DeserializeObject<ValidationResponse>(json);
                if (obj?.Success != true)
                {
                    _builder.AppendLine($"\nNo success from deserialize");
                    _errors.Add("No Success in deserialize data: " + json);
                    return (null, false);
                }

                // Only the signature, public key and timestamp are kept, which is all
                // VerifySignature needs.
                var proof = new ProofFile();
                proof.Signature = obj.Signature;
                proof.PublicKey = obj.PublicKey;
                proof.Timestamp = obj.Timestamp;

                var allText = JsonConvert.SerializeObject(proof, Formatting.Indented);

                // Overwrites any existing file, so later checks read this proof instead of calling
                // the service.
                await _fileProvider.WriteAllTextAsync(path, allText, Encoding.UTF8);

                _builder.AppendLine($"\nПроверка заверщена. Файл перезаписан:{allText}\n");

                // The false flag tells the caller this proof is fresh from the service, so a
                // normal check does not retry.
                return (proof, false);
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and write errors all end here as a missing proof.
                _builder.AppendLine($"Error validation request: {ex.Message}");
                _errors.Add("Error validation request: " + ex.Message);
                return (null, false);
            }
        }

        /// <summary>
        /// Refreshs the register async.
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            // Admins can revalidate on demand even when the process-wide cache is populated;
            // the latch still lets only one check run at a time.
            await _registerLatch.WaitAsync();
            try
            {
                // Runs the full check even when the cache is filled and overwrites the cache with
                // the new result. Retries and the longer timeout apply because the check is marked
                // as admin-initiated.
                await CheckRegistrationAsync(adminInitiated: true);
            }
            finally
            {
                _registerLatch.Release();
            }
        }

        /// <summary>
        /// Gets the message about licence async.
        /// </summary>
        public async Task<string> GetMessageAboutLicenceAsync()
        {
            // May start a full registration check if nothing is cached yet.
            var status = await GetLicenseStatusAsync();
            // A registered license gives an empty message.
            if (status is LicenseStatus.Registered)
            {
                return "";
            }

            if (status is LicenseStatus.Expired)
            {
                return await _localizationService.GetResourceAsync("customizable.system.licence.expired");
            }

            if (status is LicenseStatus.Unregistered)
            {
                return await _localizationService.GetResourceAsync("customizable.system.licence.unregistered");
            }

            if (status is LicenseStatus.TrialExpired)
            {
                return "Trial period expired. Please renew trial period or buy a serial number.";
            }

            if (status is LicenseStatus.BadSerialNumber)
            {
                return "No available serial number. Please check correct serial number and re-save plugin settings or buy a serial number.";
            }

            if (status is LicenseStatus.BadProof)
            {
                return "Registration failed. Please revalidate your serial number https://melvevo.com/licguide/";
            }

            if (status is LicenseStatus.Development)
            {
                return "Development mode is active.";
            }

            if (status is LicenseStatus.ContactToSupport)
            {
                return "No threads available. Please contact to support team ticket@melvevo.com";
            }

            // Returned for any status not listed above.
            return "Internal Error";
        }

        /// <summary>
        /// Renews the trial period async.
        /// </summary>
        public async Task<bool> RenewTrialPeriodAsync()
        {
            // Resets the debug trace and errors without touching the semaphore or the cached
            // status until the renewal succeeds.
            _builder = new StringBuilder();
            _errors.Clear();

            try
            {
                // Uses only the first store's url, normalized the same way as in the serial check.
                // Without any store, the default host is used.
                var store = (await _storeService.GetAllStoresAsync()).FirstOrDefault();
                var storeUrl = store?.Url ?? "";
                storeUrl = NormalizeStoreUrl(storeUrl);
                _builder.AppendLine($"Normalized key: {storeUrl}");

                var trialKey = TrialKey;
                // The current encoded trial start is sent as it is, or as an empty string when
                // there is none.
                var trstart = await _settingService.GetSettingByKeyAsync<string>(trialKey);
                _builder.AppendLine($"Load setting {trialKey} = {trstart}");

                // Fixed 15-second timeout, independent of the admin flag used for proof requests.
                var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
                client.Timeout = TimeSpan.FromSeconds(15);
                var reqObj = new RenewTrialRequest
                {
                    ProductSysName = PluginLog.SystemName2,
                    StoreUrl = storeUrl,
                    TrialStartEncoded = trstart ?? string.Empty
                };

                var jsonPayload = JsonConvert.SerializeObject(reqObj);

                var content = new StringContent(jsonPayload, Encoding.UTF8, MimeTypes.ApplicationJson);
                _builder.AppendLine($"{_apiUrl}\n");
                _builder.AppendLine($"{jsonPayload}\n");

                // On an HTTP error, the body is parsed only to take the service's error message
                // into _errors.
                var res = await client.PostAsync(_apiUrl + "/renew-trial", content);
                _builder.AppendLine($"\n{res.IsSuccessStatusCode}\n");
                if (res.IsSuccessStatusCode == false)
                {
                    var stringData = await res.Content.ReadAsStringAsync();
                    _builder.AppendLine($"\n{stringData}\n");
                    var resp = JsonConvert.DeserializeObject<RenewTrialResponse>(stringData);
                    _errors.Add($"API returned error: {res.StatusCode}\r\n{resp?.Error}");
                    return false;
                }

                var json = await res.Content.ReadAsStringAsync();
                _builder.AppendLine($"\n{json}\n");
                var obj = JsonConvert.DeserializeObject<RenewTrialResponse>(json);
                if (obj?.Success != true)
                {
                    _builder.AppendLine($"\nNo success from deserialize");
                    _errors.Add("API returned fail renew trial: " + (obj?.Error ?? json));
                    return false;
                }

                // The setting changes only when the service returns a new encoded start. Otherwise
                // the call still counts as a success.
                if (!string.IsNullOrEmpty(obj.TrialStartEncoded))
                {
                    // The existing setting is updated in place, so no second setting with the same
                    // name is added.
                    var twseting = await _settingService.GetSettingAsync(trialKey);
                    if (twseting != null)
                    {
                        twseting.Value = obj.TrialStartEncoded;
                        await _settingService.UpdateSettingAsync(twseting);
                        _builder.AppendLine($"\nSetting updated");
                    }
                    else
                    {
                        await _settingService.InsertSettingAsync(new Setting { Name = trialKey, StoreId = 0, Value = obj.TrialStartEncoded });
                        _builder.AppendLine($"\nSetting insert");
                    }
                }

                // Clearing both this instance's status and the process-wide cache makes the next
                // GetLicenseStatusAsync run a full check, which re-reads the new trial start. This
                // instance's store url and trial end remain until that check resets them.
                _status = null;
                _cachedStatus = null;
                _cachedStoreUrl = null;
                _cachedTrialPeriodEnd = null;

                _builder.AppendLine("\nSuccess renew trial");
                // True means the service accepted the renewal, not that the license status has
                // changed yet.
                return true;
            }
            catch (Exception ex)
            {
                _errors.Add("ALERT: " + ex.Message);
                _builder.AppendLine($"\nError renew trial\n{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes the to log async.
        /// </summary>
        public async Task WriteToLogAsync()
        {
            // Logs the message for the current status as a warning; for a registered license the
            // message is empty.
            await _logger.WarningAsync(await GetMessageAboutLicenceAsync());
        }

        #endregion Methods
    }

    #endregion Data test
}
