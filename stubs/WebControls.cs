// Stand-in for SharePoint's web front end (Microsoft.SharePoint.WebControls): a menu entry control, the list
// page's Actions menu built from the registered CustomAction controls, and /_layouts pages served in-process
// by Mono's ASP.NET from the application folder. Only what SharePointRsync and its example call.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>One menu entry, rendered as a link; its URL is written as given, HTML-encoded already.</summary>
    public class MenuItemTemplate : Control
    {
        public string Text { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string ClientOnClickNavigateUrl { get; set; }

        protected override void Render(HtmlTextWriter writer) =>
            writer.Write("<a href=\"{0}\" title=\"{1}\"><img src=\"{2}\" />{3}</a>", ClientOnClickNavigateUrl, HttpUtility.HtmlAttributeEncode(Description), ImageUrl, HttpUtility.HtmlEncode(Text));
    }

    /// <summary>The host's Actions menu of a list page.</summary>
    public static class ActionsMenu
    {
        public static string Render(SPWeb web, SPList list)
        {
            SPContext.Current = new SPContext { Web = web, List = list };
            var html = new StringWriter();
            foreach (string type in web.MenuControls)
            {
                var control = (Control)Activator.CreateInstance(Type.GetType(type, true));
                typeof(Control).GetMethod("EnsureChildControls", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, null);
                control.RenderControl(new HtmlTextWriter(html));
            }
            return html.ToString();
        }
    }

    /// <summary>The host's web server, in an ASP.NET application domain of its own; the farm lives there.</summary>
    public class SPLayoutsHost : MarshalByRefObject
    {
        /// <summary>Deploys the application's assemblies to its bin folder, as ASP.NET loads them from there.</summary>
        public static T Start<T>() where T : SPLayoutsHost
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            foreach (string file in Directory.GetFiles(root, "*.dll").Concat(Directory.GetFiles(root, "*.exe")))
                File.Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)), true);
            return (T)ApplicationHost.CreateApplicationHost(typeof(T), "/", root);
        }

        /// <summary>Serves one request for a page, such as "/_layouts/page.aspx?id=1", and answers its HTML.</summary>
        public string Get(string url)
        {
            string[] parts = url.TrimStart('/').Split(new[] { '?' }, 2);
            var page = new StringWriter();
            HttpRuntime.ProcessRequest(new Request(parts[0], parts.Length > 1 ? parts[1] : "", page));
            return page.ToString();
        }

        public override object InitializeLifetimeService() => null;

        private class Request : SimpleWorkerRequest
        {
            private readonly string page;
            public Request(string page, string query, TextWriter output) : base(page, query, output) { this.page = page; }
            public override string GetFilePath() => "/" + page;
            public override string GetPathInfo() => "";
        }
    }
}
