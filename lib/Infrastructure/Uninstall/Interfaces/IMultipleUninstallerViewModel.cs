/*
 * Declares no members; a type can implement it with no code.
 */
namespace Alvario.Infrastructure.Uninstall.Interfaces;

public interface IMultipleUninstallerViewModel
{
}
