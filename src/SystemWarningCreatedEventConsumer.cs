using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Passkeys;

/// <summary>
/// Represents system warning creation event consumer
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _TestData;

    #region Ctor

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="testDataPlugin">Licence data</param>
    public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
    {
        _TestData = testDataPlugin;
    }
    #endregion

    /// <summary>
    /// Handle system warning creation event
    /// </summary>
    /// <param name="eventMessage">Event</param>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _TestData.GetMessageAboutLicenceAsync();
        //no information to display
        if (string.IsNullOrEmpty(message))
            return;

        //display license information to a store administrator only
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName} | {message}",
            DontEncode = true
        });
    }
}
