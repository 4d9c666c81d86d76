using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.Passkeys;

/// <summary>
/// Licence client: asks the licence server for the status of the serial number for this store
/// </summary>
public class TestDataPlugin
{
    #region Fields

    private const string LICENCE_PREFIX = "MelveVo.Licence.";
    private static CacheKey LicenceCacheKey => new(LICENCE_PREFIX + "{0}-{1}", LICENCE_PREFIX);

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly List<string> _errors = new();
    private string _debug = string.Empty;
    private string _trialPeriodEnd;

    #endregion

    #region Ctor

    public TestDataPlugin(IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
    }

    #endregion

    #region Utilities

    private record LicenceAnswer(string Status, string TrialEnd);

    /// <summary>
    /// Posts a request to the licence server
    /// </summary>
    /// <param name="action">Server action</param>
    /// <param name="serialNumber">Serial number</param>
    /// <returns>The answer; null when the server refused it or could not be reached</returns>
    private async Task<(LicenceAnswer answer, LicenseStatus failure)> AskServerAsync(string action, string serialNumber)
    {
        var request = new { serialNumber, storeUrl = await GetStoreUrlAsync() };
        var url = $"{_configuration["Passkeys:LicenceServerUrl"]?.TrimEnd('/')}/{action}";
        _debug = $"POST {url} {JsonSerializer.Serialize(request)}";
        try
        {
            using var response = await _httpClientFactory.CreateClient(nameof(TestDataPlugin)).PostAsJsonAsync(url, request);
            var body = await response.Content.ReadAsStringAsync();
            _debug += $" -> {(int)response.StatusCode} {body}";
            if (!response.IsSuccessStatusCode)
            {
                _errors.Add($"The licence server refused the request ({(int)response.StatusCode}): {body}");
                return (null, LicenseStatus.BadSerialNumber);
            }

            return (JsonSerializer.Deserialize<LicenceAnswer>(body, JsonSerializerOptions.Web), LicenseStatus.BadProof);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or UriFormatException)
        {
            _debug += $" -> {ex.Message}";
            _errors.Add($"The licence server could not be reached: {ex.Message}");
            return (null, LicenseStatus.ContactToSupport);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the licence status: Unregistered without a serial number, else the server's answer
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var serialNumber = (await _settingService.LoadSettingAsync<PasskeysSettings>()).SerialNumber;
        if (string.IsNullOrWhiteSpace(serialNumber))
            return LicenseStatus.Unregistered;

        var key = _staticCacheManager.PrepareKeyForDefaultCache(LicenceCacheKey, serialNumber, await GetStoreUrlAsync());
        (LicenseStatus status, string trialEnd) kept = await _staticCacheManager.GetAsync(key, async () =>
        {
            var (answer, failure) = await AskServerAsync("check", serialNumber);
            var status = answer is not null && Enum.TryParse<LicenseStatus>(answer.Status, true, out var given) ? given : failure;
            return (status, answer?.TrialEnd);
        });
        _trialPeriodEnd = kept.trialEnd;

        return kept.status;
    }

    /// <summary>
    /// Gets the message for the administrator; empty for a valid licence
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        if (status == LicenseStatus.Registered)
            return string.Empty;

        return string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.Passkeys.Licence.Message"), status);
    }

    /// <summary>
    /// Gets the URL of the current store
    /// </summary>
    public async Task<string> GetStoreUrlAsync()
    {
        return (await _storeContext.GetCurrentStoreAsync()).Url;
    }

    /// <summary>
    /// Gets the trial end that the server gave with the last status; empty when none
    /// </summary>
    public string GetTrialPeriodEnd() => _trialPeriodEnd ?? string.Empty;

    /// <summary>
    /// Forgets the kept status, so that the next call asks the server again
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync(LICENCE_PREFIX);
        await GetLicenseStatusAsync();
    }

    /// <summary>
    /// Asks the server to extend the trial
    /// </summary>
    /// <returns>True when the server extended it</returns>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        var (answer, _) = await AskServerAsync("trial", (await _settingService.LoadSettingAsync<PasskeysSettings>()).SerialNumber);
        if (answer is null)
            return false;

        await _staticCacheManager.RemoveByPrefixAsync(LICENCE_PREFIX);
        return true;
    }

    /// <summary>
    /// Gets what was asked and answered last
    /// </summary>
    public string GetDebug() => _debug;

    /// <summary>
    /// Gets a value indicating whether the last request failed
    /// </summary>
    public bool HasErrors() => _errors.Count > 0;

    /// <summary>
    /// Gets the errors of the requests
    /// </summary>
    public IList<string> GetErrors() => _errors;

    #endregion
}
