/*
 * Drives a Scheduler subclass through one service lifetime against a ProxySite fixture. The steps
 * are start, device registration on both hubs, a weight request, a template download and a print
 * request, a dropped scale reconnecting, one hourly cleanup pass, and stop. The nested Service
 * exposes the protected OnStart and OnStop, and reaches the non-public timer handler and proxy
 * field by reflection, so the test can call them in the order the host would. Every file the test
 * creates carries a tick-based id, and the finally block stops the service and deletes those files
 * even when an assertion fails midway.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CylaLia.LabelPrintingProxy.API.Managers.File_Manager;
using CylaLia.LabelPrintingProxy.WinService;
using CylaLia.WeightService.ProxyClient;
using CylaLia.WeightService.ProxyClientService;
using Xunit;

namespace CylaLia.Tests
{
    /// <summary>
    /// Scheduler.OnStart, OnStop and hourly timer as mono-service runs them. The only test that may
    /// call OnStart: the label request loop is a process-wide singleton whose thread starts once.
    /// </summary>
    [Collection("CurrentDirectory")]
    public class SchedulerTests
    {
        /// <summary>
        /// Test-only subclass whose wrappers reach members that Scheduler keeps protected or
        /// non-public.
        /// </summary>
        private sealed class Service : Scheduler
        {
            public void Start() => OnStart(new string[0]);
            public void Halt() => OnStop();
            /// <summary>
            /// Calls the non-public timer_Elapsed instance method at once, with a null sender and
            /// null event arguments, instead of waiting for the timer; if that method is renamed,
            /// GetMethod returns null and this line throws.
            /// </summary>
            public void Hourly() => typeof(Scheduler).GetMethod("timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null, null });
            /// <summary>
            /// Reads the non-public proxy field so the finally block can shut the client down; it
            /// stays null if OnStart never assigned it.
            /// </summary>
            public ProxyClient Proxy => (ProxyClient)typeof(Scheduler).GetField("proxy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        [Fact]
        public void ServiceConnectsScalesAndHubsPrintsKeepsScalesReadingCleansUpAndStops()
        {
            // Ticks make the id differ between runs; the IN cleanup below deletes files by the id_
            // prefix.
            var id = "sc" + DateTime.Now.Ticks;
            var template = id + ".rpt";
            // OUT file expected once the print request is handled, named from the request id and
            // the template file name.
            var done = Path.Combine(RequestManager.ConfDirectoryPathOUT, $"{id}_{template}_1_Run.da1");
            // Extra OUT file that the hourly pass is expected to delete because of its age.
            var old = Path.Combine(RequestManager.ConfDirectoryPathOUT, id + "_old_Run.da1");
            using (var site = new ProxySite())
            using (var service = new Service())
            {
                var g = site.Gateway;
                bool stopped = false;
                try
                {
                    site.WriteConfig();
                    // OnStart is bounded to 60 seconds, so a hang fails the test instead of
                    // blocking the run.
                    Assert.True(ProxySite.Within(service.Start, 60), "OnStart did not end");
                    g.WaitLine("WeightHub.RegisterDevices", 0, "\"Name\":\"ICS429\"");
                    g.WaitLine("LabelHub.RegisterDevices", 0, "\"ID\":\"Labels\"");
                    // Later waits pass this mark, so only gateway lines logged after it can match,
                    // not the reply to the first weight request.
                    int mark = g.Mark;
                    g.Control("WeightHub", "GetWeight", "[\"4\"]");
                    g.WaitLine("WeightHub.SendStableWeight [\"4\",", mark, "\"NetWeight\":13,");

                    File.WriteAllText(Path.Combine(g.Files, template), "LAYOUT " + id);
                    g.Control("LabelHub", "notificatificationOfTemplateChanges", $"[[\"{g.Url}\",\"{template}\"]]");
                    // The template must reach the reports directory before the print request,
                    // which names it.
                    Assert.True(ProxySite.WaitFor(() => File.Exists(Path.Combine(RequestManager.ConfDirectoryReports, template))), "template not downloaded");
                    var run = $"<RunParameters><RequestId>{id}</RequestId><TemplateCode>{template}</TemplateCode><PrinterCode>Labels</PrinterCode><NoOfCopies>1</NoOfCopies></RunParameters>";
                    g.Control("LabelHub", "print", $"[\"Labels\",[\"Item=Bolt\",\"Weight=10.5\"],[\"{run}\"]]");
                    Assert.True(ProxySite.WaitFor(() => File.Exists(done)), "request not processed");
                    // Single requires exactly one job file in the printer folder; its text must
                    // hold the downloaded layout and both print fields.
                    var job = File.ReadAllText(Directory.GetFiles(Path.Combine(site.Dir, "crystal", "LabelPrinter")).Single());
                    Assert.Contains("LAYOUT " + id, job);
                    Assert.Contains("Item=Bolt", job);
                    Assert.Contains("Weight=10.5", job);
                    // Polled, because removal of the request from IN can lag behind the OUT file.
                    Assert.True(ProxySite.WaitFor(() => Directory.GetFiles(RequestManager.ConfDirectoryPathIN, id + "_*").Length == 0), "request left in IN");

                    // A dropped scale is reconnected by the checking thread.
                    int connections = site.Scale.Connections;
                    site.Scale.Drop();
                    // Allows up to 30 seconds for the checking thread to open a new connection;
                    // the count only rises on a fresh connect.
                    Assert.True(ProxySite.WaitFor(() => site.Scale.Connections > connections, 30), "dropped scale not reconnected");
                    mark = g.Mark;
                    g.Control("WeightHub", "GetWeight", "[\"4\"]");
                    g.WaitLine("WeightHub.SendStableWeight [\"4\",", mark, "\"NetWeight\":13,");

                    File.WriteAllText(old, "x");
                    // old is aged 8 days and done 6 days, so one hourly pass must delete the first
                    // and keep the second; this places the cutoff between 6 and 8 days.
                    File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
                    File.SetLastWriteTime(done, DateTime.Now.AddDays(-6));
                    service.Hourly();
                    Assert.False(File.Exists(old));
                    Assert.True(File.Exists(done));

                    // Recording the result keeps the finally block from calling OnStop a second
                    // time.
                    stopped = ProxySite.Within(service.Halt, 30);
                    Assert.True(stopped, "OnStop did not end");
                    Assert.Equal(State.Stopped, LabelServiceExecution.GetInstance().CurrentState);
                    Assert.True(ProxySite.WaitFor(() => site.Scale.Open == 0, 10), "scale still connected");
                    // The checking thread is gone: nothing connects the scale again.
                    Assert.False(ProxySite.WaitFor(() => site.Scale.Open > 0, 7), "scale reconnected after OnStop");
                }
                finally
                {
                    if (!stopped) ProxySite.Within(service.Halt, 30);
                    // Shutdown runs even after a failed assertion, so the proxy client does not
                    // outlive the test.
                    if (service.Proxy != null) ProxySite.Shutdown(service.Proxy);
                    foreach (var f in Directory.GetFiles(RequestManager.ConfDirectoryPathIN, id + "_*")) File.Delete(f);
                    File.Delete(done);
                    File.Delete(old);
                    File.Delete(Path.Combine(RequestManager.ConfDirectoryReports, template));
                }
            }
        }
    }
}
