/*
 * Exercises the passkey admin pages through a signed-in administrator browser: the JSON list grid
 * with its date, store and paging filters, the customer tab, settings scoped per store and per
 * language, the debug log, and access by non-administrators. TwoCustomersAsync builds the data the
 * grid tests search over. That data is two customers with three passkeys across two store hosts,
 * with one customer's records backdated in the database. ListAsync posts a search form and parses
 * the grid answer, and Emails reads the customer addresses from it. All test classes share the
 * Store collection fixture, so they run one after another against the same store and database.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Passkeys.Tests;

[Collection(nameof(Store))]
public class AdminTests(Store store)
{
    /// <summary>
    /// Posts the search fields as a form and parses the answer. The page argument is handed to
    /// Browser.PostAsync as its first argument and, like url, defaults to the list page; the
    /// customer tab calls pass the edit page and the tab-strip list action instead.
    /// </summary>
    private static async Task<JsonNode> ListAsync(Browser admin, Dictionary<string, string> search, string page = "/Admin/PasskeysAdmin/List", string url = "/Admin/PasskeysAdmin/List")
    {
        using var response = await admin.PostAsync(page, url, search);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Throws if the answer has no data array, so a grid call that failed shows up here rather than
    /// as an empty result.
    /// </summary>
    private static IEnumerable<string> Emails(JsonNode list) => list["data"].AsArray().Select(row => (string)row["customerEmail"]);

    /// <summary>
    /// Two customers with passkeys: the first with one in each store, the second with one in the first store
    /// </summary>
    private async Task<(string first, string second, int firstId)> TwoCustomersAsync()
    {
        await store.ConfigureAsync();
        var first = store.Browser();
        var firstEmail = await first.RegisterAsync();
        var phone = new SoftwareAuthenticator();
        await first.AddPasskeyAsync(phone);
        var secondStore = store.Browser("store2.localhost");
        await secondStore.SignInAsync(firstEmail, "secret123");
        // Signing in on the second host reuses the first customer's account. The authenticator
        // takes that host as its origin so its client data names the page it registers from.
        await secondStore.AddPasskeyAsync(new SoftwareAuthenticator("http://store2.localhost"));
        var second = store.Browser();
        var secondEmail = await second.RegisterAsync();
        var laptop = new SoftwareAuthenticator();
        await second.AddPasskeyAsync(laptop);
        // Backdates only the second customer's records, using the laptop's user handle read as an
        // Int32 as the customer id. The late-evening time must still match a search whose start
        // and end are that same day.
        await store.ScalarAsync("UPDATE PasskeysCredentialRecord SET CreatedOnUtc = @date WHERE CustomerId = @id", ("@date", new DateTime(2020, 1, 10, 23, 0, 0)), ("@id", BitConverter.ToInt32(laptop.UserHandle)));
        // The first customer's id comes from the phone's user handle in the same way.
        return (firstEmail, secondEmail, BitConverter.ToInt32(phone.UserHandle));
    }

    [Fact]
    public async Task ListSearchesByDatesAndStorePagesAndDeletes()
    {
        var (first, second, _) = await TwoCustomersAsync();
        var admin = await store.AdminAsync();
        var (_, html) = await admin.GetAsync("/Admin/PasskeysAdmin/List");
        // The store filter must offer the second store under value 2, the id the store search
        // below relies on.
        Assert.Contains("<option value=\"2\">Second store</option>", html);

        // With start and end on the backdated day, only the second customer's passkey matches; the
        // first customer's records keep their registration time.
        var day = Emails(await ListAsync(admin, new() { ["SearchStartDate"] = "2020-01-10", ["SearchEndDate"] = "2020-01-10" }));
        Assert.Contains(second, day);
        Assert.DoesNotContain(first, day);
        // A range after that day matches neither customer, as the other records were created at
        // run time.
        Assert.Empty(Emails(await ListAsync(admin, new() { ["SearchStartDate"] = "2020-01-11", ["SearchEndDate"] = "2020-01-31" })));
        var secondStore = await ListAsync(admin, new() { ["SearchStoreId"] = "2" });
        Assert.Contains(first, Emails(secondStore));
        Assert.DoesNotContain(second, Emails(secondStore));

        // A page size of 1000 fetches every record. Page 2 with size 1 must return the second row
        // of that full list. So pages count from 1, the order is stable, and recordsTotal counts
        // all matches rather than just the page.
        var all = await ListAsync(admin, new() { ["PageSize"] = "1000" });
        var pages = await ListAsync(admin, new() { ["Page"] = "2", ["PageSize"] = "1" });
        Assert.Equal((int)all["recordsTotal"], (int)pages["recordsTotal"]);
        Assert.Equal((int)all["data"][1]["id"], (int)pages["data"].AsArray().Single()["id"]);

        // Deletes the record shown on page 2; the delete posts straight to the Delete action with
        // no form fields.
        await admin.PostAsync("/Admin/PasskeysAdmin/List", $"/Admin/PasskeysAdmin/Delete/{(int)pages["data"][0]["id"]}");
        // An empty search counts every record, and the count must now be one fewer.
        Assert.Equal((int)all["recordsTotal"] - 1, (int)(await ListAsync(admin, new()))["recordsTotal"]);
    }

    [Fact]
    public async Task CustomerEditPageShowsAndDeletesThatCustomersPasskeys()
    {
        var (first, _, firstId) = await TwoCustomersAsync();
        var admin = await store.AdminAsync();
        var page = $"/Admin/Customer/Edit/{firstId}";
        Assert.Contains("passkeys-customer-panel", (await admin.GetAsync(page)).html);
        // The tab list filters on EntityId and must show the first customer twice, one row per
        // store.
        var list = await ListAsync(admin, new() { ["EntityId"] = firstId.ToString() }, page, "/Admin/PasskeysAdmin/AdminTabStripContentList");
        Assert.Equal([first, first], Emails(list));

        await admin.PostAsync(page, $"/Admin/PasskeysAdmin/Delete/{(int)list["data"][0]["id"]}");
        // Deleting one of them leaves exactly one passkey for that customer.
        Assert.Single(Emails(await ListAsync(admin, new() { ["EntityId"] = firstId.ToString() }, page, "/Admin/PasskeysAdmin/AdminTabStripContentList")));
    }

    [Fact]
    public async Task ConfigurationSavesForAllStoresOverridesForOneAndKeepsMessagesPerLanguage()
    {
        await store.ConfigureAsync();
        var admin = await store.AdminAsync();
        // Switches the administrator's store scope to the second store, so the following post
        // saves in that scope.
        await admin.GetAsync("/Admin/Setting/ChangeStoreScopeConfiguration?storeid=2&returnUrl=/Admin");
        // Posts Enabled off with its override flag for the second store, a default pop-up message,
        // and one message per language keyed by LanguageId.
        await admin.PostAsync("/Admin/PasskeysSettings/Configure", "/Admin/PasskeysSettings/Configure", new()
        {
            ["Enabled"] = "false", ["Enabled_OverrideForStore"] = "true", ["SolicitationMessagePopUp"] = "Try passkeys",
            ["Locales[0].LanguageId"] = "1", ["Locales[0].SolicitationMessagePopUp"] = "Try passkeys now",
            ["Locales[1].LanguageId"] = "2", ["Locales[1].SolicitationMessagePopUp"] = "Probieren Sie Passkeys"
        });
        var (_, html) = await admin.GetAsync("/Admin/PasskeysSettings/Configure");
        Assert.Contains("Probieren Sie Passkeys", html);
        Assert.Contains("Try passkeys now", html);
        // The override box must render checked; the pattern accepts the name and checked
        // attributes in either order.
        Assert.Matches("name=\"Enabled_OverrideForStore\"[^>]*checked|checked[^>]*name=\"Enabled_OverrideForStore\"", html);

        // the storefront follows: the second store has the plug-in off, the first keeps it on
        Assert.Equal(HttpStatusCode.OK, (await store.Browser("store2.localhost").GetAsync("/login")).status);
        // The first store keeps the plug-in on, which these tests read from its login page
        // answering with a server error.
        Assert.Equal(HttpStatusCode.InternalServerError, (await store.Browser().GetAsync("/login")).status);
        await admin.GetAsync("/Admin/Setting/ChangeStoreScopeConfiguration?storeid=2&returnUrl=/Admin");
        // Saving again in the second store's scope, with Enabled on and no override field, puts
        // its login page back into the plug-in-on state.
        await admin.PostAsync("/Admin/PasskeysSettings/Configure", "/Admin/PasskeysSettings/Configure", new() { ["Enabled"] = "true" });
        Assert.Equal(HttpStatusCode.InternalServerError, (await store.Browser("store2.localhost").GetAsync("/login")).status);
    }

    [Fact]
    public async Task DebugLogIsWrittenDownloadedAndCleared()
    {
        await store.ConfigureAsync(debug: true);
        var guest = store.Browser();
        await guest.GetAsync("/");
        // Because debug logging is on, a guest's options call writes a CreateAuthenticationOptions
        // entry to the log.
        await guest.PostJsonAsync("/passkeyspublic/createauthenticationoptions", "{}");
        var admin = await store.AdminAsync();
        Assert.Contains("CreateAuthenticationOptions", (await admin.GetAsync("/Admin/PasskeysSettings/GetLogFile")).html);
        // Clearing answers with a redirect back to the configuration page.
        using (var cleared = await admin.PostAsync("/Admin/PasskeysSettings/Configure", "/Admin/PasskeysSettings/ClearLogFile"))
            Assert.Equal("/Admin/PasskeysSettings/Configure", cleared.Headers.Location.OriginalString);
        Assert.DoesNotContain("CreateAuthenticationOptions", (await admin.GetAsync("/Admin/PasskeysSettings/GetLogFile")).html);
    }

    [Fact]
    public async Task MenuAndPagesAreForAdministratorsOnly()
    {
        await store.ConfigureAsync();
        var (_, html) = await (await store.AdminAsync()).GetAsync("/Admin/Plugin/List");
        Assert.Contains("href=\"/Admin/PasskeysAdmin/List\"", html);
        Assert.Contains("href=\"/Admin/PasskeysSettings/Configure\"", html);

        var customer = store.Browser();
        await customer.RegisterAsync();
        // A registered customer must not get an OK answer from any admin page, whether by GET or
        // by posting to the list.
        foreach (var url in new[] { "/Admin/PasskeysAdmin/List", "/Admin/PasskeysSettings/Configure", "/Admin/PasskeysSettings/GetLogFile", "/Admin/Common/Warnings" })
            Assert.NotEqual(HttpStatusCode.OK, (await customer.GetAsync(url)).status);
        using var list = await customer.PostAsync("/", "/Admin/PasskeysAdmin/List");
        Assert.NotEqual(HttpStatusCode.OK, list.StatusCode);
    }
}
