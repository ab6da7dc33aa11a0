/*
 * A timer job that opens the web at its stored URL, finds the list by its stored ID and passes
 * either every item or one item, chosen by ID, to syncItem. For each item, syncItem marks it
 * Pending, reads its SyncFrom URL and, only for http sources, fetches that source list's fields.
 * It then constructs Sync with the item, both field collections and the overwrite flag. Any
 * exception inside syncItem is written back to the item as Failed, so one bad item does not stop
 * the loop over the others.
 */
namespace SharePointRsync
{
    using System;
    using System.Security.Authentication;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Ionic.Zip;

    public class SharePointRsyncJob : SPFirstAvailableServiceJobDefinition
    {
        [Persisted] private string _webURL;
        [Persisted] private string _listID;
        /// <summary>
        /// Null means the whole list is synced; any other value must parse as an integer item ID in
        /// Execute.
        /// </summary>
        [Persisted] private string _itemID = null;
        [Persisted] private Boolean _forceOverwrite = false;

        /// <summary>
        /// SharePoint needs the parameterless constructor to load the persisted job.
        /// </summary>
        public SharePointRsyncJob() : base() { }
        public SharePointRsyncJob(string jobName, SPService service) : base(jobName, service) { }
        public SharePointRsyncJob(string jobName, SPService service, string weburl, string listid, Boolean forceOverwrite) : base(jobName, service) { _webURL = weburl; _listID = listid; _itemID = null; _forceOverwrite = forceOverwrite; }
        public SharePointRsyncJob(string jobName, SPService service, string weburl, string listid, string itemid, Boolean forceOverwrite) : base(jobName, service) { _webURL = weburl; _listID = listid; _itemID = itemid; _forceOverwrite = forceOverwrite; }

        #region Main Job Overridden Methods

        public override void Execute(SPJobState jobState)
        {
            using (SPSite site = new SPSite(_webURL))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // _listID must be a Guid string, or the FormatException escapes Execute before
                    // any status is written.
                    SPListItemCollection items = web.Lists[new Guid(_listID)].Items;
                    SPFieldCollection syncListFieldCols = web.Lists[new Guid(_listID)].Fields;

                    if (_itemID == null)
                    {
                        foreach (SPListItem item in items)
                        {
                            syncItem(syncListFieldCols, item);
                        }
                    }
                    else
                    {

                        // A non-numeric _itemID throws here, outside syncItem's catch, so no
                        // Failed status is recorded.
                        SPListItem item = items.GetItemById(Int32.Parse(_itemID));
                        syncItem(syncListFieldCols, item);
                    }
                }
            }
        }

        #endregion

        private void syncItem(SPFieldCollection syncListFieldCols, SPListItem item)
        {
            try
            {
                SPFieldCollection syncFromListFieldCols = null;
                // Pending is saved first, so any later failure overwrites it with Failed.
                UpdateStatus(item, "Pending", null);

                //URL Validation
                string syncFromUrl = string.Empty;

                try
                {
                    // A missing SyncFrom value throws on ToString, and that is reported through
                    // the generic message below.
                    syncFromUrl = (new SPFieldUrlValue(item["SyncFrom"].ToString())).Url;

                }
                catch (Exception)
                {
                    throw new Exception("'Sync From' path is invalid");
                }

                //Fields mapping
                if (syncFromUrl.StartsWith("http"))
                {
                    // Non-http paths leave syncFromListFieldCols null when it is passed to Sync.
                    SPList list = SyncJobManager.GetListByUrl(syncFromUrl);
                    syncFromListFieldCols = list.Fields;
                }

                //Sync
                new Sync(item, syncListFieldCols, syncFromListFieldCols, _forceOverwrite);

            }
            catch (Exception ex)
            {
                // Only the exception message is kept in SyncLog; if this update itself throws, the
                // exception propagates.
                UpdateStatus(item, "Failed", ex.Message);
            }
        }

        private static void UpdateStatus(SPListItem item, string status, string log)
        {
            item["SyncStatus"] = status;
            // A null log leaves any earlier SyncLog text in place, so Pending does not clear an
            // old failure message.
            if (log != null)
            {
                item["SyncLog"] = log;
            }
            // SystemUpdate saves without changing the item's Modified and Editor values.
            item.SystemUpdate();
        }
    }
}
