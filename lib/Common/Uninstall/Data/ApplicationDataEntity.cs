namespace Alvario.Common.Uninstall.Data;

using System.Collections.Generic;

/// <summary>
/// What a program was traced to leave: paths may hold environment variables, and a registry
/// value is "key path\value name".
/// </summary>
public class ApplicationDataEntity
{
    public int Id { get; set; }

    public string AppName { get; set; }

    public string AppVersion { get; set; }

    public string AppPlatform { get; set; }

    public List<string> Files { get; set; } = new List<string>();

    public List<string> Folders { get; set; } = new List<string>();

    public List<string> RegistryKeys { get; set; } = new List<string>();

    public List<string> RegistryValues { get; set; } = new List<string>();
}
