/*
 * Turns a traced application's files and folders into leftover items, checks them on disk, and
 * expands each existing folder into everything beneath it.
 */
namespace Alvario.Common.Uninstall.Parser;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Data;

using Infrastructure.Uninstall.Leftovers;

using Leftovers;

/// <summary>
/// The traced files and folders; a traced folder brings what lies inside it.
/// </summary>
public class TracedFilesAndFoldersLeftoversParser : TracedLeftoversDataParser
{
    public TracedFilesAndFoldersLeftoversParser(ApplicationDataEntity applicationData, CancellationToken cancellationToken)
        : base(applicationData, cancellationToken)
    {
    }

    public override List<ILeftoverItemModel> GetTracedInfo()
    {
        // Files come first, then folders; environment variables such as %APPDATA% are expanded,
        // and the token is checked as ToList pulls each path through the lazy select.
        return this.ApplicationData.Files.Concat(this.ApplicationData.Folders).Select(path =>
        {
            this.CancellationToken.ThrowIfCancellationRequested();
            return CreateItem(Environment.ExpandEnvironmentVariables(path), true);
        }).ToList();
    }

    protected override bool Exists(ILeftoverItemModel item)
    {
        return File.Exists(item.Path) || Directory.Exists(item.Path);
    }

    protected override IEnumerable<ILeftoverItemModel> GetChilds(ILeftoverItemModel item)
    {
        if (!Directory.Exists(item.Path))
        {
            return Enumerable.Empty<ILeftoverItemModel>();
        }

        // Every entry at every depth, marked as not traced; a file or a missing folder gives
        // nothing.
        return Directory.EnumerateFileSystemEntries(item.Path, "*", SearchOption.AllDirectories)
            .Select(path => CreateItem(path, false));
    }

    private static ILeftoverItemModel CreateItem(string path, bool isFromTrace)
    {
        // Trailing separators are trimmed so the name is the last segment: "C:\App\" becomes
        // "C:\App" named "App", where GetFileName alone would give an empty name.
        path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return new LeftoverItemModel(path, Path.GetFileName(path), isFromTrace, null);
    }
}
