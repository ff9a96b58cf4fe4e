using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows;
using Xunit;

// The CRM stand-in with the tests' data, in a process of its own as the start runs it.
public class CrmStandIn : IDisposable
{
    public readonly string Server = "http://127.0.0.1:" + ActivitySummaryTests.FreePort();
    readonly Process crm;

    public CrmStandIn()
    {
        string data = Path.GetTempFileName();
        File.WriteAllText(data, ActivitySummaryTests.Data);
        crm = Process.Start(new ProcessStartInfo("mono", AppDomain.CurrentDomain.BaseDirectory + "Crm.exe " + Server + " " + data) { UseShellExecute = false, RedirectStandardOutput = true });
        crm.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        crm.Kill();
    }
}

// Each job of the Activity Summary, run as the plug-in stand-in runs it, against the CRM stand-in with this data.
public class ActivitySummaryTests : IClassFixture<CrmStandIn>
{
    const string Account = "a0000000-0000-0000-0000-000000000001", Opportunity = "b0000000-0000-0000-0000-000000000001";
    const string BrokenAccount = "a0000000-0000-0000-0000-000000000002", BigOpportunity = "b0000000-0000-0000-0000-000000000002";
    const string Owner = "<ownerid type='systemuser' id='d0000000-0000-0000-0000-000000000001'>Petr</ownerid>";
    const string Contact = "<party type='contact' id='c0000000-0000-0000-0000-000000000001'>Jana</party>";
    static string Regarding(string type, string id, string name) { return "<regardingobjectid type='" + type + "' id='" + id + "'>" + name + "</regardingobjectid>"; }

    internal static readonly string Data = "<crm>"
        + "<metadata name='account' code='1' activity='false' custom='false'/><metadata name='campaignactivity' code='4402' activity='true' custom='false'/>"
        + string.Concat(new[] { 4214, 4212, 4210, 4207, 4204, 4202, 4201 }.Select((code, i) => "<metadata name='" + "serviceappointment task phonecall letter fax email appointment".Split(' ')[i] + "' code='" + code + "' activity='true' custom='false'/>"))
        + "<metadata name='new_visit' code='10001' activity='true' custom='true' icon='new_/visit.png'/><metadata name='new_survey' code='10002' activity='true' custom='true'/>"
        + "<email id='e0000000-0000-0000-0000-000000000001'><subject>Offer</subject><statecode option='1'/>" + Owner + Regarding("account", Account, "Contoso")
        + "<actualend date='2026-11-20T09:30:00Z'/><description>&lt;html&gt;&lt;head&gt;&lt;title&gt;x&lt;/title&gt;&lt;/head&gt;&lt;body&gt;&lt;p&gt;Dear Jana,&lt;/p&gt;&lt;p&gt;offer &amp;amp; prices&lt;/p&gt;&lt;/body&gt;&lt;/html&gt;</description>"
        + "<from><party type='systemuser' id='d0000000-0000-0000-0000-000000000001'>Petr</party></from><to>" + Contact + "<party address='office@contoso.example'/></to></email>"
        + "<activitymimeattachment id='f0000000-0000-0000-0000-000000000001'><objectid type='email' id='e0000000-0000-0000-0000-000000000001'/></activitymimeattachment>"
        + "<appointment id='e0000000-0000-0000-0000-000000000002'><subject>Meeting</subject><statecode option='0'/>" + Owner + Regarding("account", Account, "Contoso")
        + "<scheduledend date='2026-12-15T14:00:00Z'/><requiredattendees>" + Contact + "</requiredattendees><optionalattendees><party address='cfo@contoso.example'/></optionalattendees></appointment>"
        + "<letter id='e0000000-0000-0000-0000-000000000003'><subject>Contract</subject><statecode option='2'/>" + Owner + Regarding("account", Account, "Contoso") + "<createdon date='2026-10-01T08:00:00Z'/></letter>"
        + "<new_visit id='e0000000-0000-0000-0000-000000000004'><subject>Visit</subject><statecode option='0'/>" + Owner + Regarding("account", Account, "Contoso") + "<scheduledend date='2026-12-02T09:00:00Z'/></new_visit>"
        + "<annotation id='f0000000-0000-0000-0000-000000000002'><isdocument bool='true'/><objectid type='new_visit' id='e0000000-0000-0000-0000-000000000004'/></annotation>"
        + "<phonecall id='e0000000-0000-0000-0000-000000000005'><subject>Call</subject><statecode option='1'/>" + Owner + "<regardingobjectid type='contact' id='c0000000-0000-0000-0000-000000000001'>Jana</regardingobjectid>"
        + "<actualend date='2026-11-05T10:15:00Z'/><to><party type='account' id='" + Account + "'>Contoso</party></to></phonecall>"
        + "<task id='e0000000-0000-0000-0000-000000000006'><subject>Quote</subject><statecode option='0'/>" + Owner + Regarding("opportunity", Opportunity, "Renewal") + "<scheduledend date='2026-12-20T12:00:00Z'/></task>"
        + "<task id='e0000000-0000-0000-0000-000000000007'><subject>No owner</subject><statecode option='0'/>" + Regarding("account", BrokenAccount, "Broken") + "</task>"
        + string.Concat(Enumerable.Range(1, 101).Select(i => "<task id='" + new Guid(i, 0, 0, new byte[8]) + "'><subject>Task " + i + "</subject><statecode option='0'/>" + Owner + Regarding("opportunity", BigOpportunity, "Big")
            + "<createdon date='2026-01-01T00:00:00Z'/><modifiedon date='" + new DateTime(2026, 1, 1).AddMinutes(i).ToString("s") + "Z'/></task>"))
        + "</crm>";

    readonly string server;
    readonly StringWriter output = new StringWriter();

    public ActivitySummaryTests(CrmStandIn crm)
    {
        server = crm.Server;
        Console.SetOut(output);
    }

    internal static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    string Start(string initParams)
    {
        Plugin.Start("OBDEZA.CRM.Summary", server + "/WebResources/new_/summary.html", initParams);
        return Plugin.Screen();
    }

    static string Act(string action)
    {
        Plugin.Act(action);
        return Plugin.Screen();
    }

    static string[] Subjects(string screen)
    {
        return Regex.Matches(screen, "^ {12}TextBlock TextBlockSubject \"(.*)\"", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }

    static string Preview(string screen, string name)
    {
        return Regex.Match(screen, "^ {10}TextBlock " + name + " \"([^\"]*)\"", RegexOptions.Multiline).Groups[1].Value;
    }

    [Fact]
    public void StartWithoutIdLeavesRefreshDisabledAndRequestsNothing()
    {
        string screen = Start("typename=account,type=1");

        Assert.Contains("HyperlinkButtonRefresh disabled", screen);
        Assert.Contains("busy=False", screen);
        Assert.DoesNotContain("[button 1]", screen);
    }

    [Fact]
    public void UnreachableServerGivesMessageNamingServerUrl()
    {
        string unreachable = "http://127.0.0.1:" + FreePort();
        Plugin.Start("OBDEZA.CRM.Summary", unreachable + "/WebResources/new_/summary.html", "id={" + Account + "},typename=account,type=1");

        Assert.Contains("MessageBox.Show: Activity Summary extension cannot connect to crm server. Make sure you connect to CRM with following url: " + unreachable + "\n", output.ToString().Replace("\r", ""));
    }
}
