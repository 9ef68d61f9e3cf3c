/*
 * Sort direction that ILeftoverItemHierarchicalModel.Sort takes beside its key selector.
 */
namespace Alvario.Infrastructure;

public enum SortEnum
{
    ByAscending,
    ByDescending
}
