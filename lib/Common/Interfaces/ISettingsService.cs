/*
 * Hands out the user settings as one IUserSettings object, read and written through its
 * properties.
 */
namespace Alvario.Common.Interfaces;

using Infrastructure.Interfaces;

public interface ISettingsService
{
    IUserSettings GetUserSettings();
}
