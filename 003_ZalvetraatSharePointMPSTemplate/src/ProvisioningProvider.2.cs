using Microsoft.SharePoint;

namespace Zalvetra.at.SharePoint.MPSTemplate
{
    /// <summary>
    /// Runs as the provisioning hook when a site is created from this definition.
    /// </summary>
    public class ProvisioningProvider : SPWebProvisioningProvider
    {
        public override void Provision(SPWebProvisioningProperties props)
        {
            // Data carries the template name supplied with the creation request.
            props.Web.ApplyWebTemplate(props.Data);
        }
    }
}
