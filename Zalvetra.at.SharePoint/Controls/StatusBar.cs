namespace Zalvetra.at.SharePoint.Controls
{
    /// <summary>
    /// The SharePoint status bar shown under the ribbon (see RibbonScriptLoader.RenderStatusBar).
    /// </summary>
    public static class StatusBar
    {
        /// <summary>
        /// Default keeps the status bar's own colour; the others are the colours
        /// SP.UI.Status.setStatusPriColor takes, by lower-cased name.
        /// </summary>
        public enum StatusBarColor
        {
            Default,
            Red,
            Blue,
            Green,
            Yellow
        }
    }
}
