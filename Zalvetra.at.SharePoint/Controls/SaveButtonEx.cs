using System;
using Microsoft.SharePoint.WebControls;

namespace Zalvetra.at.SharePoint.Controls
{
    /// <summary>
    /// Save button with hooks: OnBeforeUpdating runs when the form's values are in the item but it
    /// is not saved yet; the item is saved only when the page is valid afterwards (OnValidSave),
    /// otherwise OnInValidSave runs. AllowRedirection false keeps the user on the form after saving.
    /// </summary>
    public class SaveButtonEx : SaveButton
    {
        private bool _allowRedirection = true;

        public bool AllowRedirection
        {
            get { return _allowRedirection; }
            set { _allowRedirection = value; }
        }

        public event EventHandler OnBeforeUpdating;
        public event EventHandler OnValidSave;
        public event EventHandler OnInValidSave;

        protected override bool SaveItem()
        {
            if (OnBeforeUpdating != null)
            {
                OnBeforeUpdating(this, EventArgs.Empty);
            }

            if (!Page.IsValid)
            {
                if (OnInValidSave != null)
                {
                    OnInValidSave(this, EventArgs.Empty);
                }
                return false;
            }

            if (!base.SaveItem())
            {
                return false;
            }

            if (OnValidSave != null)
            {
                OnValidSave(this, EventArgs.Empty);
            }
            // SaveButton's OnBubbleEvent redirects only after SaveItem returned true.
            return AllowRedirection;
        }
    }
}
