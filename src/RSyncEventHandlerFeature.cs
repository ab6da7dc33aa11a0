/*
 * A site-scoped feature receiver attaches RSyncEventHandler to the ItemUpdating and ItemDeleting
 * events of the content types listed in contenttypes, and detaches it on deactivation. Activation
 * and deactivation look up each content type by ID in the web that the feature's SPSite opens, and
 * wrap any failure, including a missing content type, in an SPException so the feature operation
 * fails. Registration adds two synchronous receiver definitions and then saves the content type
 * with child updates on, so list content types that inherit from it get the receivers too.
 * Unregistration removes every receiver definition whose class is RSyncEventHandler.
 * UpdateDetachedChildren does the same register or remove step on each list-level copy of a
 * content type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Reflection;
using Microsoft.SharePoint.Administration;



namespace SharePointRsync
{
    class RSyncEventHandlerFeature : SPFeatureReceiver
    {

        /// <summary>
        /// Must match the list in RSyncEventHandler, because the handler only acts on items whose
        /// content type inherits from one of these IDs.
        /// </summary>
        string[] contenttypes = new string[] {
                "0x01009C703949A1AE054580E048B68B70E934"
        };

        /// <summary>
        /// Activates the feature.
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {

            foreach (string ctid in this.contenttypes)
            {
                try
                {
                    // The feature is expected to be scoped to a site collection, so Parent is cast
                    // to SPSite.
                    SPSite site = properties.Feature.Parent as SPSite;
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPContentTypeId ctypeid = new SPContentTypeId(ctid);
                        SPContentType content = web.ContentTypes[ctypeid];
                        // A missing content type raises an ArgumentException, which the catch
                        // below rewraps, so activation stops at the first ID that is not found.
                        if (content == null)
                            throw new ArgumentException(string.Format("Content Type ID {0} not found", ctid));

                        this.RegisterEventHandler(content);
                    }

                }
                catch (Exception ex)
                {
                    // Rethrowing as SPException makes feature activation fail and shows this
                    // message along with the inner exception.
                    throw (new SPException("Failed to add event receiver to content type", ex));
                }
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // One web is opened for the whole loop here, while activation opens a new one for each
            // ID.
            SPSite site = properties.Feature.Parent as SPSite;
            using (SPWeb web = site.OpenWeb())
            {
                foreach (string ctid in this.contenttypes)
                {
                    try
                    {
                        SPContentTypeId ctypeid = new SPContentTypeId(ctid);
                        SPContentType content = web.ContentTypes[ctypeid];
                        if (content == null)
                            throw new ArgumentException(string.Format("Content Type ID {0} not found", ctid));
                        // Removal matches by class name only, so the Updating and Deleting
                        // registrations are both removed.
                        string eventReceiverClassToRemove = typeof(RSyncEventHandler).FullName;
                        this.UnregisterEventHandler(content, eventReceiverClassToRemove);
                    }
                    catch (Exception ex)
                    {
                        throw (new SPException("Failed to remove event receiver from content type", ex));
                    }
                }
            }
        }
        /// <summary>
        /// Registers an event handler
        /// </summary>
        /// <param name="ct"></param>
        /// <param name="name"></param>
        /// <param name="sequence"></param>
        /// <param name="evAssembly"></param>
        /// <param name="evClass"></param>
        /// <param name="type"></param>
        private void RegisterEventHandler(SPContentType ct, string name, int sequence,
                                          string evAssembly, string evClass, SPEventReceiverType type)
        {
            // Each call adds one receiver definition; calling it again for the same event adds
            // another entry rather than replacing the existing one.
            SPEventReceiverDefinition er = ct.EventReceivers.Add();
            er.Name = name;
            er.Type = type;
            er.Assembly = evAssembly;
            er.Class = evClass;
            // Synchronous means the handler runs before the change is committed, which is needed
            // for it to read the old ListItem values and write AfterProperties.
            er.Synchronization = SPEventReceiverSynchronization.Synchronous;
            er.SequenceNumber = sequence;
            er.Data = string.Empty;
            // Save changes
            er.Update();
        }
        /// <summary>
        /// event handler registration
        /// </summary>
        /// <param name="ct"></param>
        private void RegisterEventHandler(SPContentType ct)
        {
            // Event handler class and assembly information
            string evClass = typeof(RSyncEventHandler).FullName;
            // Registers the same class for both events with sequence 10000. The closing
            // Update(true, false) pushes the change down to child content types and does not throw
            // on sealed or read-only children.
            string evAssembly = typeof(RSyncEventHandler).Assembly.FullName;
            // Add item updating event
            this.RegisterEventHandler(ct, "RSyncEventHandlerUpdating", 10000, evAssembly, evClass,
                                      SPEventReceiverType.ItemUpdating);

            // Add item deleting event
            this.RegisterEventHandler(ct, "RSyncEventHandlerDeleting", 10000, evAssembly, evClass,
                                      SPEventReceiverType.ItemDeleting);

            // Save changes
            ct.Update(true, false);
        }
        /// <summary>
        /// Removes all events
        /// </summary>
        /// <param name="ct"></param>
        /// <param name="evClass"></param>
        private void UnregisterEventHandler(SPContentType ct, string evClass)
        {

            // Delete event handler registration
            if (ct.EventReceivers != null)
            {
                // Counting down keeps the remaining indices valid while Delete removes entries
                // from the collection.
                for (int i = ct.EventReceivers.Count - 1; i >= 0; i--)
                {
                    SPEventReceiverDefinition er = ct.EventReceivers[i];
                    if (er.Class == evClass)
                    {
                        er.Delete();
                    }
                }
                // Save changes
                ct.Update(true, false);
            }
        }
        /// <summary>
        /// Updates content types
        /// </summary>
        /// <param name="sourceCT"></param>
        /// <param name="remove"></param>
        private void UpdateDetachedChildren(SPContentType sourceCT, bool remove)
        {
            // A fresh SPSite is opened from the content type's site ID and disposed when the loop
            // ends.
            using (SPSite site = new SPSite(sourceCT.ParentWeb.Site.ID))
            {
                // Get list of lists and sites where this content type is used
                IList<SPContentTypeUsage> childCtUsages = SPContentTypeUsage.GetUsages(sourceCT);

                // Usages cover both site and list content types derived from sourceCT; only list
                // usages are handled below.
                foreach (SPContentTypeUsage ctu in childCtUsages)
                {
                    // ignore site content types
                    if (!ctu.IsUrlToList)
                        continue;

                    // get child content type and update if not readonly
                    try
                    {
                        // Fix the URL if it is within catalogs/masterpage
                        string URL = ctu.Url;
                        if (URL.ToLowerInvariant().Contains("_catalogs/masterpage")) URL = URL.Substring(0, URL.IndexOf("/_catalogs/masterpage"));
                        using (SPWeb web = site.OpenWeb())
                        {
                            // The list content type is found by the usage's ID, and the remove
                            // flag decides whether the receiver is detached or attached on it.
                            SPList list = web.GetList(ctu.Url);
                            SPContentType ct = list.ContentTypes[ctu.Id];
                            if (remove)
                            {
                                string eventReceiverClassToRemove = typeof(RSyncEventHandler).FullName;
                                this.UnregisterEventHandler(ct, eventReceiverClassToRemove);
                            }
                            else
                            {
                                this.RegisterEventHandler(ct);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is kept; the original exception and its stack trace are
                        // not attached.
                        throw (new SPException(ex.Message));
                    }
                }
            }
        }
    }
}
