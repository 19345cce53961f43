/*
 * Callback signature that receives an SPWeb and an SPListItem to work on.
 */
using Microsoft.SharePoint;
namespace zalvetra.at.sp.Security {
  public delegate void ElevatedPrivilegesDelegate (SPWeb web, SPListItem listItem);
}
