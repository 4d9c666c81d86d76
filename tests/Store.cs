using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Passkeys.Tests;

/// <summary>
/// The stand-in store with the plug-in, as the store loads it, on a database of its own; one for all tests
/// </summary>
public class Store : WebApplicationFactory<Program>
{
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("passkeys-tests").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Nop", $"Data Source={Path.Combine(DataFolder, "nop.db")}");
        builder.UseSetting("Passkeys:LicenceServerUrl", "http://localhost/licence-server/");
        // the licence client reaches the store's stand-in licence server inside the test server
        builder.ConfigureTestServices(services =>
        {
            services.AddHttpClient("TestDataPlugin").ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler());
            services.AddControllersWithViews().AddApplicationPart(typeof(Store).Assembly);
        });
    }

    public Browser Browser(string host = "localhost") =>
        new(CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri($"http://{host}") }));

    /// <summary>
    /// Signs the administrator in
    /// </summary>
    public async Task<Browser> AdminAsync(string host = "localhost")
    {
        var admin = Browser(host);
        await admin.SignInAsync("admin@example.com", "admin123");
        return admin;
    }

    /// <summary>
    /// Saves the plug-in's settings for all stores from the configuration page, as an administrator does
    /// </summary>
    public async Task ConfigureAsync(bool enabled = true, bool popUp = false, string serialNumber = "", bool debug = false)
    {
        var admin = await AdminAsync();
        await admin.GetAsync("/Admin/Setting/ChangeStoreScopeConfiguration?storeid=0&returnUrl=/Admin");
        await admin.PostAsync("/Admin/PasskeysSettings/Configure", "/Admin/PasskeysSettings/Configure", new()
        {
            ["Enabled"] = enabled.ToString(), ["EnablePopUpPageMessage"] = popUp.ToString(), ["showDebugInfo"] = debug.ToString(),
            ["SolicitationMessagePopUp"] = "Try passkeys", ["SerialNumber"] = serialNumber
        });
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(DataFolder))
            Directory.Delete(DataFolder, true);
    }
}

[CollectionDefinition(nameof(Store))]
public class StoreCollection : ICollectionFixture<Store>;

/// <summary>
/// A visitor of the store: cookies, the antiforgery token of the last page, forms
/// </summary>
public partial class Browser(HttpClient client)
{
    public HttpClient Client { get; } = client;
    public string Token { get; private set; }

    [GeneratedRegex("name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"")]
    private static partial Regex TokenRegex();

    public async Task<(HttpStatusCode status, string html)> GetAsync(string url)
    {
        using var response = await Client.GetAsync(url);
        var html = await response.Content.ReadAsStringAsync();
        if (TokenRegex().Match(html) is { Success: true } match)
            Token = WebUtility.HtmlDecode(match.Groups[1].Value);
        return (response.StatusCode, html);
    }

    /// <summary>
    /// Posts a form with the antiforgery token of the page the form is on
    /// </summary>
    public async Task<HttpResponseMessage> PostAsync(string page, string url, Dictionary<string, string> fields = null)
    {
        await GetAsync(page);
        fields ??= new();
        fields["__RequestVerificationToken"] = Token;
        return await Client.PostAsync(url, new FormUrlEncodedContent(fields));
    }

    /// <summary>
    /// Posts JSON with the antiforgery token in the header, as the plug-in's scripts do; the last page's token unless one is given
    /// </summary>
    public async Task<HttpResponseMessage> PostJsonAsync(string url, string json, string token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        request.Headers.Add("RequestVerificationToken", token ?? Token);
        return await Client.SendAsync(request);
    }

    public async Task SignInAsync(string email, string password)
    {
        using var response = await PostAsync("/", "/login", new() { ["Email"] = email, ["Password"] = password });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        await GetAsync("/");
    }

    /// <summary>
    /// Registers a new customer, who is then signed in
    /// </summary>
    public async Task<string> RegisterAsync()
    {
        var email = $"{Guid.NewGuid():N}@example.com";
        using var response = await PostAsync("/", "/register", new() { ["Email"] = email, ["Password"] = "secret123", ["FirstName"] = "Test", ["LastName"] = "Customer" });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        await GetAsync("/");
        return email;
    }
}
