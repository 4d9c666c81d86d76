using System.Net;
using Jint;
using Microsoft.AspNetCore.Mvc;

namespace Passkeys.Tests;

/// <summary>
/// Shows the plug-in's login button alone; the store's login page asks for it under a folder that the store cannot resolve
/// </summary>
public class LoginButtonPageController : Controller
{
    public IActionResult Index() => View("~/Plugins/Misc.Passkeys/Themes/Default/LoginButton.cshtml");
}

/// <summary>
/// The login button's script, run as the login page runs it: the page's address, the store's calls and a passkey on the device
/// </summary>
[Collection(nameof(Store))]
public class LoginButtonTests(Store store)
{
    private const string Page = """
        class URLSearchParams {
            constructor(query) { this.pairs = query.replace(/^\?/, '').split('&').filter(pair => pair).map(pair => pair.split('=').map(part => decodeURIComponent(part.replace(/\+/g, ' ')))); }
            get(name) { return this.pairs.find(([key]) => key === name)?.[1] ?? null; }
            [Symbol.iterator]() { return this.pairs[Symbol.iterator](); }
        }
        const elements = {};
        const document = {
            getElementById: id => elements[id] ??= { addEventListener: (type, handler) => elements[id][type] = handler },
            querySelector: () => ({ value: token })
        };
        const location = { search, href: '' };
        const window = { PublicKeyCredential: { parseRequestOptionsFromJSON: options => options } };
        const PublicKeyCredential = window.PublicKeyCredential;
        const navigator = { credentials: { get: async ({ publicKey }) => { const json = authenticator(JSON.stringify(publicKey)); return { toJSON: () => JSON.parse(json) }; } } };
        const fetch = async (url, { headers, body }) => { const text = post(url, headers.RequestVerificationToken, body); return { ok: text !== null, json: async () => JSON.parse(text) }; };
        """;

    /// <summary>
    /// Clicks the login button on the login page at the given address; where the page then goes
    /// </summary>
    private static async Task<string> SignInAsync(Browser browser, SoftwareAuthenticator authenticator, string loginUrl)
    {
        var (_, html) = await browser.GetAsync("/LoginButtonPage");
        await browser.GetAsync("/");
        string Post(string url, string token, string body)
        {
            using var response = browser.PostJsonAsync(url, body, token).GetAwaiter().GetResult();
            return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult() : null;
        }
        return await Task.Run(() =>
        {
            var engine = new Engine()
                .SetValue("search", new Uri(new Uri("http://localhost"), loginUrl).Query)
                .SetValue("token", browser.Token)
                .SetValue("authenticator", new Func<string, string>(authenticator.Get))
                .SetValue("post", new Func<string, string, string, string>(Post));
            engine.Execute(Page);
            engine.Execute(html[(html.IndexOf("<script>") + 8)..html.IndexOf("</script>")]);
            engine.Evaluate("elements['passkeys-sign-in'].click()").UnwrapIfPromise();
            return engine.Evaluate("location.href").AsString();
        });
    }

    [Fact]
    public async Task PasskeySignInReturnsToThePageTheStoreSentTheCustomerFrom()
    {
        await store.ConfigureAsync();
        var customer = store.Browser();
        await customer.RegisterAsync();
        var phone = new SoftwareAuthenticator();
        await customer.AddPasskeyAsync(phone);
        await customer.GetAsync("/logout");

        using var redirect = await customer.Client.GetAsync("/customer/info");
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        Assert.Equal("/customer/info", await SignInAsync(customer, phone, redirect.Headers.Location.OriginalString));
        Assert.True(await customer.IsSignedInAsync());

        // a return address outside the store ends on the home page
        await customer.GetAsync("/logout");
        Assert.Equal("/", await SignInAsync(customer, phone, "/login?ReturnUrl=https%3A%2F%2Fexample.org%2F"));
    }
}
