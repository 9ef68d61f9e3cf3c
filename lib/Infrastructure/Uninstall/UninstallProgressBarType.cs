/*
 * Progress bar kind; None, zero, is the default value.
 */
namespace Alvario.Infrastructure.Uninstall;

public enum UninstallProgressBarType
{
    None,
    Quick,
    MarketDash
}
