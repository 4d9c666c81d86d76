using System.Net;
using System.Text.RegularExpressions;

namespace Passkeys.Tests;

/// <summary>
/// The public widgets and the customer's Passkeys page. The plug-in asks for its public views under a hidden folder
/// name that the store cannot resolve, so a page where a widget shows fails naming the view that was asked for.
/// </summary>
[Collection(nameof(Store))]
public class PublicWidgetTests(Store store)
{
    /// <summary>
    /// The plug-in view that a page asked for; null when the page rendered without one
    /// </summary>
    private static async Task<string> WidgetAsync(Browser browser, string url)
    {
        var (status, html) = await browser.GetAsync(url);
        var view = Regex.Match(html, @"Themes\\Default\\(\w+)\.cshtml").Groups[1].Value;
        Assert.Equal(view == "" ? HttpStatusCode.OK : HttpStatusCode.InternalServerError, status);
        return view == "" ? null : view;
    }

    [Fact]
    public async Task WidgetsFollowTheSettingsZonesAndCustomers()
    {
        var guest = store.Browser();
        await store.ConfigureAsync(enabled: false);
        Assert.Null(await WidgetAsync(guest, "/login"));
        Assert.Null(await WidgetAsync(guest, "/register"));

        await store.ConfigureAsync();
        Assert.Equal("LoginButton", await WidgetAsync(guest, "/login"));
        Assert.Equal("SolicitationMessage", await WidgetAsync(guest, "/register"));
        Assert.Null(await WidgetAsync(guest, "/"));

        var customer = store.Browser();
        await customer.RegisterAsync();
        Assert.Equal("CustomerPasskey", await WidgetAsync(customer, "/customer/info"));
        Assert.Equal("Passkeys", await WidgetAsync(customer, "/passkeyspublic/passkeysconfigure"));
        Assert.Equal("SolicitationMessage", await WidgetAsync(customer, "/register"));
        var phone = new SoftwareAuthenticator();
        await customer.AddPasskeyAsync(phone);
        Assert.Null(await WidgetAsync(customer, "/register"));

        // the pop-up: at the end of every page for customers without a passkey, once
        await store.ConfigureAsync(popUp: true);
        Assert.Null(await WidgetAsync(guest, "/"));
        Assert.Null(await WidgetAsync(customer, "/"));
        var other = store.Browser();
        await other.RegisterAsync();
        Assert.Equal("SolicitationMessagePopUp", await WidgetAsync(other, "/"));
        other.Client.DefaultRequestHeaders.Add("Cookie", "melvevo.passkeys.popupwindow=true");
        Assert.Null(await WidgetAsync(other, "/"));

        // removing the passkey clears the kept "has a passkey" answer
        await store.ConfigureAsync();
        await customer.PostAsync("/", "/passkeyspublic/passkeysremove/" + await PasskeyIdAsync(phone));
        Assert.Equal("SolicitationMessage", await WidgetAsync(customer, "/register"));
    }

    [Fact]
    public async Task CustomersRemoveOnlyTheirOwnPasskeys()
    {
        await store.ConfigureAsync();
        Assert.Equal(HttpStatusCode.Redirect, (await store.Browser().GetAsync("/passkeyspublic/passkeysconfigure")).status);

        var owner = store.Browser();
        await owner.RegisterAsync();
        var phone = new SoftwareAuthenticator();
        await owner.AddPasskeyAsync(phone);
        var id = await PasskeyIdAsync(phone);

        var other = store.Browser();
        await other.RegisterAsync();
        using (var response = await other.PostAsync("/", $"/passkeyspublic/passkeysremove/{id}"))
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.NotNull(await PasskeyIdAsync(phone));

        await owner.PostAsync("/", $"/passkeyspublic/passkeysremove/{id}");
        Assert.Null(await PasskeyIdAsync(phone));
    }

    private async Task<long?> PasskeyIdAsync(SoftwareAuthenticator authenticator) =>
        (long?)await store.ScalarAsync("SELECT Id FROM PasskeysCredentialRecord WHERE CredentialId = @id", ("@id", authenticator.CredentialId));
}
