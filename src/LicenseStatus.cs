/*
 * License states; Registered is 1, then numbering restarts at 3 with Expired.
 */
namespace MelveVo.Plugin.Misc.Passkeys;

public enum LicenseStatus
{
    Unregistered = 0,
    Registered,
    Expired = 3,
    BadProof,
    BadSerialNumber,
    Development,
    ContactToSupport,
    TrialExpired
}
