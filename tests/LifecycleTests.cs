/*
 * Uninstalls and reinstalls the plug-in through the admin plugin list and compares database counts
 * before and after. It also checks that the named metadata HTTP client answers a failed request
 * with an empty success.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Passkeys.Tests;

[Collection(nameof(Store))]
public class LifecycleTests(Store store)
{
    /// <summary>
    /// Joins four counts with spaces: the credential table and its index, the plug-in's settings,
    /// the rows of one sign-in resource, and whether the widget is in the active widget list.
    /// Installed reads 2 6 2 1, and uninstalled reads 0 0 0 0.
    /// </summary>
    private async Task<string> StateAsync() => string.Join(" ",
        await store.ScalarAsync("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('PasskeysCredentialRecord', 'IX_Passkeys_Credential_CredentialId')"),
        await store.ScalarAsync("SELECT COUNT(*) FROM Setting WHERE Name LIKE 'passkeyssettings.%'"),
        await store.ScalarAsync("SELECT COUNT(*) FROM LocaleStringResource WHERE ResourceName = 'MelveVo.Plugin.Misc.Passkeys.Public.SignIn'"),
        await store.ScalarAsync("SELECT COUNT(*) FROM Setting WHERE Name = 'widgetsettings.activewidgetsystemnames' AND Value LIKE '%MelveVo.Misc.Passkeys%'"));

    [Fact]
    public async Task UninstallRemovesAndInstallRestoresTheTableSettingsResourcesAndWidget()
    {
        var admin = await store.AdminAsync();
        Assert.Equal("2 6 2 1", await StateAsync());
        Assert.Contains("href=\"http://localhost/Admin/PasskeysSettings/Configure\"", (await admin.GetAsync("/Admin/Plugin/List")).html);

        await admin.PostAsync("/Admin/Plugin/List", "/Admin/Plugin/Uninstall", new() { ["systemName"] = "MelveVo.Misc.Passkeys" });
        Assert.Equal("0 0 0 0", await StateAsync());

        await admin.PostAsync("/Admin/Plugin/List", "/Admin/Plugin/Install", new() { ["systemName"] = "MelveVo.Misc.Passkeys" });
        Assert.Equal("2 6 2 1", await StateAsync());
    }

    [Fact]
    public async Task MetadataClientTurnsTransportFailuresIntoAnEmptyAnswer()
    {
        var client = store.Services.GetRequiredService<IHttpClientFactory>().CreateClient(WebAuthn.Net.Configuration.DependencyInjection.WebAuthnServiceCollectionExtensions.FidoMetadataHttpClientName);
        // Nothing is expected to answer on port 9, yet the client must return a success status
        // with an empty body.
        using var response = await client.GetAsync("http://localhost:9/blob");
        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal("", await response.Content.ReadAsStringAsync());
    }
}
