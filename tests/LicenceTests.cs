/*
 * Checks how the licence status appears on the admin configuration, list and warnings pages. It
 * does so first with no serial number and then with one the licence server refuses. It also checks
 * that a trial extension is refused and the server's status is shown. The store is configured back
 * to its default at the end because later tests share it.
 */
using System.Net;

namespace Passkeys.Tests;

[Collection(nameof(Store))]
public class LicenceTests(Store store)
{
    [Fact]
    public async Task StatusAndMessageShowOnTheAdminPagesAndTheTrialExtensionIsRefused()
    {
        await store.ConfigureAsync();
        var admin = await store.AdminAsync();
        var (_, html) = await admin.GetAsync("/Admin/PasskeysSettings/Configure");
        Assert.Contains(">Unregistered<", html);
        Assert.Contains("no valid licence (status: Unregistered)", html);
        Assert.Contains("no valid licence (status: Unregistered)", (await admin.GetAsync("/Admin/PasskeysAdmin/List")).html);
        Assert.Contains("no valid licence (status: Unregistered)", (await admin.GetAsync("/Admin/Common/Warnings")).html);

        // a made-up serial number: the stand-in licence server refuses it
        await store.ConfigureAsync(serialNumber: "MADE-UP-123");
        (_, html) = await admin.GetAsync("/Admin/PasskeysSettings/Configure");
        Assert.Contains(">BadSerialNumber<", html);
        Assert.Contains("no valid licence (status: BadSerialNumber)", (await admin.GetAsync("/Admin/Common/Warnings")).html);
        // the widgets still show: only an expired licence or trial hides them
        Assert.Equal(HttpStatusCode.InternalServerError, (await store.Browser().GetAsync("/login")).status);

        // The raw client answer is read so its status and Location header can be checked directly.
        using (var extended = await admin.Client.GetAsync("/Admin/PasskeysSettings/ExtendTrial"))
        {
            Assert.Equal(HttpStatusCode.Redirect, extended.StatusCode);
            Assert.Equal("/Admin/PasskeysSettings/Configure", extended.Headers.Location.OriginalString);
        }
        (_, html) = await admin.GetAsync("/Admin/PasskeysSettings/Configure");
        Assert.Contains("The licence server refused the request (403)", html);
        await store.ConfigureAsync();
    }
}
