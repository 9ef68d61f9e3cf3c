/*
 * Base of the traced-leftover parsers: a subclass lists the traced items and says how to test one
 * for existence and how to list what lies beneath it, and the base turns these into filtered and
 * expanded lists, checking the cancellation token at each item.
 */
namespace Alvario.Common.Uninstall.Parser;

using System;
using System.Collections.Generic;
using System.Linq;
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

    /// <summary>
    /// The items that exist.
    /// </summary>
    public List<ILeftoverItemModel> ValidateItems(IEnumerable<ILeftoverItemModel> items)
    {
        return items.Where(item =>
        {
            this.CancellationToken.ThrowIfCancellationRequested();
            return this.Exists(item);
        }).ToList();
    }

    /// <summary>
    /// The items, then what lies below them (not traced), each once.
    /// </summary>
    public List<ILeftoverItemModel> PopulateTracedChilds(IEnumerable<ILeftoverItemModel> items)
    {
        // Materialized once, since the items are walked twice: as themselves and again for their
        // children.
        var tracedItems = items.ToList();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ILeftoverItemModel>();
        // Traced items are added before any child, so when a child has the same Id as a traced
        // item, ignoring case, the traced one with IsFromTrace set is kept.
        foreach (var item in tracedItems.Concat(tracedItems.SelectMany(this.GetChilds)))
        {
            this.CancellationToken.ThrowIfCancellationRequested();
            if (ids.Add(item.Id))
            {
                result.Add(item);
            }
        }

        return result;
    }

    protected abstract bool Exists(ILeftoverItemModel item);

    protected abstract IEnumerable<ILeftoverItemModel> GetChilds(ILeftoverItemModel item);
}
