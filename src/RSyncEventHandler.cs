/*
 * Keeps a file-share copy in step with SharePoint list items by deleting the old destination file,
 * zip or folder when an item is deleted, or when an update changes its SyncFrom value or, for
 * zipped items, its Title. ItemUpdating and ItemDeleting both switch event firing off, pass
 * through ShouldContinueProcessingEvent as a filter, and then reach DeleteItemFromDestination,
 * which turns the item's SyncTo and SyncFrom URL fields into UNC-style paths with GetSyncPath. The
 * outcome is appended to the item's SyncLog field through AfterProperties. Exceptions are caught
 * and written to the SharePoint trace log, so they never cancel the user's update or delete.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.IO;

namespace SharePointRsync
{
    class RSyncEventHandler : SPItemEventReceiver
    {
        /// <summary>
        /// Content type IDs this receiver acts on; ShouldContinueProcessingEvent matches them
        /// against the parent of the item's content type, so items whose list content type inherits
        /// from one of these qualify. RSyncEventHandlerFeature keeps the same list to decide where
        /// the receiver is registered.
        /// </summary>
        string[] contenttypes = new string[] {
                "0x01009C703949A1AE054580E048B68B70E934"
        };

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            try
            {
                // Turning event firing off stops item changes made while this handler runs from
                // raising receivers again; the finally block turns it back on even after a caught
                // exception.
                base.EventFiringEnabled = false;
                if (ShouldContinueProcessingEvent(properties))
                {
                    // During ItemUpdating, ListItem still holds the values from before the update,
                    // so any deletion removes what the old SyncFrom or Title produced.
                    CheckIfFileNameIsChanged(properties);
                }
            }
            catch (Exception exception)
            {
                LogError(exception);
            }
            finally
            {
                base.EventFiringEnabled = true;
            }
        }

        public override void ItemDeleting(SPItemEventProperties properties)
        {
            try
            {
                base.EventFiringEnabled = false;
                if (ShouldContinueProcessingEvent(properties))
                {
                    DeleteItemFromDestination(properties);
                }
            }
            catch (Exception exception)
            {
                LogError(exception);
            }
            finally
            {
                base.EventFiringEnabled = true;
            }
        }

        /*
         * This code goes out to a file share and deletes files that have been removed from the list which syncs them to destination.
         */
        private void DeleteItemFromDestination(SPItemEventProperties properties)
        {
            try
            {
                // Both fields are read from ListItem, which holds the stored values, so the paths
                // are the ones used for the existing destination copy.
                string syncTo = GetSyncPath((string)properties.ListItem["SyncTo"]);
                string syncFrom = GetSyncPath((string)properties.ListItem["SyncFrom"]);
                string fileName = Path.GetFileName(syncFrom);

                if (!String.IsNullOrEmpty(syncFrom))
                {
                    // A dot in the last path segment is taken to mean a single file. A folder path
                    // ends with a backslash after GetSyncPath, so its file name is empty and it
                    // falls through to the zip or folder branch.
                    if (fileName.IndexOf('.') != -1)
                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            // For example, with syncTo "\\server\share\out\" and syncFrom ending
                            // in "report.docx", the path deleted is
                            // "\\server\share\out\report.docx"; the concatenation only works
                            // because GetSyncPath ends folder paths with a backslash.
                            FileInfo file = new FileInfo(syncTo + fileName);
                            file.Delete();
                        });
                    }
                    else
                    {
                        // The comparison is ordinal and case-sensitive, so only the exact value
                        // "Yes" selects the zip branch.
                        if (((string)properties.ListItem["CreateZip"]).CompareTo("Yes") == 0)
                        {
                            // The zip is named after the item Title, which is why
                            // CheckIfFileNameIsChanged also reacts to Title changes on zipped
                            // items.
                            fileName = properties.ListItem.Title + ".zip";
                            SPSecurity.RunWithElevatedPrivileges(delegate()
                            {
                                FileInfo file = new FileInfo(syncTo + fileName);
                                file.Delete();
                            });
                        }
                        else
                        {
                            SPSecurity.RunWithElevatedPrivileges(delegate()
                            {
                                // Passing true deletes the SyncTo folder recursively, including
                                // every file and subfolder in it, not only the synced content.
                                DirectoryInfo folder = new DirectoryInfo(syncTo);
                                folder.Delete(true); // Remove everything in the directory
                            });
                        }
                    }

                    properties.AfterProperties["SyncLog"] = (string)properties.ListItem["SyncLog"] + "\n\nItems changed name or path and were removed from " + syncTo + "\n";
                }
            }
            catch (Exception exception)
            {
                LogError(exception);
                // On failure the item's SyncLog records that the destination must be cleaned by
                // hand, and the exception goes to the trace log.
                properties.AfterProperties["SyncLog"] = (string)properties.ListItem["SyncLog"] + "\n\nAn error occured when trying to remove your file(s) from the destination. You will have to remove the old destination file manually\n";
            }

        }

        private void CheckIfFileNameIsChanged(SPItemEventProperties properties)
        {
            // A field missing from AfterProperties was not changed by this update.
            if (properties.AfterProperties["SyncFrom"] != null && (string)properties.ListItem["SyncFrom"] != (string)properties.AfterProperties["SyncFrom"])
            {
                // A new SyncFrom path means the old destination copy is removed before the update
                // is saved.
                DeleteItemFromDestination(properties);
            }
            else if (properties.AfterProperties["Title"] != null && properties.ListItem.Title != (string)properties.AfterProperties["Title"] && ((string)properties.ListItem["CreateZip"]).CompareTo("Yes") == 0)
            {
                DeleteItemFromDestination(properties);
            }
        }

        internal static string GetSyncPath(string path)
        {
            string sourcePath = (new SPFieldUrlValue(path)).Url.Replace("%20", " ");
            if (sourcePath.IndexOf('.') == -1)
            {
                if (!sourcePath.EndsWith("/"))
                    sourcePath += "/";
            }
            // The literal is four backslashes; a leading run of four is collapsed to two before
            // the first five characters are dropped.
            if (sourcePath.StartsWith("\\\\\\\\"))
                sourcePath = sourcePath.Replace("\\\\\\\\", "\\\\");
            return sourcePath.Remove(0, 5).Replace("/", "\\");
        }
        /// <summary>
        /// Validates if the logic should be executed
        /// </summary>
        /// <param name="properties"></param>
        /// <returns></returns>
        private bool ShouldContinueProcessingEvent(SPItemEventProperties properties)
        {
            // Edits made by either of these two accounts, compared in lowercase, are never
            // processed.
            if (properties.UserLoginName.ToLower() == "example\\syncadmin" || properties.UserLoginName.ToLower() == "sharepoint\\system")
            {
                return false;
            }
            else
            {
                // When the checked-out-by value is present before and absent after, the event is a
                // check-in or undo checkout rather than an edit, so it is ignored.
                if (properties.AfterProperties["vti_sourcecontrolcheckedoutby"] == null &&
                    properties.BeforeProperties["vti_sourcecontrolcheckedoutby"] != null)
                {
                    return false;
                }
                // Only the parent of the item's content type is compared, so an item whose content
                // type is exactly one of the listed IDs does not match.
                if (contenttypes.Any(s => ((SPContentTypeId)properties.ListItem["ContentTypeId"]).Parent.ToString() == s))
                {
                    return true;
                }
                return false;
            }
        }


        private static void LogError(Exception ex)
        {
            // A new diagnostics category is built on every call; the entry is written to the ULS
            // trace with the exception message and stack trace.
            var category = new SPDiagnosticsCategory("RFAINEventReceiver",
                      TraceSeverity.Unexpected,
                      EventSeverity.Error);

            SPDiagnosticsService diagSvc = SPDiagnosticsService.Local;
            diagSvc.WriteTrace(0, category, TraceSeverity.Unexpected, ex.Message, ex.StackTrace);
        }
    }
}
