/*
 * Tree node for leftover items that keeps a three-state check mark, counts, sizes and sort order
 * across the tree. Checking a node pushes a definite value down to every descendant. It then asks
 * the parent to recompute its own state from all of its children, and this repeats further up.
 * Initialize must run on the root once the tree is built, because it sets each child's Parent and
 * sums counts and sizes from the bottom up. RemoveLeftover visits children before their parent, so
 * deletions reach the deepest nodes first.
 */
namespace Alvario.Modules.Uninstall.ProgramLeftovers;

using System;
using System.Linq;

using Infrastructure;
using Infrastructure.Uninstall.Interfaces;
using Infrastructure.Uninstall.Leftovers;

public class LeftoverItemHierarchicalModel: ViewModelBase, ILeftoverItemHierarchicalModel
{
    /// <summary>
    /// Null means the children disagree (indeterminate); it is never pushed down to children.
    /// </summary>
    private bool? isChecked = false;

    public LeftoverItemHierarchicalModel()
    {
    }

    public SortableObservableCollection<ILeftoverItemHierarchicalModel> Children { get; set; } = new();

    public int Count { get; set; }

    public ILeftoverItemModel? Id { get; set; }

    public bool? IsChecked
    {
        get => this.isChecked;
        set => this.SetIsChecked(value, updateChildren: true, updateParent: true);
    }

    private bool isExpanded;

    private bool isSelected;

    public bool IsExpanded
    {
        get => this.isExpanded;
        set
        {
            if(this.isExpanded != value)
            {
                this.isExpanded = value;
                this.RaisePropertyChanged(nameof(this.IsExpanded));
            }
        }
    }

        public bool IsSelected
        {
            get => this.isSelected;
            set
            {
                if(this.isSelected != value)
                {
                    this.isSelected = value;
                    this.RaisePropertyChanged(nameof(this.IsSelected));
                }
            }
        }

    public string? Name { get; set; }

    public ILeftoverItemHierarchicalModel? Parent { get; set; }

    public Action? RaiseIsChecked { get; set; }

    private long size;

    public long Size
    {
        get => this.size;
        set
        {
            this.size = value;
            this.RaisePropertyChanged(nameof(this.Size));
        }
    }

    public TrashType TrashType { get; set; }

    public string? UninstallString { get; set; }

    /// <summary>
    /// File, folder and registry nodes count themselves once, while ApplicationRoot and any other
    /// type add nothing of their own. Count and Size are only added to and never reset, so a second
    /// call adds the totals again.
    /// </summary>
    public void Initialize()
    {
        switch(this.TrashType)
        {
            case TrashType.FilesAndFolders:
            case TrashType.Folder:
                this.Count += 1;
                break;
            case TrashType.RegistryKey:
            case TrashType.RegistryValue:
                this.Count += 1;
                break;
        }

        foreach(var child in this.Children)
        {
            // Parent is assigned only here, so VerifyCheckState cannot climb past a node until
            // Initialize has run on its parent.
            child.Parent = this;

            child.Initialize();

            // The child's totals are read after its own Initialize, so they already include its
            // subtree. For example, a folder holding two files gets a Count of 1 + 1 + 1 = 3.
            this.Count += child.Count;
            this.Size += child.Size;
        }
    }

    public void AddChild(ILeftoverItemHierarchicalModel child)
    {
        this.Children.Add(child);
    }

    public void RemoveLeftover(Action<ILeftoverItemHierarchicalModel> onDeleteAction)
    {
        foreach(var child in this.Children)
        {
            child.RemoveLeftover(onDeleteAction);
        }

        // Only a definite true deletes this node. Unchecked or indeterminate nodes stay, but their
        // checked children have already been passed to onDeleteAction.
        if(this.IsChecked.HasValue)
        {
            if(this.IsChecked.Value)
            {
                onDeleteAction(this);
            }
        }
    }

    public void SetIsChecked(
        bool? value,
        bool updateChildren,
        bool updateParent)
    {
        // Returning when the value is unchanged also ends the upward climb once an ancestor's
        // state stops changing.
        if(value == this.isChecked)
        {
            return;
        }

        this.isChecked = value;

        if(updateChildren && this.isChecked.HasValue)
        {
            // Children get updateParent false so that each one does not re-verify this node.
            // ToList takes a snapshot of the children first.
            this.Children.ToList().ForEach(c => c.SetIsChecked(this.isChecked, updateChildren: true, updateParent: false));
        }

        if(updateParent)
        {
            // The parent recomputes its state from all its children and, if that state changes,
            // continues upward.
            this.Parent?.VerifyCheckState();
        }

        this.RaiseIsChecked?.Invoke();
        this.RaisePropertyChanged(nameof(this.IsChecked));
    }

    public void Sort(
        Func<ILeftoverItemHierarchicalModel,
        object> keySelector,
        SortEnum sortOrder)
    {
        switch (sortOrder)
        {
            
            case SortEnum.ByAscending:
                this.Children.Sort(keySelector);
                break;
            case SortEnum.ByDescending :
                this.Children.SortDescending(keySelector);
                break;
            default :
                // Any SortEnum value other than the two handled orders throws.
                throw new ArgumentOutOfRangeException(nameof(sortOrder),
                    sortOrder, null);
        }

        // Recursion sorts every level with the same key and order.
        foreach(var child in this.Children)
        {
            child.Sort(keySelector, sortOrder);
        }
    }

    public void VerifyCheckState()
    {
        // A node with no children ends up null (indeterminate).
        var state = default(bool?);

        // Example: children true, true, false give null at the third child and stop; true, true,
        // true give true.
        for(var i = 0; i < this.Children.Count; i += 1)
        {
            var current = this.Children[i].IsChecked;

            if(i == 0)
            {
                state = current;
            }
            else if(state != current)
            {
                state = null;

                break;
            }
        }

        this.SetIsChecked(state, updateChildren: false, updateParent: true);
    }
}
