using System;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SharePointRsync
{
    /// <summary>
    /// /_layouts/rsyncjobcontrol.aspx?listid=…&amp;weburl=…, opened from ManualListSyncMenu: runs the sync job
    /// for all items of the list now.
    /// </summary>
    public class RsyncJobControl : Page
    {
        protected string ListTitle;

        protected void Page_Load(object sender, EventArgs e)
        {
            using (SPSite site = new SPSite(Request.QueryString["weburl"]))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = web.Lists[new Guid(Request.QueryString["listid"])];
                    ListTitle = list.Title;
                    // No "Sync job for" name: SyncJobManager deletes those that have no row.
                    string jobName = "Manual sync for " + list.Title;
                    RsyncList.deleteJob(web, jobName);

                    SharePointRsyncJob job = new SharePointRsyncJob(jobName, web.Site.WebApplication, web.Url, list.ID.ToString(), false);
                    job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                    job.Title = jobName;
                    job.Update();
                    job.RunNow();
                }
            }
        }
    }
}
