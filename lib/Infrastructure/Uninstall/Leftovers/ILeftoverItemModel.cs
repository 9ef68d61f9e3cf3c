namespace Alvario.Infrastructure.Uninstall.Leftovers;

using Interfaces;

/// <summary>
/// One leftover found on disk or in the registry, and the program that left it.
/// </summary>
public interface ILeftoverItemModel
{
    string Id { get; }

    string Path { get; }

    string Name { get; }

    string ValueName { get; }

    bool IsFromTrace { get; }

    IInstalledProgramModel LeftoverHolder { get; set; }
}
