/*
 * Keeps one sync timer job per row of the "Sync List Timer Management" list. Execute first gathers
 * every job in the web application whose name contains "Sync job for" into _matchedSyncJobs. For
 * each row, it resolves the list and looks up "Sync job for " plus the list title, and getJob
 * removes each match from that collection. Existing jobs are rescheduled only when the row changed
 * after the job last ran; missing jobs are created as whole-list SharePointRsyncJob instances with
 * overwrite off. Jobs still in the collection at the end had no row and are deleted, so
 * getAllSyncJobs must run before the loop and deleteRemainingJobs after it.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;

namespace SharePointRsync
{

    public class SyncJobManager : SPFirstAvailableServiceJobDefinition
    {
        [Persisted] private string _webURL = null;
        /// <summary>
        /// Only in memory, unlike _webURL.
        /// </summary>
        private List<SPJobDefinition> _matchedSyncJobs = new List<SPJobDefinition>();

        public SyncJobManager() : base() { }
        public SyncJobManager(string jobName, SPService service) : base(jobName, service) { }
        public SyncJobManager(string jobName, SPService service, string weburl) : base(jobName, service) { _webURL = weburl; }
        #region Main Job Overridden Methods

        public override void Execute(SPJobState jobState)
        {
            using (SPSite site = new SPSite(_webURL))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    getAllSyncJobs(web);
                    SPListItemCollection items = web.Lists["Sync List Timer Management"].Items;
                    foreach (SPListItem item in items)
                    {
                        string listURL = (new SPFieldUrlValue(item["Sync List"].ToString())).Url;
                        SPList list = GetListByUrl(listURL);
                        // The job is looked up and created in the web application of the list's
                        // own web, which can differ from the one at _webURL.
                        SPWeb childWeb = list.ParentWeb;
                        // The name depends on the title, so renaming a list yields a new job while
                        // the old name is left over and deleted at the end.
                        string jobName = "Sync job for " + list.Title;
                        SPJobDefinition job = getJob(childWeb, jobName);
                        if (job != null)
                        {
                            // For example, if the job last ran at 09:00 and the row was edited at
                            // 10:15, the job is rescheduled; an unedited row leaves the schedule
                            // alone.
                            if (job.LastRunTime.ToLocalTime() < ((DateTime)item["Modified"]).ToLocalTime())
                            {
                                setJobSchedule(item, jobName, job);
                            }
                        }
                        else
                        {
                            // Passing no item ID makes the new job sync every item in the list.
                            job = new SharePointRsyncJob(jobName, childWeb.Site.WebApplication, childWeb.Url, list.ID.ToString(), false);
                            setJobSchedule(item, jobName, job);
                        }
                    }
                    deleteRemainingJobs();
                }
            }
        }

        public static SPList GetListByUrl(string listUrl)
        {
            // The site and web stay open: the caller reads the list, its Fields and its ParentWeb.
            SPSite site = new SPSite(listUrl);
            if (site == null)
            {
                throw new SPException("Unable to locate site.");
            }
            SPWeb web = site.OpenWeb();
            if (web == null)
            {
                throw new SPException("Unable to open web.");
            }
            SPList list = web.GetList(listUrl);
            if (list == null)
            {
                throw new SPException("Unable to find list.");
            }
            return list;
        }

        private static void setJobSchedule(SPListItem item, string jobName, SPJobDefinition job)
        {
            // Only the exact text "Daily" gives a daily schedule; any other value, including null,
            // falls through to hourly.
            if ((string)item["Sync Type"] == "Daily")
            {
                // Begin and end use the same hour, so for example a Start Hour of 3 pins the run
                // to hour 3.
                job.Schedule = new SPDailySchedule() { BeginHour = (int)item["Start Hour"], EndHour = (int)item["Start Hour"] };
            }
            else
            {
                // Runs once an hour at minute 30.
                job.Schedule = new SPHourlySchedule() { BeginMinute = 30, EndMinute = 30 };
            }
            job.Title = jobName;
            // A newly constructed job is first stored when this update runs.
            job.Update(true);
        }

        private SPJobDefinition getJob(SPWeb web, string jobName)
        {
            foreach (SPJobDefinition job in web.Site.WebApplication.JobDefinitions)
            {
                // An exact name match here, while getAllSyncJobs collects by substring.
                if (job.Name == jobName)
                {
                    // Removing the job keeps it from being deleted by deleteRemainingJobs.
                    _matchedSyncJobs.Remove(job);
                    return job;
                }
            }
            return null;
        }

        private void getAllSyncJobs(SPWeb web)
        {
            foreach (SPJobDefinition job in web.Site.WebApplication.JobDefinitions)
            {
                // Any job whose name contains this text anywhere becomes a deletion candidate
                // unless a row claims it.
                if (job.Name.Contains("Sync job for"))
                {
                    _matchedSyncJobs.Add(job);
                }
            }
        }

        private void deleteRemainingJobs()
        {
            foreach (SPJobDefinition syncJob in _matchedSyncJobs)
            {
                syncJob.Delete();
            }
        }

        #endregion
    }
}
