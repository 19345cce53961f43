/*
 * Lays out a progress indicator: each instantiation adds a 25-pixel square image, with its path
 * resolved against the current site URL, followed by a label showing DisplayText.
 */
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Image = System.Web.UI.WebControls.Image;


namespace zalvetra.at.FilterWebpart
{
    public class ProgressTemplate : ITemplate
    {
        public string ImagePath { get; set; }
        public string DisplayText { get; set; }

        public ProgressTemplate(string imagePath, string displayText)
        {
            ImagePath = imagePath;
            DisplayText = displayText;
        }

         #region ITemplate Members

        public void InstantiateIn(Control container)
        {
            Image img = new Image() { Height = Unit.Pixel(25), Width = Unit.Pixel(25) };
            img.ImageUrl = SPUrlUtility.CombineUrl(SPContext.Current.Site.Url, ImagePath);
            
            Label lbl = new Label();
            // Setting the line height equal to the image height centres the single line of text
            // against the image.
            lbl.Style.Add("line-height", "25px");
            lbl.Text = DisplayText;
            container.Controls.Add(img);
            container.Controls.Add(lbl);
        }

        #endregion

    }
}
