// The start: plays SharePoint's part around SharePointRsync, on the stand-in in stubs/, and no more. In the
// ASP.NET application domain that serves /_layouts, it makes a farm and a site, activates both features, syncs
// one item of "File Sync Control" as the timer would, follows the list's Actions menu entry to its page, runs
// the manager job for a "Sync List Timer Management" row, then renames and deletes the item as a user would.
// Usage: Example.exe <SyncFrom URL> <SyncTo URL> [Yes|No]
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using SharePointRsync;

class Program : SPLayoutsHost
{
    static void Main(string[] args) => Start<Program>().Run(args);

    public void Run(string[] args)
    {
        SPFarm.Local = new SPFarm();
        SPSite site = SPFarm.Local.AddSite("http://localhost/sites/files", "Files");
        SPWeb web = site.OpenWeb();
        site.Features.Add(new Guid("58e19497-3c54-45ab-b6f3-34d9a0576202"));
        web.Features.Add(new Guid("baa4c496-01bd-4a4f-9f5a-6d68170bd088"));

        SPList list = web.Lists["File Sync Control"];
        SPListItem item = list.Items.Add();
        item["Title"] = "Example";
        item["SyncFrom"] = args[0];
        item["SyncTo"] = args[1];
        item["CreateZip"] = args.Length > 2 ? args[2] : "No";
        item.Update();
        site.WebApplication.JobDefinitions.First(j => j.Name == "File sync for Files").RunNow();
        item = list.Items.GetItemById(item.ID);
        Console.WriteLine($"SyncStatus: {item["SyncStatus"]}\nLastSync: {item["LastSync"]}\nSyncLog: {item["SyncLog"]}");
        PrintDestination(args[1]);

        string menu = ActionsMenu.Render(web, list);
        Console.WriteLine("Actions menu: " + menu);
        Console.WriteLine("Page: " + Get(HttpUtility.HtmlDecode(Regex.Match(menu, "href=\"([^\"]*)\"").Groups[1].Value)));

        var manager = new SyncJobManager("Sync job manager", site.WebApplication, web.Url);
        manager.Update();
        SPListItem row = web.Lists["Sync List Timer Management"].Items.Add();
        row["Title"] = list.Title;
        row["Sync List"] = web.Url + "/" + list.RootFolder.Url;
        row["Sync Type"] = "Daily";
        row["Start Hour"] = 5;
        row.Update();
        manager.RunNow();
        SPJobDefinition job = site.WebApplication.JobDefinitions.First(j => j.Name.StartsWith("Sync job for"));
        Console.WriteLine($"Manager's job: {job.Title}, {job.Schedule}");

        item = list.Items.GetItemById(item.ID);
        item["Title"] = "Example renamed";
        item.Update();
        Console.Write("After the rename, ");
        PrintDestination(args[1]);
        list.Items.GetItemById(item.ID).Delete();
        Console.Write("After the delete, ");
        PrintDestination(args[1]);
    }

    static void PrintDestination(string syncTo)
    {
        string folder = new Uri(syncTo).LocalPath;
        Console.WriteLine("destination: " + (Directory.Exists(folder) ? string.Join(", ", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length))) : "(no folder)"));
    }
}
