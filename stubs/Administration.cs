// Stand-in for SharePoint's administration object model (Microsoft.SharePoint.Administration): one in-memory
// farm with one web application, its timer jobs and its diagnostics log, with only what SharePointRsync and
// its example call. The host sets SPFarm.Local and adds sites; the timer's run of a job is RunNow().
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        /// <summary>The farm of this process, set by the host.</summary>
        public static SPFarm Local { get; set; }
        internal readonly List<SPSite> Sites = new List<SPSite>();
        internal readonly List<SPJobDefinition> Jobs = new List<SPJobDefinition>();
        internal SPWebApplication WebApplication { get; } = new SPWebApplication();

        /// <summary>Host: a new site at the given URL, with its one web.</summary>
        public SPSite AddSite(string url, string title)
        {
            var site = new SPSite(url, title);
            Sites.Add(site);
            return site;
        }
    }

    public class SPService
    {
        /// <summary>The farm's jobs made under this service.</summary>
        public IEnumerable<SPJobDefinition> JobDefinitions => SPFarm.Local.Jobs.Where(j => j.service == this).ToList();
    }

    public class SPWebApplication : SPService { }

    [AttributeUsage(AttributeTargets.Field)]
    public class PersistedAttribute : Attribute { }

    public class SPJobState { }

    public class SPJobDefinition
    {
        internal readonly SPService service;
        public SPJobDefinition() { }
        public SPJobDefinition(string name, SPService service) { Name = name; this.service = service; }

        public string Name { get; set; }
        public string Title { get; set; }
        public SPSchedule Schedule { get; set; }
        public DateTime LastRunTime { get; private set; }
        public virtual void Execute(SPJobState jobState) { }
        public void Update() { if (!SPFarm.Local.Jobs.Contains(this)) SPFarm.Local.Jobs.Add(this); }
        public void Update(bool ensure) => Update();
        public void Delete() => SPFarm.Local.Jobs.Remove(this);

        /// <summary>The timer runs the job at once, as the system account, and records when.</summary>
        public void RunNow()
        {
            LastRunTime = DateTime.Now;
            SPSecurity.RunWithElevatedPrivileges(() => Execute(new SPJobState()));
        }
    }

    public class SPFirstAvailableServiceJobDefinition : SPJobDefinition
    {
        public SPFirstAvailableServiceJobDefinition() { }
        public SPFirstAvailableServiceJobDefinition(string name, SPService service) : base(name, service) { }
    }

    public abstract class SPSchedule { }

    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour, EndHour;
        public override string ToString() => $"daily, between {BeginHour:00}:00 and {EndHour:00}:00";
    }

    public class SPHourlySchedule : SPSchedule
    {
        public int BeginMinute, EndMinute;
        public override string ToString() => $"hourly, at minute {BeginMinute}";
    }

    public class SPOneTimeSchedule : SPSchedule
    {
        public SPOneTimeSchedule(DateTime time) { }
    }

    public enum TraceSeverity { Unexpected }
    public enum EventSeverity { Error }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string categoryName, TraceSeverity traceSeverity, EventSeverity eventSeverity) { Name = categoryName; }
        public string Name { get; }
    }

    public class SPDiagnosticsService
    {
        public static SPDiagnosticsService Local { get; } = new SPDiagnosticsService();

        /// <summary>The trace log is standard error.</summary>
        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data) =>
            Console.Error.WriteLine(category.Name + ": " + output);
    }
}
