using System.Web.UI;

namespace zalvetra.at
{
    /// <summary>
    /// Extensions on controls, in namespace zalvetra.at so that both zalvetra.at.sp and
    /// zalvetra.at.FilterWebpart see them without a using.
    /// </summary>
    public static class ControlExtensions
    {
        /// <summary>
        /// Returns the nearest ancestor that is a T (or derives from it), or null.
        /// </summary>
        public static T FindParent<T>(this Control c) where T : Control
        {
            for (Control parent = c.Parent; parent != null; parent = parent.Parent)
                if (parent is T)
                    return (T)parent;
            return null;
        }
    }
}
