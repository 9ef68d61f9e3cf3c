/*
 * Uninstall controller whose constructor, Initialize and Run do nothing; the container argument is
 * not kept.
 */
namespace Alvario.Modules.Uninstall;

using Infrastructure.Interfaces;

using Unity;

public class UninstallController : IUninstallOperation, IController
{
   public UninstallController(IUnityContainer container)
   {
   }

   public void Initialize()
   {
   }

   public void Run()
   {
   }
}
