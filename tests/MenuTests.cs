/*
 * Checks the list page's Actions menu and the layouts page its link opens. The second test runs in
 * an ASP.NET application domain started by SPLayoutsHost.Start, where the farm lives, and only
 * plain strings come back across.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Xunit;

public class MenuTests
{
    [Fact]
    public void ActionsMenuOffersRunNowOnlyOnListsWithTheSyncContentType()
    {
        SPWeb web = Farm.NewWeb();
        SPList list = web.Lists["File Sync Control"];

        string menu = ActionsMenu.Render(web, list);
        Assert.Contains(">Run all sync jobs now</a>", menu);
        // The ampersand arrives encoded because the menu item writes its URL as given.
        Assert.Contains("href=\"/_layouts/rsyncjobcontrol.aspx?listid=" + list.ID + "&amp;weburl=http://localhost/sites/test\"", menu);
        Assert.Equal("", ActionsMenu.Render(web, web.Lists["Sync List Timer Management"]));
    }

    [Fact]
    public void MenuLinkOpensThePageThatSyncsEveryItemOfTheList()
    {
        string[] answer = SPLayoutsHost.Start<PageHost>().FollowMenuLink();
        Assert.Contains("The sync of all items of File Sync Control was started.", answer[0]);
        Assert.Equal(new[] { "Completed", "Completed" }, answer.Skip(1));
    }

    /// <summary>The list page and the layouts page, in the ASP.NET application domain.</summary>
    public class PageHost : SPLayoutsHost
    {
        public string[] FollowMenuLink()
        {
            SPWeb web = Farm.NewWeb();
            SPList list = web.Lists["File Sync Control"];
            Farm.AddItem(web, "First", Farm.Folder("a.txt"), Farm.Folder());
            Farm.AddItem(web, "Second", Farm.Folder("b.txt"), Farm.Folder());

            // HtmlDecode turns &amp; back into & so Get can split the path from the query.
            string link = Regex.Match(ActionsMenu.Render(web, list), "href=\"([^\"]*)\"").Groups[1].Value;
            string page = Get(HttpUtility.HtmlDecode(link));
            // The page's HTML comes first, then the SyncStatus of each item of the list.
            return new[] { page }.Concat(list.Items.Select(i => (string)i["SyncStatus"])).ToArray();
        }
    }
}
