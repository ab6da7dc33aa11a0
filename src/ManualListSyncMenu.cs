/*
 * Adds a "Run all sync jobs now" menu item that opens rsyncjobcontrol.aspx for the current list,
 * and hides itself if the "Synchronization Job" content type lookup fails.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace SharePointRsync
{
    class ManualListSyncMenu : WebControl
    {
        private MenuItemTemplate _action;

        protected override void CreateChildControls()
        {
            SPWeb web = SPContext.Current.Web;
            SPList list = SPContext.Current.List;

            try
            {
                string contentTypeId = list.ContentTypes["Synchronization Job"].Id.ToString();

                if (contentTypeId != null)
                {
                    _action = new MenuItemTemplate();
                    _action.Text = "Run all sync jobs now";
                    _action.Description = "Will manually execute the sync timer job for this list";
                    _action.ImageUrl = "/_layouts/images/recurrence.gif";

                    // The query string passes the list's ID and the web's URL so the target page
                    // can find the list.
                    _action.ClientOnClickNavigateUrl = "/_layouts/rsyncjobcontrol.aspx?listid=" + list.ID + "&amp;weburl=" + web.Url;
                    Controls.Add(_action);
                }
                else
                {
                    this.Visible = false;
                }
            }
            catch
            {
                this.Visible = false;
            }
        }
    }
}
