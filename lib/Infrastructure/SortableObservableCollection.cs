/*
 * Adds key-based sorting to an observable collection by moving items into order one at a time.
 */
namespace Alvario.Infrastructure;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

/// <summary>
/// Sorts in place by moving items, so bound views follow each move.
/// </summary>
public class SortableObservableCollection<T> : ObservableCollection<T>
{
    public void Sort(Func<T, object> keySelector)
    {
        this.Reorder(this.OrderBy(keySelector).ToList());
    }

    public void SortDescending(Func<T, object> keySelector)
    {
        this.Reorder(this.OrderByDescending(keySelector).ToList());
    }

    /// <summary>
    /// Places the item for each target slot in turn, e.g. [C,A,B] to [A,B,C]: Move(1,0) gives
    /// [A,C,B], Move(2,1) gives [A,B,C], and C is already in place.
    /// </summary>
    private void Reorder(List<T> sorted)
    {
        for (var index = 0; index < sorted.Count; index++)
        {
            var oldIndex = this.IndexOf(sorted[index]);
            if (oldIndex != index)
            {
                this.Move(oldIndex, index);
            }
        }
    }
}
