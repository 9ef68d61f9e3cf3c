/*
 * Three named kinds of finished uninstall; JustOpenUninstaller is the default, zero.
 */
namespace Alvario.Infrastructure.Uninstall;

public enum UninstallFullyFinishedType
{
    JustOpenUninstaller,
    InformationFromTraceUsed,
    BothLeftoversWithNewMarketDash
}
