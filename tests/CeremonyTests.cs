/*
 * Replays the calls the storefront scripts make as extension methods on Browser: an options call
 * first, then a completion answered by a SoftwareAuthenticator. It also adds raw SQL access to the
 * store's SQLite database for backdating and blocking customers. CeremonyTests runs registration
 * and sign-in end to end and checks that tampered, unknown, replayed and blocked attempts are
 * refused with BadRequest. Each completion depends on the options call made just before it on the
 * same browser, because the authenticator answers that call's challenge.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Passkeys.Tests;

public static class PasskeyCalls
{
    /// <summary>
    /// Registers a passkey for the signed-in customer as the Passkeys page's script does
    /// </summary>
    public static async Task<HttpResponseMessage> AddPasskeyAsync(this Browser browser, SoftwareAuthenticator authenticator)
    {
        // The options answer is asserted OK so a failed start is reported before the completion is
        // built from its challenge. The completion response is returned undisposed, and the caller
        // owns it.
        using var options = await browser.PostJsonAsync("/passkeyspublic/createregistrationoptions", "{}");
        Assert.Equal(HttpStatusCode.OK, options.StatusCode);
        return await browser.PostJsonAsync("/passkeyspublic/completeregistration", authenticator.Create(await options.Content.ReadAsStringAsync()));
    }

    /// <summary>
    /// Signs in with a passkey as the login button's script does; the answer to the completing call
    /// </summary>
    public static async Task<HttpResponseMessage> SignInWithPasskeyAsync(this Browser browser, SoftwareAuthenticator authenticator, Func<string, string> tamper = null)
    {
        // Loads a page first, as a browser would before the login script runs.
        await browser.GetAsync("/");
        using var options = await browser.PostJsonAsync("/passkeyspublic/createauthenticationoptions", "{}");
        Assert.Equal(HttpStatusCode.OK, options.StatusCode);
        var response = authenticator.Get(await options.Content.ReadAsStringAsync());
        // When a tamper function is given, it rewrites the finished response JSON before it is
        // posted; without one the JSON goes unchanged.
        return await browser.PostJsonAsync("/passkeyspublic/completeauthentication?returnUrl=%2Fcustomer%2Finfo", (tamper ?? (r => r))(response));
    }

    /// <summary>
    /// A customer counts as signed in when the home page shows a logout link.
    /// </summary>
    public static async Task<bool> IsSignedInAsync(this Browser browser) => (await browser.GetAsync("/")).html.Contains("/logout");

    /// <summary>
    /// Runs SQL on the store's database; the first column of the first row
    /// </summary>
    public static async Task<object> ScalarAsync(this Store store, string sql, params (string name, object value)[] parameters)
    {
        // Opens a new connection to nop.db in the store's data folder on every call. UPDATE
        // statements give null, since ExecuteScalar has no row to read.
        await using var connection = new SqliteConnection($"Data Source={Path.Combine(store.DataFolder, "nop.db")}");
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return await command.ExecuteScalarAsync();
    }
}

[Collection(nameof(Store))]
public class CeremonyTests(Store store)
{
    /// <summary>
    /// Flips the lowest bit of the last signature byte. The JSON stays well formed, but the
    /// signature no longer verifies.
    /// </summary>
    private static string Tamper(string response)
    {
        var json = JsonNode.Parse(response);
        var signature = System.Buffers.Text.Base64Url.DecodeFromChars((string)json["response"]["signature"]);
        signature[^1] ^= 1;
        json["response"]["signature"] = SoftwareAuthenticator.B64(signature);
        return json.ToJsonString();
    }

    [Fact]
    public async Task CustomerRegistersTwoPasskeysAndSignsInWithEither()
    {
        await store.ConfigureAsync();
        var customer = store.Browser();
        await customer.RegisterAsync();
        var phone = new SoftwareAuthenticator();
        var laptop = new SoftwareAuthenticator();
        Assert.Equal(HttpStatusCode.OK, (await customer.AddPasskeyAsync(phone)).StatusCode);

        // the second options exclude the first passkey
        using var options = await customer.PostJsonAsync("/passkeyspublic/createregistrationoptions", "{}");
        // After one registration, the exclusion list must hold exactly the phone's credential id,
        // base64url encoded.
        var excluded = JsonNode.Parse(await options.Content.ReadAsStringAsync())["excludeCredentials"].AsArray();
        Assert.Equal(SoftwareAuthenticator.B64(phone.CredentialId), (string)excluded.Single()["id"]);
        Assert.Equal(HttpStatusCode.OK, (await customer.AddPasskeyAsync(laptop)).StatusCode);

        // Each pass signs out and checks the browser is a guest. It then signs in with one passkey
        // and expects the returnUrl from the query string back in the JSON.
        foreach (var authenticator in new[] { phone, laptop })
        {
            await customer.GetAsync("/logout");
            Assert.False(await customer.IsSignedInAsync());
            using var signIn = await customer.SignInWithPasskeyAsync(authenticator);
            Assert.Equal(HttpStatusCode.OK, signIn.StatusCode);
            Assert.Equal("/customer/info", (string)JsonNode.Parse(await signIn.Content.ReadAsStringAsync())["returnUrl"]);
            Assert.True(await customer.IsSignedInAsync());
        }
    }

    [Fact]
    public async Task BadAssertionsUnknownPasskeysAndBlockedCustomersAreRefused()
    {
        await store.ConfigureAsync();
        var customer = store.Browser();
        await customer.RegisterAsync();
        var phone = new SoftwareAuthenticator();
        await customer.AddPasskeyAsync(phone);
        // the same passkey is not registered twice in a store
        await customer.GetAsync("/");
        // Registering the phone's credential a second time for the same customer and store must
        // fail.
        Assert.Equal(HttpStatusCode.BadRequest, (await customer.AddPasskeyAsync(phone)).StatusCode);
        await customer.GetAsync("/logout");

        var guest = store.Browser();
        // a tampered signature
        Assert.Equal(HttpStatusCode.BadRequest, (await guest.SignInWithPasskeyAsync(phone, Tamper)).StatusCode);
        // an unknown passkey, and one whose user handle names another customer
        Assert.Equal(HttpStatusCode.BadRequest, (await guest.SignInWithPasskeyAsync(new SoftwareAuthenticator { UserHandle = phone.UserHandle })).StatusCode);
        // a replayed ceremony
        await guest.GetAsync("/");
        using var options = await guest.PostJsonAsync("/passkeyspublic/createauthenticationoptions", "{}");
        var response = phone.Get(await options.Content.ReadAsStringAsync());
        // The same response is posted twice. The first post succeeds, and the second must fail
        // even though its signature is valid.
        Assert.Equal(HttpStatusCode.OK, (await guest.PostJsonAsync("/passkeyspublic/completeauthentication", response)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await guest.PostJsonAsync("/passkeyspublic/completeauthentication", response)).StatusCode);

        // a locked, an inactive and a deleted customer
        var customerId = BitConverter.ToInt32(phone.UserHandle);
        // Each block is set alone and undone before the next, so each refusal comes from that one
        // condition. The @until parameter is passed every time, and only the first statement uses
        // it.
        foreach (var block in new[] { "CannotLoginUntilDateUtc = @until", "Active = 0", "Deleted = 1" })
        {
            await store.ScalarAsync($"UPDATE Customer SET {block} WHERE Id = @id", ("@id", customerId), ("@until", DateTime.UtcNow.AddHours(1)));
            Assert.Equal(HttpStatusCode.BadRequest, (await store.Browser().SignInWithPasskeyAsync(phone)).StatusCode);
            await store.ScalarAsync("UPDATE Customer SET CannotLoginUntilDateUtc = NULL, Active = 1, Deleted = 0 WHERE Id = @id", ("@id", customerId));
        }
        // With all three blocks undone, the same passkey signs in again; every Get raised the sign
        // count, so the counter has kept increasing across attempts.
        Assert.Equal(HttpStatusCode.OK, (await store.Browser().SignInWithPasskeyAsync(phone)).StatusCode);
    }
}
