using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

// The farm, SPContext and the acting user are the process's own, as in SharePoint.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>What the tests share: a new farm with one site, as the host makes it, and folders to sync.</summary>
static class Farm
{
    public static readonly Guid SiteFeature = new Guid("58e19497-3c54-45ab-b6f3-34d9a0576202");
    public static readonly Guid WebFeature = new Guid("baa4c496-01bd-4a4f-9f5a-6d68170bd088");

    public static SPWeb NewWeb(bool activateFeatures = true)
    {
        SPFarm.Local = new SPFarm();
        SPSite site = SPFarm.Local.AddSite("http://localhost/sites/test", "Test");
        if (activateFeatures)
        {
            site.Features.Add(SiteFeature);
            site.OpenWeb().Features.Add(WebFeature);
        }
        return site.OpenWeb();
    }

    public static SPListItem AddItem(SPWeb web, string title, string syncFrom, string syncTo, string createZip = "No")
    {
        SPListItem item = web.Lists["File Sync Control"].Items.Add();
        item["Title"] = title;
        item["SyncFrom"] = syncFrom;
        item["SyncTo"] = syncTo;
        item["CreateZip"] = createZip;
        item.Update();
        return item;
    }

    public static SPListItem Reload(SPWeb web, SPListItem item) => web.Lists["File Sync Control"].Items.GetItemById(item.ID);

    /// <summary>Runs the web's daily sync job as the timer does.</summary>
    public static void RunDailyJob(SPWeb web) => Job(web, "File sync for Test").RunNow();

    public static SPJobDefinition Job(SPWeb web, string name) => web.Site.WebApplication.JobDefinitions.SingleOrDefault(j => j.Name == name);

    /// <summary>A new folder holding the given files, as a file: URL.</summary>
    public static string Folder(params string[] files)
    {
        string folder = Path.Combine(Path.GetTempPath(), "rsynctests", Guid.NewGuid().ToString("N"));
        foreach (string file in files.Select(f => Path.Combine(folder, f)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, file);
        }
        return "file://" + folder + "/";
    }

    public static string PathOf(string url) => new Uri(url).LocalPath;
}
