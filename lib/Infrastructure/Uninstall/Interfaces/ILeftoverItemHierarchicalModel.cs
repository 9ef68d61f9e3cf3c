/*
 * Contract for a node of a leftovers tree with a parent link, children, a three-state check and
 * sorting by key and direction.
 */
namespace Alvario.Infrastructure.Uninstall.Interfaces;

using System;

/// <summary>
/// A node of the leftovers tree.
/// </summary>
public interface ILeftoverItemHierarchicalModel
{
    SortableObservableCollection<ILeftoverItemHierarchicalModel> Children { get; }

    int Count { get; }

    /// <summary>
    /// Nullable, so a node can hold a third state, null, beside checked and unchecked.
    /// </summary>
    bool? IsChecked { get; set; }

    bool IsSelected { get; }

    string? Name { get; }

    ILeftoverItemHierarchicalModel? Parent { get; set; }

    long Size { get; }

    TrashType TrashType { get; }

    void Initialize();

    void RemoveLeftover(Action<ILeftoverItemHierarchicalModel> onDeleteAction);

    void SetIsChecked(bool? value, bool updateChildren, bool updateParent);

    void Sort(Func<ILeftoverItemHierarchicalModel, object> keySelector, SortEnum sortOrder);

    void VerifyCheckState();
}
