namespace Alvario.Common.Uninstall.Parser;

using System;
using System.Collections.Generic;
using System.Threading;

using Data;

using Infrastructure.Uninstall.Leftovers;

/// <summary>
/// Turns a traced application's data into leftover items.
/// </summary>
public abstract class TracedLeftoversDataParser
{
    protected TracedLeftoversDataParser(ApplicationDataEntity applicationData, CancellationToken cancellationToken)
    {
        this.ApplicationData = applicationData;
        this.CancellationToken = cancellationToken;
    }

    protected ApplicationDataEntity ApplicationData { get; }

    protected CancellationToken CancellationToken { get; }

    public abstract List<ILeftoverItemModel> GetTracedInfo();

    public abstract List<ILeftoverItemModel> ValidateItems(IEnumerable<ILeftoverItemModel> items);

    public abstract List<ILeftoverItemModel> PopulateTracedChilds(IEnumerable<ILeftoverItemModel> items);
}
