/*
 * A leftover record fixed at construction, except the holder program, which is set afterwards.
 */
namespace Alvario.Common.Uninstall.Leftovers;

using Infrastructure.Uninstall.Interfaces;
using Infrastructure.Uninstall.Leftovers;

public class LeftoverItemModel : ILeftoverItemModel
{
    /// <summary>
    /// For a registry value both name and valueName carry the value's name; files, folders and keys
    /// pass a null valueName, so Id falls back to Path.
    /// </summary>
    public LeftoverItemModel(string path, string name, bool isFromTrace, string valueName)
    {
        this.Path = path;
        this.Name = name;
        this.IsFromTrace = isFromTrace;
        this.ValueName = valueName;
    }

    /// <summary>
    /// The path, or "path\value name" for a registry value.
    /// </summary>
    public string Id => string.IsNullOrEmpty(this.ValueName) ? this.Path : $@"{this.Path}\{this.ValueName}";

    public string Path { get; }

    public string Name { get; }

    public string ValueName { get; }

    public bool IsFromTrace { get; }

    public IInstalledProgramModel LeftoverHolder { get; set; }
}
