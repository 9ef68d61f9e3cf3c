namespace Alvario.Common.Uninstall.Parser;

using System;
using System.Collections.Generic;
using System.Threading;

using Data;

using Infrastructure.Uninstall.Leftovers;

public class TracedRegistryLeftoversParser : TracedLeftoversDataParser
{
    public TracedRegistryLeftoversParser(ApplicationDataEntity applicationData, CancellationToken cancellationToken)
        : base(applicationData, cancellationToken)
    {
    }

    public override List<ILeftoverItemModel> GetTracedInfo() => throw new NotImplementedException();

    public override List<ILeftoverItemModel> ValidateItems(IEnumerable<ILeftoverItemModel> items) => throw new NotImplementedException();

    public override List<ILeftoverItemModel> PopulateTracedChilds(IEnumerable<ILeftoverItemModel> items) => throw new NotImplementedException();
}
