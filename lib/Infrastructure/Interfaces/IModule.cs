namespace Alvario.Infrastructure.Interfaces;

using Unity;

/// <summary>
/// A module that the host loads registers its types in the host's container.
/// </summary>
public interface IModule
{
    void Register(IUnityContainer container);
}
