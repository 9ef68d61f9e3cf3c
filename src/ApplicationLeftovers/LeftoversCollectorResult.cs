/*
 * Carries one search's outcome: the leftover items found, a status and a flag for trace use. The
 * constructor creates the list, which can only be filled, never replaced.
 */
using System.Collections.Generic;
using Alvario.Infrastructure.Uninstall.Leftovers;
using Alvario.Modules.Uninstall.Explorer;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    public class LeftoversCollectorResult
    {
        public LeftoversCollectorResult()
        {
            this.Leftovers = new List<ILeftoverItemModel>();
        }

        public List<ILeftoverItemModel> Leftovers { get; }

        public bool IsUsingTraces { get; set; }

        public TaskResult TaskResult { get; set; }
    }
}
