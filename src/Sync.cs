using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Microsoft.SharePoint;

namespace SharePointRsync
{
    /// <summary>
    /// Syncs one item of the "File Sync Control" list: copies its "SyncFrom" source (a file-share folder or
    /// file, or over http a document library or one document in it) to its "SyncTo" file share, as one zip
    /// when "CreateZip" is "Yes", then writes the result to the item. As with rsync, a file is copied only when
    /// the destination lacks it or the source is newer, unless forceOverwrite is set. Throws on any failure.
    /// RSyncEventHandler.DeleteItemFromDestination removes what this writes.
    /// </summary>
    class Sync
    {
        public Sync(SPListItem item, SPFieldCollection syncListFieldCols, SPFieldCollection syncFromListFieldCols, Boolean forceOverwrite)
        {
            DateTime started = DateTime.Now;
            string syncFrom = (new SPFieldUrlValue(item["SyncFrom"].ToString())).Url;
            var sources = new List<(string Name, DateTime Modified, Func<byte[]> Read)>();
            bool singleFile;
            bool exists;

            if (syncFromListFieldCols != null)
            {
                // A document library, or one document in it when the URL ends in a file name.
                string fileName = Uri.UnescapeDataString(syncFrom.Substring(syncFrom.LastIndexOf('/') + 1));
                singleFile = fileName.IndexOf('.') != -1;
                foreach (SPListItem document in syncFromListFieldCols.List.Items)
                {
                    SPFile file = document.File;
                    if (file != null && (!singleFile || file.Name == fileName))
                        sources.Add((file.Name, file.TimeLastModified, file.OpenBinary));
                }
                exists = !singleFile || sources.Count > 0;
            }
            else
            {
                string path = syncFrom.StartsWith("file:") ? RSyncEventHandler.GetSyncPath(syncFrom) : "";
                singleFile = Path.GetFileName(path).IndexOf('.') != -1;
                exists = singleFile ? File.Exists(path) : Directory.Exists(path);
                if (exists && singleFile)
                    sources.Add((Path.GetFileName(path), File.GetLastWriteTime(path), () => File.ReadAllBytes(path)));
                else if (exists)
                    foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                        sources.Add((file.Substring(path.Length).TrimStart('\\', '/'), File.GetLastWriteTime(file), () => File.ReadAllBytes(file)));
            }
            if (!exists)
                throw new Exception("'Sync From' source '" + syncFrom + "' does not exist");

            string syncTo = RSyncEventHandler.GetSyncPath((string)item["SyncTo"]);
            var copied = new List<string>();
            if (!singleFile && (string)item["CreateZip"] == "Yes")
            {
                string zipPath = syncTo + item.Title + ".zip";
                if (forceOverwrite || !File.Exists(zipPath) || sources.Any(s => s.Modified > File.GetLastWriteTime(zipPath)))
                {
                    Directory.CreateDirectory(syncTo);
                    using (ZipFile zip = new ZipFile())
                    using (FileStream stream = File.Create(zipPath))
                    {
                        foreach (var source in sources)
                            zip.AddEntry(source.Name, source.Read());
                        zip.Save(stream);
                    }
                    copied.Add(item.Title + ".zip");
                }
            }
            else
            {
                foreach (var source in sources)
                {
                    string target = syncTo + source.Name;
                    if (forceOverwrite || !File.Exists(target) || source.Modified > File.GetLastWriteTime(target))
                    {
                        Directory.CreateDirectory(syncTo + Path.GetDirectoryName(source.Name));
                        File.WriteAllBytes(target, source.Read());
                        copied.Add(source.Name);
                    }
                }
            }

            item["SyncStatus"] = "Completed";
            item["LastSync"] = started;
            item["SyncLog"] = copied.Count == 0 ? "Nothing had changed since the last sync."
                : "Copied to " + (new SPFieldUrlValue((string)item["SyncTo"])).Url + ": " + string.Join(", ", copied);
            item.SystemUpdate();
        }
    }
}
