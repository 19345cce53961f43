// Example host, a plain stand-in for SharePoint's web front end (not SharePoint, not part of the product).
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Zalvetra.Example
{
	/// <summary>
	/// Mono's System.Web gives every Part (WebPart, EditorPart) a Controls collection of its own that ASP.NET never renders
	/// or runs through the page life cycle, so children a part adds in CreateChildControls would vanish. The host lets such a
	/// part use the control's real child collection before it joins the page.
	/// </summary>
	public static class MonoParts
	{
		static readonly FieldInfo partControls = typeof(Part).GetField("controls", BindingFlags.Instance | BindingFlags.NonPublic);
		static readonly FieldInfo controlControls = typeof(Control).GetField("_controls", BindingFlags.Instance | BindingFlags.NonPublic);
		static readonly MethodInfo createCollection = typeof(Control).GetMethod("CreateControlCollection", BindingFlags.Instance | BindingFlags.NonPublic);

		public static T ShareControls<T>(T control) where T : Control
		{
			var part = control as Part;
			if (part == null || partControls == null || controlControls == null) return control;
			var real = controlControls.GetValue(part) ?? createCollection.Invoke(part, null);
			controlControls.SetValue(part, real);
			partControls.SetValue(part, real);
			return control;
		}
	}
}
