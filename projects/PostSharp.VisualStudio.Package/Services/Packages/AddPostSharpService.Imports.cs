using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.Packages
{
    // The service's imports (lost with the weaving): the package's package service and workspace service.
    public partial class AddPostSharpService
    {
        public AddPostSharpService()
        {
            this.packageService = (IPackageService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IPackageService) );
            this.workspaceService = (IWorkspaceService) OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspaceService) );
        }
    }
}
