namespace Alvario.Data.LeftoversData;

using System;
using System.Collections.Generic;

using Common.Uninstall.Data;

/// <summary>
/// The traced leftovers database, Leftovers.db in the given folder.
/// </summary>
public class UnitOfWorkLeftovers : IDisposable
{
    public UnitOfWorkLeftovers(string folderDataBases, bool readOnly)
    {
    }

    public IEnumerable<ApplicationDataEntity> GetAllApplicationDataEntityByApp(string appName) => throw new NotImplementedException();

    public void Dispose()
    {
    }
}
