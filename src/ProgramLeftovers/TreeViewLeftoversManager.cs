using System;
using System.Collections.Generic;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Infrastructure.Uninstall.Leftovers;

namespace Alvario.Modules.Uninstall.ProgramLeftovers
{
    public class TreeViewLeftoversManager
    {
        public TreeViewLeftoversManager(List<IInstalledProgramViewModel> installedProgramViewModels)
        {
        }

        public List<ApplicationRootLeftoverHierarchicalModel> InitializeApplicationsRoot() => throw new NotImplementedException();

        public List<ApplicationRootLeftoverHierarchicalModel> CurrentTreeViewItems() => throw new NotImplementedException();

        public ILeftoverItemHierarchicalModel LeftoversModelFromApplication(IInstalledProgramViewModel installedProgramViewModel) => throw new NotImplementedException();

        public IInstalledProgramViewModel ApplicationFromLeftoversModel(ILeftoverItemHierarchicalModel leftoverItemHierarchicalModel) => throw new NotImplementedException();

        public List<ApplicationRootLeftoverHierarchicalModel> FillTreeViewForFileSystem(List<ILeftoverItemModel> leftovers) => throw new NotImplementedException();

        public List<ApplicationRootLeftoverHierarchicalModel> FillTreeViewForRegistry(List<ILeftoverItemModel> leftovers) => throw new NotImplementedException();
    }
}
