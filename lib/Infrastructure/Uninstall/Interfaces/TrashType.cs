namespace Alvario.Infrastructure.Uninstall.Interfaces;

public enum TrashType
{
    None,
    ApplicationRoot,
    App,
    Initial,
    Files,
    FilesAndFolders,
    Folder,
    Registry,
    RegistryKey,
    RegistryValue,

    // The batch view model hands each disintegrator the groups under one name and the
    // disintegrator keeps them under the other, and a file counts like a folder, so these
    // names share their values.
    FileSystem = FilesAndFolders,
    File = FilesAndFolders,
    Wow6432Key = Registry
}
