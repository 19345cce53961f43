using System;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace zalvetra.at.sp.WebParts
{
    /// <summary>
    /// Represents a header in the TabContainer
    /// </summary>
    public class TabHeader : ITemplate
    {
        public string HeaderText { get; set; }
        public string ImageUrl { get; set; }

        /// <summary>
        /// Creates a new TabHeader
        /// </summary>
        /// <param name="headerText">Text of the Tab Header</param>
        public TabHeader(string headerText, string imageUrl)
        {
            HeaderText = headerText;
            ImageUrl = imageUrl;
        }

        /// <summary>
        /// Implementation of ITemplate.InstantiateIn to render the content.
        /// This method is called by the TabContainer when a tab is active.
        /// </summary>
        /// <param name="c">Parent control</param>
        public void InstantiateIn(Control c)
        {
            System.Web.UI.HtmlControls.HtmlImage img =
                new System.Web.UI.HtmlControls.HtmlImage()
            {
                Src = ImageUrl
            };
            // The image is built and styled even when ImageUrl is empty, but it is only attached
            // when a URL is set, so a text-only header renders no broken image.
            img.Style.Add(HtmlTextWriterStyle.MarginRight, "5px");
            if (!String.IsNullOrEmpty(ImageUrl))
            {
                c.Controls.Add(img);
            }

            // The label always follows the image, so the 5px right margin separates icon and text.
            c.Controls.Add(new Label() { Text = HeaderText });
        }
    }
}
