/*
 * Checks how the sync job copies folders, single files, zips and document libraries, and how it
 * reports. xUnit makes a new instance for each test, so the web field gives each one a new farm.
 * Most tests run the daily job of the web feature, while Job builds a SharePointRsyncJob for one
 * item ID, or for all items with null, and can force overwriting. Results are read from each
 * item's SyncStatus, SyncLog and LastSync and from the destination folders.
 */
using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Microsoft.SharePoint;
using SharePointRsync;
using Xunit;

public class SyncJobTests
{
    private readonly SPWeb web = Farm.NewWeb();

    private SharePointRsyncJob Job(string itemId, bool forceOverwrite) =>
        new SharePointRsyncJob("Test sync", web.Site.WebApplication, web.Url, web.Lists["File Sync Control"].ID.ToString(), itemId, forceOverwrite);

    [Fact]
    public void CopiesAFolderThenOnlyWhatIsNewerUnlessForced()
    {
        string from = Farm.Folder("a.txt", "b.txt", "sub/c.txt"), to = Farm.Folder();
        SPListItem item = Farm.AddItem(web, "Docs", from, to);

        Farm.RunDailyJob(web);
        item = Farm.Reload(web, item);
        Assert.Equal("Completed", item["SyncStatus"]);
        Assert.IsType<DateTime>(item["LastSync"]);
        // Folder writes each file's own path into it, so the content proves sub/c.txt came from
        // the source's subfolder.
        Assert.Equal(Farm.PathOf(from) + "sub/c.txt", File.ReadAllText(Farm.PathOf(to) + "sub/c.txt"));

        Farm.RunDailyJob(web);
        Assert.Equal("Nothing had changed since the last sync.", Farm.Reload(web, item)["SyncLog"]);

        // A write time a minute ahead makes a.txt alone newer than its copy, so the log names only
        // it.
        File.SetLastWriteTime(Farm.PathOf(from) + "a.txt", DateTime.Now.AddMinutes(1));
        Farm.RunDailyJob(web);
        Assert.Equal("Copied to " + to + ": a.txt", Farm.Reload(web, item)["SyncLog"]);

        // Forcing with a null item ID copies every item again, unchanged b.txt included.
        Job(null, true).RunNow();
        Assert.Contains("b.txt", (string)Farm.Reload(web, item)["SyncLog"]);
    }

    [Fact]
    public void ZipsAFolderAndRebuildsTheZipOnlyWhenASourceIsNewer()
    {
        string from = Farm.Folder("a.txt", "sub/c.txt"), to = Farm.Folder();
        SPListItem item = Farm.AddItem(web, "Docs", from, to, "Yes");

        Farm.RunDailyJob(web);
        // The zip is named after the title, Docs, and keeps subfolder paths in its entry names.
        using (ZipFile zip = ZipFile.Read(Farm.PathOf(to) + "Docs.zip"))
            Assert.Equal(new[] { "a.txt", "sub/c.txt" }, zip.EntryFileNames.OrderBy(n => n));
        Farm.RunDailyJob(web);
        Assert.Equal("Nothing had changed since the last sync.", Farm.Reload(web, item)["SyncLog"]);
        File.SetLastWriteTime(Farm.PathOf(from) + "a.txt", DateTime.Now.AddMinutes(1));
        Farm.RunDailyJob(web);
        Assert.Equal("Copied to " + to + ": Docs.zip", Farm.Reload(web, item)["SyncLog"]);
    }

    [Fact]
    public void CopiesASingleFile()
    {
        string from = Farm.Folder("a.txt", "b.txt"), to = Farm.Folder();
        // A source URL ending in a file copies that file only, not the rest of its folder.
        Farm.AddItem(web, "One file", from + "a.txt", to);

        Farm.RunDailyJob(web);
        Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(Farm.PathOf(to)).Select(Path.GetFileName));
    }

    [Fact]
    public void CopiesADocumentLibraryOrOneDocumentOverHttp()
    {
        SPList library = web.Lists[web.Lists.Add("Shared Documents", "", SPListTemplateType.DocumentLibrary)];
        library.RootFolder.Files.Add("d.txt", new byte[] { 1 });
        library.RootFolder.Files.Add("e.txt", new byte[] { 2 });
        // The source here is an http URL of the library's root folder, not a file: URL.
        string libraryUrl = web.Url + "/" + library.RootFolder.Url, all = Farm.Folder(), one = Farm.Folder();
        Farm.AddItem(web, "Library", libraryUrl, all);
        Farm.AddItem(web, "Document", libraryUrl + "/e.txt", one);

        Farm.RunDailyJob(web);
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Farm.PathOf(all) + "d.txt"));
        Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Farm.PathOf(all) + "e.txt"));
        Assert.Equal(new[] { "e.txt" }, Directory.GetFiles(Farm.PathOf(one)).Select(Path.GetFileName));
    }

    [Fact]
    public void GivenAnItemIdSyncsOnlyThatItem()
    {
        SPListItem first = Farm.AddItem(web, "First", Farm.Folder("a.txt"), Farm.Folder());
        SPListItem second = Farm.AddItem(web, "Second", Farm.Folder("b.txt"), Farm.Folder());

        Job(second.ID.ToString(), false).RunNow();
        // An item the job skipped keeps no SyncStatus at all.
        Assert.Null(Farm.Reload(web, first)["SyncStatus"]);
        Assert.Equal("Completed", Farm.Reload(web, second)["SyncStatus"]);
    }

    [Fact]
    public void ABadSourceFailsWithItsMessageAndTheNextItemsStillSync()
    {
        // An empty source, a null one and a missing folder must each fail with its own message
        // without stopping the last item.
        SPListItem empty = Farm.AddItem(web, "Empty", "", Farm.Folder());
        SPListItem missing = Farm.AddItem(web, "Missing", null, Farm.Folder());
        SPListItem gone = Farm.AddItem(web, "Gone", Farm.Folder() + "nothing/", Farm.Folder());
        SPListItem good = Farm.AddItem(web, "Good", Farm.Folder("a.txt"), Farm.Folder());

        Farm.RunDailyJob(web);
        Assert.Equal("Failed", Farm.Reload(web, empty)["SyncStatus"]);
        Assert.Equal("'Sync From' source '' does not exist", Farm.Reload(web, empty)["SyncLog"]);
        Assert.Equal("'Sync From' path is invalid", Farm.Reload(web, missing)["SyncLog"]);
        Assert.Contains("nothing/' does not exist", (string)Farm.Reload(web, gone)["SyncLog"]);
        Assert.Equal("Completed", Farm.Reload(web, good)["SyncStatus"]);
    }
}
