/*
 * Kinds of installed-application event; label change is zero, the default.
 */
namespace Alvario.Modules.Uninstall.InstalledApplication
{
    public enum InstalledApplicationEventType
    {
        ApplicationLabelChanged = 0,
        ApplicationRemoved = 1
    }
}
