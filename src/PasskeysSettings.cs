/*
 * Persisted plugin configuration. Enabled and EnablePopUpPageMessage decide the widget zones, and
 * Version records the last release stamped.
 */
using Nop.Core.Configuration;
using System;

namespace MelveVo.Plugin.Misc.Passkeys;

public class PasskeysSettings : ISettings
{
    public bool Enabled { get; set; }
    public bool EnablePopUpPageMessage { get; set; }
    public string SolicitationMessagePopUp { get; set; }

    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
    public int Version { get; set; }
}
