/*
 * Checks what the two features, item edits and the sync job manager do, each test on a new farm
 * from Farm.NewWeb. Tests act through the Farm helpers and assert on the lists, the web
 * application's job definitions and destination folders on disk.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SharePointRsync;
using Xunit;

public class FeatureTests
{
    [Fact]
    public void WebFeatureMakesTheListAndDailyJobAndDeactivationRemovesBothAfterARename()
    {
        SPWeb web = Farm.NewWeb();
        Assert.NotNull(web.Lists["File Sync Control"].ContentTypes["Synchronization Job"]);
        // The cast fails unless the job runs daily, and its window must run from hour 3 to hour 8.
        var schedule = (SPDailySchedule)Farm.Job(web, "File sync for Test").Schedule;
        Assert.Equal(3, schedule.BeginHour);
        Assert.Equal(8, schedule.EndHour);

        // The job's name came from the old title, "Test", so renaming first checks that
        // deactivation still finds and deletes it.
        web.Title = "Renamed";
        web.Features.Remove(Farm.WebFeature);
        Assert.Null(web.Lists.TryGetList("File Sync Control"));
        Assert.Null(Farm.Job(web, "File sync for Test"));
    }

    [Fact]
    public void WebFeatureWithoutTheSiteFeatureFailsAndLeavesNothingBehind()
    {
        SPWeb web = Farm.NewWeb(false);
        // Activating the web feature alone must throw and leave neither the list nor any job
        // behind.
        Assert.ThrowsAny<Exception>(() => web.Features.Add(Farm.WebFeature));
        Assert.Null(web.Lists.TryGetList("File Sync Control"));
        Assert.Empty(web.Site.WebApplication.JobDefinitions);
    }

    [Fact]
    public void EditsRemoveTheOldDestinationUnlessMadeByTheSystemAccount()
    {
        SPWeb web = Farm.NewWeb();
        string folderTo = Farm.Folder(), zipTo = Farm.Folder();
        SPListItem folder = Farm.AddItem(web, "Folder", Farm.Folder("a.txt"), folderTo);
        SPListItem zipped = Farm.AddItem(web, "Zipped", Farm.Folder("a.txt"), zipTo, "Yes");
        Farm.RunDailyJob(web);

        // An edit made under elevated privileges must keep the old destination, while the same
        // edit by the current user deletes it.
        SPSecurity.RunWithElevatedPrivileges(() => Edit(web, folder, "SyncFrom", Farm.Folder("b.txt")));
        Assert.True(Directory.Exists(Farm.PathOf(folderTo)));
        Edit(web, folder, "SyncFrom", Farm.Folder("c.txt"));
        Assert.False(Directory.Exists(Farm.PathOf(folderTo)));

        // Writing the value CreateZip already holds keeps Zipped.zip, while a new title, which
        // names the zip, removes it.
        Edit(web, zipped, "CreateZip", "Yes");
        Assert.True(File.Exists(Farm.PathOf(zipTo) + "Zipped.zip"));
        Edit(web, zipped, "Title", "Zipped again");
        Assert.False(File.Exists(Farm.PathOf(zipTo) + "Zipped.zip"));
    }

    [Fact]
    public void DeletingAnItemRemovesItsDestinationUntilTheSiteFeatureIsDeactivated()
    {
        SPWeb web = Farm.NewWeb();
        string to = Farm.Folder(), keptTo = Farm.Folder();
        SPListItem item = Farm.AddItem(web, "Folder", Farm.Folder("a.txt"), to);
        SPListItem kept = Farm.AddItem(web, "Kept", Farm.Folder("a.txt"), keptTo);
        Farm.RunDailyJob(web);

        Farm.Reload(web, item).Delete();
        Assert.False(Directory.Exists(Farm.PathOf(to)));

        // Once the site feature is off, an edit no longer removes the old destination.
        web.Site.Features.Remove(Farm.SiteFeature);
        Edit(web, kept, "SyncFrom", Farm.Folder("b.txt"));
        Assert.True(Directory.Exists(Farm.PathOf(keptTo)));
    }

    [Fact]
    public void ManagerMakesReschedulesAndDeletesTheJobOfARow()
    {
        SPWeb web = Farm.NewWeb();
        SPList list = web.Lists["File Sync Control"];
        var manager = new SyncJobManager("Sync manager", web.Site.WebApplication, web.Url);
        manager.Update();
        SPListItem row = web.Lists["Sync List Timer Management"].Items.Add();
        row["Sync List"] = web.Url + "/" + list.RootFolder.Url + ", File sync";
        row["Sync Type"] = "Daily";
        // Start Hour 4 must become BeginHour 4 of a daily job, which is named after the list's
        // title.
        row["Start Hour"] = 4;
        row.Update();

        manager.RunNow();
        SPJobDefinition job = Farm.Job(web, "Sync job for File Sync Control");
        Assert.Equal(4, ((SPDailySchedule)job.Schedule).BeginHour);

        row = web.Lists["Sync List Timer Management"].Items.GetItemById(row.ID);
        row["Sync Type"] = "Hourly";
        row.Update();
        manager.RunNow();
        Assert.Equal(30, ((SPHourlySchedule)Farm.Job(web, job.Name).Schedule).BeginMinute);

        // Deleting the row and running the manager again must delete the job, and an unknown list
        // URL throws SPException.
        row.Delete();
        manager.RunNow();
        Assert.Null(Farm.Job(web, job.Name));
        Assert.Throws<SPException>(() => SyncJobManager.GetListByUrl(web.Url + "/Lists/Nothing"));
    }

    /// <summary>
    /// Sets one field on a fresh copy read by ID and saves it; the copy passed in is not changed.
    /// </summary>
    private static void Edit(SPWeb web, SPListItem item, string field, object value)
    {
        item = Farm.Reload(web, item);
        item[field] = value;
        item.Update();
    }
}
