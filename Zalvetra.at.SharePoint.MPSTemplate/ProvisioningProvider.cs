/*
 * Provisions a SharePoint site by applying to it the web template whose name arrives as the
 * provisioning data string.
 */
using Microsoft.SharePoint;
using System.Security.Permissions;

namespace Zalvetra.at.SharePoint.MPSTemplate
{
    public class ProvisioningProvider : SPWebProvisioningProvider
    {
        public override void Provision(SPWebProvisioningProperties props)
        {
            props.Web.ApplyWebTemplate(props.Data);
        }
    }
}
