/*
 * Lists eight outcomes of a license check, of which only Valid is success.
 */
namespace License.Core;

public enum LicenseStatus
{
    Valid,
    FileNotFound,
    Corrupt,
    UnsupportedVersion,
    InvalidSignature,
    Expired,
    WrongApp,
    WrongMachine
}
