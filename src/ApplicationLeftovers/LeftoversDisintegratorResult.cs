/*
 * Carries a removal run's outcome: its status, the hierarchical items removed or left pending, and
 * whether a reboot is needed. The constructor creates the item list once.
 */
using System.Collections.Generic;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Uninstall.Explorer;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    public class LeftoversDisintegratorResult
    {
        public LeftoversDisintegratorResult()
        {
            this.ProgramLeftovers = new List<ILeftoverItemHierarchicalModel>();
        }

        public TaskResult TaskResult { get; set; }

        public List<ILeftoverItemHierarchicalModel> ProgramLeftovers { get; }

        public bool RemoveAfterReboot { get; set; }
    }
}
