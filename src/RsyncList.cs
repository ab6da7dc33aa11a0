/*
 * Creates a control list on the parent web and schedules a daily timer job that points at that
 * list. Activation first removes any job with the same name, then builds the list, then registers
 * the job and stores its name in the web's property bag. Deactivation deletes the list and then
 * uses the stored name to delete the job. If activation fails, the job and list are removed before
 * the exception is rethrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SharePointRsync
{
    public class RsyncList : SPFeatureReceiver
    {
        private string _jobName;
        public string jobName
        {
            get { return _jobName; }
            set { _jobName = value; }
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWeb web = properties.Feature.Parent as SPWeb; // the caller's web, not disposed here
            try
            {
                jobName = $"File sync for {web.Title}";
                // Removes any job already registered under this name, so reactivating on the same
                // web replaces the job instead of adding a second one.
                deleteJob(web, jobName);

                string listId = createSyncList(web);
                // The job receives the new list's GUID as a string, along with the web's URL,
                // which ties it to this web's control list.
                SharePointRsyncJob job = new SharePointRsyncJob(_jobName, web.Site.WebApplication, web.Url, listId, false);
                // A daily schedule with a window from hour 3 to hour 8, inside which the job runs
                // once a day.
                SPDailySchedule schedule = new SPDailySchedule();
                schedule.BeginHour = 3;
                schedule.EndHour = 8;
                job.Schedule = schedule;
                job.Title = jobName;
                job.Update();
                // The web keeps the job's name, so deactivation finds the job after the site is renamed.
                web.AllProperties["RsyncJobName"] = jobName;
                web.Update();
            }
            catch(Exception ex)
            {
                // Undoes the partial work before rethrowing; a list that was never created is
                // skipped.
                deleteJob(web, _jobName);
                web.Lists.TryGetList("File Sync Control")?.Delete();
                throw new Exception(ex.Message);
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWeb web = properties.Feature.Parent as SPWeb; // the caller's web, not disposed here
            web.Lists["File Sync Control"].Delete();
            // The job name kept at activation, so the job is found under any later site title.
            jobName = (string)web.AllProperties["RsyncJobName"];
            deleteJob(web, _jobName);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Creates a generic list, configures it, replaces the default Item content type with the
        /// one looked up by ID, and rebuilds the default view. It returns the list's GUID as a
        /// string.
        /// </summary>
        private string createSyncList(SPWeb web)
        {
            try
            {
                const string title = "File Sync Control";
                const string desc = "This list controls file syncronization to the SharePoint extranet";
                Guid newList = web.Lists.Add(title, desc, SPListTemplateType.GenericList);

                SPList list = web.Lists[newList];
                SPFieldCollection fields = list.Fields;

                list.EnableSyndication = true;
                list.OnQuickLaunch = true;
                list.ContentTypesEnabled = true;
                list.EnableAttachments = false;
                list.EnableVersioning = true;
                list.MajorVersionLimit = 20;
                list.NoCrawl = true;

                SPContentTypeId ctid = new SPContentTypeId("0x01009C703949A1AE054580E048B68B70E934");
                // Looked up among the content types available to this web. The new type is added
                // before Item is deleted, so the list is never left without a content type.
                SPContentType ct = web.AvailableContentTypes[ctid];
                list.ContentTypes.Add(ct);
                list.ContentTypes.Delete(list.ContentTypes["Item"].Id);

                SPView view = list.DefaultView;
                // Clears the default columns so the view shows only the title link and the five
                // sync columns, in this order.
                view.ViewFields.DeleteAll();
                view.ViewFields.Add("LinkTitle");
                view.ViewFields.Add("Sync From");
                view.ViewFields.Add("Sync To");
                view.ViewFields.Add("Sync Status");
                view.ViewFields.Add("Last Sync");
                view.ViewFields.Add("Sync Log");
                view.Update();

                list.Update();
                return list.ID.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Checks every job definition in the web application and deletes each one whose name
        /// matches exactly. If no name matches, nothing happens.
        /// </summary>
        public static void deleteJob(SPWeb web, string jobname)
        {
            foreach (SPJobDefinition jd in web.Site.WebApplication.JobDefinitions)
            {
                if (jd.Name == jobname)
                {
                    jd.Delete();
                }
            }
        }
    }
}
