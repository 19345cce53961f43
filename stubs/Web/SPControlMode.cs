// Plain in-memory stand-in for SharePoint (not SharePoint): the form mode of list forms and field controls.
namespace Microsoft.SharePoint.WebControls
{
	/// <summary>Mode a list form or field control runs in.</summary>
	public enum SPControlMode
	{
		Invalid = 0,
		Display = 1,
		Edit = 2,
		New = 3
	}
}
