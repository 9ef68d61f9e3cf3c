/*
 * An empty interface: it declares no members to implement.
 */
namespace Alvario.Infrastructure.Interfaces;

public interface IUninstallOperation
{
}
