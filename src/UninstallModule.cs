/*
 * Registers the uninstall module's view models, explorers and event sources with the Unity
 * container.
 */
namespace Alvario.Modules.Uninstall;

using Common;

using Explorer;

using Infrastructure.Interfaces;
using Infrastructure.Uninstall.Interfaces;

using InstalledProgram;

using Unity;
using Unity.Lifetime;

using AvailablePrograms;

public class UninstallModule : IModule
{
    public UninstallModule()
    {
    }

    public void Register(
        IUnityContainer container)
    {
        container.RegisterType<IInstalledProgramViewModel, InstalledProgramViewModel>();

        // This named registration with a container-controlled lifetime gives one shared instance
        // under that name. The unnamed registration below gives a new EventSource on each resolve.
        container.RegisterType<IEventSource, EventSource>(
            "uninstall-event-source",
            new ContainerControlledLifetimeManager());

        container.RegisterType<IEventSource, EventSource>();
        
        container.RegisterType<IInstalledProgramsExplorer, InstalledProgramsExplorer>();

        // The available-programs view model and the common explorer are single instances within
        // this container. The other mappings create a fresh instance on each resolve.
        container.RegisterType<IAvailableProgramsViewModel, AvailableProgramsViewModel>(
            new ContainerControlledLifetimeManager());

        container.RegisterType<ICommonInstalledProgramsExplorer, CommonInstalledProgramsExplorer>(
            new ContainerControlledLifetimeManager());
    }
}
