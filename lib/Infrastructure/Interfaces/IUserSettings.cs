/*
 * Two read-write user settings: a long TotalCleaned and a bool flag.
 */
namespace Alvario.Infrastructure.Interfaces;

public interface IUserSettings
{
    long TotalCleaned { get; set; }

    bool MultiUninstallerWasFullyUsedAtOnce { get; set; }
}
