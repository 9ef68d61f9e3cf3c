/*
 * Opens the LiteDB file of traced leftovers and finds the traced data recorded for a program name;
 * a read-only open that finds no file leaves no database.
 */
namespace Alvario.Data.LeftoversData;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Common.Uninstall.Data;

using LiteDB;

/// <summary>
/// The traced leftovers database, Leftovers.db in the given folder.
/// </summary>
public class UnitOfWorkLeftovers : IDisposable
{
    private const string FileName = "Leftovers.db";

    private const string CollectionName = "ApplicationsData";

    private readonly LiteDatabase? database;

    /// <summary>
    /// Read-only, a missing file is not created: there is then no data.
    /// </summary>
    public UnitOfWorkLeftovers(string folderDataBases, bool readOnly)
    {
        var fileName = Path.Combine(folderDataBases, FileName);
        if (readOnly && !File.Exists(fileName))
        {
            return;
        }

        this.database = new LiteDatabase(new ConnectionString { Filename = fileName, ReadOnly = readOnly });
    }

    public IEnumerable<ApplicationDataEntity> GetAllApplicationDataEntityByApp(string appName)
    {
        if (this.database == null)
        {
            return new List<ApplicationDataEntity>();
        }

        // LOWER on both sides makes the name match ignore case, so "MyApp" finds "myapp"; the name
        // is bound as parameter @0, not pasted into the expression, and results are read into a
        // list before returning.
        return this.database.GetCollection<ApplicationDataEntity>(CollectionName)
            .Find(BsonExpression.Create("LOWER($.AppName) = LOWER(@0)", new BsonValue(appName)))
            .ToList();
    }

    public void Dispose()
    {
        this.database?.Dispose();
    }
}
