// Stand-in for SharePoint (Microsoft.SharePoint), which can't run here: a plain, in-memory object model with
// only what SharePointRsync and its example call. It also plays the host's part: feature activation from
// FEATURES\*\Feature.xml beside the application, and item event receivers fired by Update() and Delete().
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Current is a settable static here, filled by the host; in SharePoint it is read-only and
    /// comes from the current HTTP request.
    /// </summary>
    public class SPContext
    {
        /// <summary>Set by the host for the page it renders.</summary>
        public static SPContext Current { get; set; }
        public SPWeb Web { get; set; }
        public SPList List { get; set; }
    }

    public static class SPSecurity
    {
        /// <summary>The acting user's login, set by the host; elevated code and timer jobs run as the system account.</summary>
        public static string UserLoginName = @"example\user";

        /// <summary>
        /// Only swaps the login name that item event properties report; SharePoint instead runs the
        /// delegate under the application pool's identity, so sites and webs opened inside it gain
        /// that account's rights.
        /// </summary>
        public static void RunWithElevatedPrivileges(Action secureCode)
        {
            string user = UserLoginName;
            UserLoginName = @"SHAREPOINT\system";
            try { secureCode(); }
            finally { UserLoginName = user; }
        }
    }

    public class SPSite : IDisposable
    {
        private readonly SPWeb web;

        /// <summary>Opens the site whose URL starts the given one.</summary>
        public SPSite(string requestUrl) : this(SPFarm.Local.Sites.Where(s => requestUrl.StartsWith(s.Url, StringComparison.OrdinalIgnoreCase)).OrderBy(s => s.Url.Length).LastOrDefault()) { }
        public SPSite(Guid id) : this(SPFarm.Local.Sites.FirstOrDefault(s => s.ID == id)) { }
        private SPSite(SPSite site)
        {
            if (site == null) throw new FileNotFoundException("There is no site at this address.");
            ID = site.ID; Url = site.Url; web = site.web; Features = site.Features;
        }
        internal SPSite(string url, string title)
        {
            ID = Guid.NewGuid(); Url = url; Features = new SPFeatureCollection(this); web = new SPWeb(this, title);
        }

        public Guid ID { get; }
        public string Url { get; }
        public SPFeatureCollection Features { get; }
        public SPWebApplication WebApplication => SPFarm.Local.WebApplication;
        /// <summary>
        /// Hands back the same SPWeb object on every call, unlike SharePoint, which opens a new
        /// SPWeb each time that the caller must dispose.
        /// </summary>
        public SPWeb OpenWeb() => web;
        /// <summary>
        /// Does nothing here, unlike SharePoint, which releases the site's unmanaged resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        /// <summary>Type names of the Actions menu controls that CustomActions registered.</summary>
        internal readonly List<string> MenuControls = new List<string>();

        internal SPWeb(SPSite site, string title)
        {
            Site = site; Title = title; Lists = new SPListCollection(this); Features = new SPFeatureCollection(this);
            ContentTypes.types.Add(new SPContentType(new SPContentTypeId("0x01"), "Item", this));
        }

        public SPSite Site { get; }
        public string Url => Site.Url;
        public string Title { get; set; }
        public SPListCollection Lists { get; }
        public SPContentTypeCollection ContentTypes { get; } = new SPContentTypeCollection();
        public SPContentTypeCollection AvailableContentTypes => ContentTypes;
        public SPFeatureCollection Features { get; }
        public Hashtable AllProperties { get; } = new Hashtable();
        /// <summary>
        /// Does nothing here: changes to AllProperties and Title are visible at once, unlike
        /// SharePoint, which saves them only on Update.
        /// </summary>
        public void Update() { }

        /// <summary>The list whose URL starts the given one, or null.</summary>
        public SPList GetList(string strUrl) => Lists.lists.Where(l => strUrl.StartsWith(Url + "/" + l.RootFolder.Url, StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.RootFolder.Url.Length).LastOrDefault();
        public void Dispose() { }
    }

    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    public class SPListCollection
    {
        internal readonly List<SPList> lists = new List<SPList>();
        private readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            SPList list = new SPList(web, title, templateType);
            lists.Add(list);
            return list.ID;
        }

        public SPList this[Guid uniqueID] => lists.FirstOrDefault(l => l.ID == uniqueID) ?? throw new SPException("List does not exist.");
        public SPList this[string strListName] => TryGetList(strListName) ?? throw new ArgumentException("List does not exist: " + strListName);
        public SPList TryGetList(string listTitle) => lists.FirstOrDefault(l => l.Title == listTitle);
    }

    public class SPList
    {
        /// <summary>The items as stored, their values by ID.</summary>
        internal readonly SortedDictionary<int, Dictionary<string, object>> stored = new SortedDictionary<int, Dictionary<string, object>>();
        internal int lastId;
        public bool EnableSyndication, OnQuickLaunch, ContentTypesEnabled, EnableAttachments, EnableVersioning, NoCrawl;
        public int MajorVersionLimit;

        internal SPList(SPWeb web, string title, SPListTemplateType templateType)
        {
            ParentWeb = web; Title = title; Fields = new SPFieldCollection { List = this };
            RootFolder = new SPFolder(this, (templateType == SPListTemplateType.DocumentLibrary ? "" : "Lists/") + title.Replace(" ", ""));
            ContentTypes.Add(web.ContentTypes["Item"]);
        }

        public Guid ID { get; } = Guid.NewGuid();
        public string Title { get; set; }
        public SPWeb ParentWeb { get; }
        public SPFieldCollection Fields { get; }
        public SPContentTypeCollection ContentTypes { get; } = new SPContentTypeCollection();
        public SPView DefaultView { get; } = new SPView();
        public SPFolder RootFolder { get; }
        public SPListItemCollection Items => new SPListItemCollection(this);
        /// <summary>
        /// Does nothing here: list settings apply as soon as they are set, unlike SharePoint, which
        /// saves them only on Update.
        /// </summary>
        public void Update() { }
        public void Delete() => ParentWeb.Lists.lists.Remove(this);
    }

    public class SPFieldCollection
    {
        public SPList List { get; internal set; }
    }

    public class SPView
    {
        public SPViewFieldCollection ViewFields { get; } = new SPViewFieldCollection();
        public void Update() { }
    }

    public class SPViewFieldCollection : List<string>
    {
        public void DeleteAll() => Clear();
    }

    public class SPFolder
    {
        internal SPFolder(SPList list, string url) { Url = url; Files = new SPFileCollection(list); }
        /// <summary>The folder's URL relative to its web.</summary>
        public string Url { get; }
        public SPFileCollection Files { get; }
    }

    public class SPFileCollection
    {
        private readonly SPList list;
        internal SPFileCollection(SPList list) { this.list = list; }

        /// <summary>Adds a document to the library, as a new item that holds it.</summary>
        public SPFile Add(string urlOfFile, byte[] file)
        {
            SPListItem item = list.Items.Add();
            item["File"] = new SPFile(urlOfFile, file);
            item.Update();
            return item.File;
        }
    }

    public class SPFile
    {
        private readonly byte[] content;
        internal SPFile(string name, byte[] content) { Name = name; this.content = content; TimeLastModified = DateTime.Now; }
        public string Name { get; }
        public DateTime TimeLastModified { get; }
        public byte[] OpenBinary() => content;
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;
        internal SPListItemCollection(SPList list) { this.list = list; }

        /// <summary>A new item, stored by its first Update().</summary>
        public SPListItem Add() => new SPListItem(list, new Dictionary<string, object>());
        public SPListItem GetItemById(int id) => list.stored.ContainsKey(id) ? new SPListItem(list, list.stored[id]) : throw new ArgumentException("Item does not exist.");
        public IEnumerator<SPListItem> GetEnumerator() => list.stored.Keys.ToList().Select(GetItemById).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SPListItem
    {
        private readonly SPList list;
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> changed = new HashSet<string>();
        internal SPListItem(SPList list, Dictionary<string, object> values) { this.list = list; this.values = new Dictionary<string, object>(values); }

        public int ID => values.ContainsKey("ID") ? (int)values["ID"] : 0;
        public string Title => (string)this["Title"];
        public SPFile File => (SPFile)this["File"];
        public object this[string fieldName]
        {
            get { object value; return values.TryGetValue(fieldName, out value) ? value : null; }
            set { values[fieldName] = value; changed.Add(fieldName); }
        }

        /// <summary>Saves a user's edit: the ItemUpdating receivers run first, then Modified is set.</summary>
        public void Update()
        {
            // Only an item already stored fires, and only ItemUpdating from its content type;
            // SharePoint also fires ItemAdding for a new item, the after events such as
            // ItemUpdated, and receivers on the list, and lets a receiver cancel the change.
            if (ID != 0) Fire(SPEventReceiverType.ItemUpdating);
            values["Modified"] = DateTime.Now;
            SystemUpdate();
        }

        /// <summary>Saves without touching Modified; a new item gets its ID and its list's content type.</summary>
        public void SystemUpdate()
        {
            // No receivers fire here, unlike SharePoint, where SystemUpdate still fires item event
            // receivers unless event firing is disabled.
            if (ID == 0)
            {
                values["ID"] = ++list.lastId;
                values["ContentTypeId"] = list.ContentTypes.types[0].Id;
            }
            list.stored[ID] = new Dictionary<string, object>(values);
        }

        public void Delete()
        {
            Fire(SPEventReceiverType.ItemDeleting);
            list.stored.Remove(ID);
        }

        /// <summary>Calls the receivers of the stored item's content type, with the stored values and the fields set since
        /// the item was read; what the receivers put in AfterProperties is saved.</summary>
        private void Fire(SPEventReceiverType type)
        {
            Dictionary<string, object> before = list.stored[ID];
            SPContentType contentType = list.ContentTypes[(SPContentTypeId)before["ContentTypeId"]];
            foreach (SPEventReceiverDefinition definition in contentType.EventReceivers.definitions.Where(d => d.Type == type).OrderBy(d => d.SequenceNumber).ToList())
            {
                var receiver = (SPItemEventReceiver)Activator.CreateInstance(Type.GetType(definition.Class + ", " + definition.Assembly, true));
                var properties = new SPItemEventProperties { ListItem = new SPListItem(list, before), AfterProperties = new Hashtable(changed.ToDictionary(f => f, f => values[f])), BeforeProperties = new Hashtable(), UserLoginName = SPSecurity.UserLoginName };
                if (type == SPEventReceiverType.ItemUpdating) receiver.ItemUpdating(properties);
                else receiver.ItemDeleting(properties);
                foreach (DictionaryEntry entry in properties.AfterProperties) values[(string)entry.Key] = entry.Value;
            }
        }
    }

    public class SPFieldUrlValue
    {
        /// <summary>A URL field's value, "url" or "url, description".</summary>
        public SPFieldUrlValue(string fieldValue)
        {
            int comma = fieldValue.IndexOf(", ");
            Url = comma < 0 ? fieldValue : fieldValue.Substring(0, comma);
        }
        public string Url { get; }
    }

    public class SPContentTypeId
    {
        private readonly string id;
        public SPContentTypeId(string id) { this.id = id; }

        /// <summary>A child's ID is its parent's plus "00" and 32 hex digits, or plus two hex digits.</summary>
        public SPContentTypeId Parent => new SPContentTypeId(id.Length >= 38 && id.Substring(id.Length - 34, 2) == "00" ? id.Remove(id.Length - 34) : id.Remove(id.Length - 2));
        public override string ToString() => id;
    }

    public class SPContentType
    {
        internal SPContentType(SPContentTypeId id, string name, SPWeb web) { Id = id; Name = name; ParentWeb = web; }

        public SPContentTypeId Id { get; }
        public string Name { get; }
        public SPWeb ParentWeb { get; }
        public SPEventReceiverDefinitionCollection EventReceivers { get; internal set; } = new SPEventReceiverDefinitionCollection();

        /// <summary>With updateChildren, the list content types made from this one take its receivers.</summary>
        public void Update(bool updateChildren, bool throwOnSealedOrReadOnly)
        {
            if (!updateChildren) return;
            foreach (SPContentTypeUsage usage in SPContentTypeUsage.GetUsages(this))
                ParentWeb.GetList(usage.Url).ContentTypes[usage.Id].EventReceivers = EventReceivers.Copy();
        }
    }

    public class SPContentTypeCollection
    {
        internal readonly List<SPContentType> types = new List<SPContentType>();

        public SPContentType this[string name] => types.FirstOrDefault(t => t.Name == name);
        public SPContentType this[SPContentTypeId id] => types.FirstOrDefault(t => t.Id.ToString() == id.ToString());

        /// <summary>Adds to a list a child of the given site content type, which carries its receivers.</summary>
        public SPContentType Add(SPContentType contentType)
        {
            var child = new SPContentType(new SPContentTypeId(contentType.Id + "00" + Guid.NewGuid().ToString("N").ToUpper()), contentType.Name, contentType.ParentWeb) { EventReceivers = contentType.EventReceivers.Copy() };
            types.Add(child);
            return child;
        }

        public void Delete(SPContentTypeId id) => types.Remove(this[id]);
    }

    public class SPContentTypeUsage
    {
        public bool IsUrlToList { get; private set; }
        public string Url { get; private set; }
        public SPContentTypeId Id { get; private set; }

        /// <summary>The list content types made from the given site content type.</summary>
        public static IList<SPContentTypeUsage> GetUsages(SPContentType contentType) =>
            (from list in contentType.ParentWeb.Lists.lists
             from child in list.ContentTypes.types
             where child.Id.Parent.ToString() == contentType.Id.ToString()
             select new SPContentTypeUsage { IsUrlToList = true, Url = list.ParentWeb.Url + "/" + list.RootFolder.Url, Id = child.Id }).ToList();
    }

    public enum SPEventReceiverType { ItemUpdating, ItemDeleting }
    public enum SPEventReceiverSynchronization { Synchronous }

    public class SPEventReceiverDefinitionCollection
    {
        internal readonly List<SPEventReceiverDefinition> definitions = new List<SPEventReceiverDefinition>();

        public int Count => definitions.Count;
        public SPEventReceiverDefinition this[int index] => definitions[index];
        public SPEventReceiverDefinition Add()
        {
            var definition = new SPEventReceiverDefinition { owner = this };
            definitions.Add(definition);
            return definition;
        }

        internal SPEventReceiverDefinitionCollection Copy()
        {
            var copy = new SPEventReceiverDefinitionCollection();
            copy.definitions.AddRange(definitions.Select(d => d.CopyTo(copy)));
            return copy;
        }
    }

    public class SPEventReceiverDefinition
    {
        internal SPEventReceiverDefinitionCollection owner;
        public string Name, Assembly, Class, Data;
        public SPEventReceiverType Type;
        public SPEventReceiverSynchronization Synchronization;
        public int SequenceNumber;
        /// <summary>
        /// Does nothing here, since Add already makes the definition live; in SharePoint a new
        /// definition takes effect only once Update saves it.
        /// </summary>
        public void Update() { }
        public void Delete() => owner.definitions.Remove(this);

        internal SPEventReceiverDefinition CopyTo(SPEventReceiverDefinitionCollection collection)
        {
            var copy = (SPEventReceiverDefinition)MemberwiseClone();
            copy.owner = collection;
            return copy;
        }
    }

    public class SPItemEventReceiver
    {
        /// <summary>
        /// A plain property that nothing here reads; in SharePoint, setting it to false stops item
        /// changes made on this thread from firing receivers.
        /// </summary>
        protected bool EventFiringEnabled { get; set; }
        public virtual void ItemUpdating(SPItemEventProperties properties) { }
        public virtual void ItemDeleting(SPItemEventProperties properties) { }
    }

    public class SPItemEventProperties
    {
        public SPListItem ListItem { get; internal set; }
        public Hashtable AfterProperties { get; internal set; }
        public Hashtable BeforeProperties { get; internal set; }
        public string UserLoginName { get; internal set; }
    }

    public class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; internal set; }
    }

    public class SPFeature
    {
        internal string receiverType;
        public object Parent { get; internal set; }
        internal SPFeatureReceiver Receiver() => (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(receiverType, true));
    }

    /// <summary>A site's or a web's active features.</summary>
    public class SPFeatureCollection
    {
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/sharepoint/";
        private readonly object parent;
        private readonly Dictionary<Guid, SPFeature> active = new Dictionary<Guid, SPFeature>();
        internal SPFeatureCollection(object parent) { this.parent = parent; }

        /// <summary>Activates the feature: provisions its elements, then calls its receiver.</summary>
        public SPFeature Add(Guid featureId)
        {
            var found = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FEATURES"), "Feature.xml", SearchOption.AllDirectories)
                .Select(f => (Folder: Path.GetDirectoryName(f), Root: XDocument.Load(f).Root))
                .First(f => new Guid(f.Root.Attribute("Id").Value) == featureId);
            XElement definition = found.Root;
            SPWeb web = parent as SPWeb ?? ((SPSite)parent).OpenWeb();
            foreach (XElement manifest in definition.Descendants(Ns + "ElementManifest"))
                Provision(web, XDocument.Load(Path.Combine(found.Folder, manifest.Attribute("Location").Value)).Root);

            var feature = new SPFeature { Parent = parent, receiverType = definition.Attribute("ReceiverClass").Value + ", " + definition.Attribute("ReceiverAssembly").Value };
            feature.Receiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = feature });
            active[featureId] = feature;
            return feature;
        }

        public void Remove(Guid featureId)
        {
            active[featureId].Receiver().FeatureDeactivating(new SPFeatureReceiverProperties { Feature = active[featureId] });
            active.Remove(featureId);
        }

        private static void Provision(SPWeb web, XElement elements)
        {
            foreach (XElement element in elements.Elements())
            {
                if (element.Name == Ns + "ContentType")
                    web.ContentTypes.types.Add(new SPContentType(new SPContentTypeId((string)element.Attribute("ID")), (string)element.Attribute("Name"), web));
                else if (element.Name == Ns + "ListInstance")
                    web.Lists.Add((string)element.Attribute("Title"), (string)element.Attribute("Description"), (SPListTemplateType)(int)element.Attribute("TemplateType"));
                else if (element.Name == Ns + "CustomAction" && (string)element.Attribute("GroupId") == "ActionsMenu")
                    web.MenuControls.Add(element.Attribute("ControlClass").Value + ", " + element.Attribute("ControlAssembly").Value);
            }
        }
    }
}
