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
        // The data goes to a temporary file because Crm.exe takes a file path and loads it with
        // XElement.Load.
        string data = Path.GetTempFileName();
        File.WriteAllText(data, ActivitySummaryTests.Data);
        // The arguments follow Crm's Main, with the server address first and the data file second;
        // standard output is redirected so the next line can wait on it.
        crm = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Crm.exe") + " " + Server + " " + data) { UseShellExecute = false, RedirectStandardOutput = true });
        crm.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        // Killing is the only way this process ends, since Crm's Main sleeps forever after opening
        // the host.
        crm.Kill();
    }
}

// What the Activity Summary does, run as the plug-in stand-in runs it, against the CRM stand-in with this data.
public class ActivitySummaryTests : IClassFixture<CrmStandIn>
{
    /// <summary>
    /// Account is the target of the five activities the summary tests expect, and Opportunity is
    /// the target only of the task named Quote.
    /// </summary>
    const string Account = "a0000000-0000-0000-0000-000000000001", Opportunity = "b0000000-0000-0000-0000-000000000001";
    /// <summary>
    /// BrokenAccount is regarded only by a task without an owner, and BigLead by 101 tasks, one
    /// more than the 100 rows a first page shows.
    /// </summary>
    const string BrokenAccount = "a0000000-0000-0000-0000-000000000002", BigLead = "b0000000-0000-0000-0000-000000000002";
    const string Owner = "<ownerid type='systemuser' id='d0000000-0000-0000-0000-000000000001'>Petr</ownerid>";
    const string Contact = "<party type='contact' id='c0000000-0000-0000-0000-000000000001'>Jana</party>";
    static string Regarding(string type, string id, string name) { return "<regardingobjectid type='" + type + "' id='" + id + "'>" + name + "</regardingobjectid>"; }

    /// <summary>
    /// Metadata lists account, which is not an activity, and campaignactivity. It pairs the seven
    /// standard activity types with codes by index, from serviceappointment 4214 to appointment
    /// 4201, and adds two custom activities, of which only new_visit has an icon. Account's
    /// activities differ in state, party lists and attachments; the phone call regards the contact
    /// and reaches the account only through its to list. The attachment and annotation records
    /// point at the email and the visit through objectid. The 101 BigLead tasks take Guids from i
    /// and modifiedon values one minute apart, so Task 101 is the newest.
    /// </summary>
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
        + string.Concat(Enumerable.Range(1, 101).Select(i => "<task id='" + new Guid(i, 0, 0, new byte[8]) + "'><subject>Task " + i + "</subject><statecode option='0'/>" + Owner + Regarding("lead", BigLead, "Big") + "<modifiedon date='" + new DateTime(2026, 1, 1).AddMinutes(i).ToString("s") + "Z'/></task>"))
        + "</crm>";

    readonly string server;
    /// <summary>
    /// Each test gets a fresh writer because xUnit builds a new instance per test; Console.SetOut
    /// is process-wide, so the MessageBox and HtmlPage lines the tests look for are collected here.
    /// </summary>
    readonly StringWriter output = new StringWriter();

    public ActivitySummaryTests(CrmStandIn crm)
    {
        server = crm.Server;
        Console.SetOut(output);
    }

    internal static int FreePort()
    {
        // Binding port 0 makes the system assign an unused port, which is read back from
        // LocalEndpoint before the listener stops.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string Params(string id, string typename, int type)
    {
        // For Account, "account" and 1 this gives "id={" + Account + "},typename=account,type=1",
        // the form CRM passes in initParams.
        return "id={" + id + "},typename=" + typename + ",type=" + type;
    }

    string Start(string initParams)
    {
        // The page sits under the server's WebResources folder. The tests expect the application
        // to build its service address, custom icon paths and navigation links from the server
        // part of this address.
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
        // Only TextBlockSubject lines indented by exactly twelve spaces count, which is depth six
        // in Plugin.Screen, so a subject shown at any other depth is left out.
        return Regex.Matches(screen, "^ {12}TextBlock TextBlockSubject \"(.*)\"", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
    }

    static string Row(string screen, int row)
    {
        // Piece 0 of the split is everything before the first row marker, hence row + 1. Each
        // piece runs to the next marker, so it holds the row's nested lines, and the last piece
        // also holds everything after that row.
        return Regex.Split(screen, @"\[row \d+\] ")[row + 1];
    }

    static string Preview(string screen, string name)
    {
        // RightToLeft takes the last match on the screen; when nothing matches, the failed group
        // gives an empty string, which the refresh test relies on.
        return Regex.Match(screen, "TextBlock " + name + " \"([^\"]*)\"", RegexOptions.RightToLeft).Groups[1].Value;
    }

    [Fact]
    public void StartWithoutIdLeavesRefreshDisabledAndRequestsNothing()
    {
        // With no id parameter there is no record to summarize.
        string screen = Start("typename=account,type=1");

        Assert.Contains("HyperlinkButtonRefresh disabled", screen);
        Assert.Contains("busy=False", screen);
        // The absence of a second hyperlink button means neither the type buttons nor Load more
        // are shown, leaving only button 0, the refresh button.
        Assert.DoesNotContain("[button 1]", screen);
    }

    [Fact]
    public void UnreachableServerGivesMessageNamingServerUrl()
    {
        // The port has just been released, so nothing answers there.
        string unreachable = "http://127.0.0.1:" + FreePort();
        Plugin.Start("OBDEZA.CRM.Summary", unreachable + "/WebResources/new_/summary.html", "id={" + Account + "},typename=account,type=1");

        // Carriage returns are removed so the expected line break matches on any platform.
        Assert.Contains("MessageBox.Show: Activity Summary extension cannot connect to crm server. Make sure you connect to CRM with following url: " + unreachable + "\n", output.ToString().Replace("\r", ""));
    }

    [Fact]
    public void TypeButtonsShowActivityTypesByCode()
    {
        // Ten spaces of indent is depth five, and the two spaces after Image come from the images'
        // empty Name.
        string[] sources = Regex.Matches(Start(Params(Account, "account", 1)), "^ {10}Image  source=(\\S+)", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        // The expected order is the standard types by ascending code, then new_visit's own icon
        // resolved under the server's WebResources, then the generic custom icon for new_survey,
        // which has none; account and campaignactivity give no button.
        Assert.Equal(new[] { "4201", "4202", "4204", "4207", "4210", "4212", "4214" }.Select(code => "/OBDEZA.CRM.Summary;component/imgs/ico_16_" + code + ".png")
            .Concat(new[] { server + "/WebResources/new_/visit.png", "/OBDEZA.CRM.Summary;component/imgs/ico_16_CustomActivity.png" }), sources);
    }

    [Fact]
    public void AccountActivitiesComeThroughRollupNewestFirst()
    {
        Assert.Equal(new[] { "Meeting", "Visit", "Offer", "Call", "Contract" }, Subjects(Start(Params(Account, "account", 1))));
    }

    [Fact]
    public void OpportunityActivitiesAreThoseRegardingIt()
    {
        // The task is the only record that regards the opportunity.
        Assert.Equal(new[] { "Quote" }, Subjects(Start(Params(Opportunity, "opportunity", 3))));

        // Button 0 is refresh and button 1 is the first type button (4201), so button 2 is email,
        // code 4202.
        Act("click button 2");
        // Unlike the account case, this link carries no partyid or partytype, and pType is 3,
        // taken from the type in initParams.
        Assert.Contains("/main.aspx?etc=4202&extraqs=%3fcontactInfo%3d%26etc%3d4202%26pId%3d%257b" + Opportunity + "%257d%26pType%3d3%26pagemode%3diframe&pagetype=entityrecord _blank", output.ToString());
    }

    [Fact]
    public void RowsShowIconDateOwnerStatusPartiesAndAttachments()
    {
        string screen = Start(Params(Account, "account", 1));
        // The expected text is built in local time, since that is the form the row is asserted to
        // show.
        DateTime offerSent = new DateTime(2026, 11, 20, 9, 30, 0, DateTimeKind.Utc).ToLocalTime();

        // Row 2 is the email Offer, the third newest activity.
        Assert.Contains("ico_16_4202.png", Row(screen, 2));
        Assert.Contains("TextBlockDate \"" + offerSent.ToShortDateString() + " " + offerSent.ToShortTimeString() + "\"", Row(screen, 2));
        // These names come from the email's party lists and its regarding reference; the
        // address-only party appears as its addressused text.
        Assert.Contains("TextBlockOwner \"Petr, Jana, office@contoso.example, Contoso\"", Row(screen, 2));
        // The email has statecode 1, while the letter in row 4 has statecode 2 and shows the
        // canceled icon.
        Assert.Contains("ImageStatus source=/OBDEZA.CRM.Summary;component/imgs/icon_done.png", Row(screen, 2));
        // Row 2 has no collapsed element, so the email's attachment image is shown; an
        // activitymimeattachment points at this email.
        Assert.DoesNotContain("collapsed", Row(screen, 2));
        Assert.Contains("TextBlockOwner \"Petr, Jana, cfo@contoso.example, Contoso\"", Row(screen, 0));
        // The line ends right after the element name, meaning the open appointment's status image
        // has no source.
        Assert.Contains("ImageStatus\n", Row(screen, 0).Replace("\r", ""));
        Assert.Contains(server + "/WebResources/new_/visit.png", Row(screen, 1));
        // The visit's attachment comes from the annotation whose isdocument is true.
        Assert.DoesNotContain("collapsed", Row(screen, 1));
        // The call has no attachment, so its attachment image is collapsed.
        Assert.Contains("ImageAttachment source=/OBDEZA.CRM.Summary;component/imgs/icon_attachment.png collapsed", Row(screen, 3));
        Assert.Contains("icon_canceled.png", Row(screen, 4));
        Assert.Contains("TextBlockOwner \"Petr, Contoso\"", Row(screen, 4));
    }

    [Fact]
    public void SelectedRowIsPreviewedWithEmailHtmlStripped()
    {
        Start(Params(Account, "account", 1));
        // Selecting row 2, the email, fills the preview with that email's fields.
        string screen = Act("select row 2");

        Assert.Equal("Offer", Preview(screen, "TextBlockSubject"));
        Assert.Equal("Petr", Preview(screen, "TextBlockFrom"));
        Assert.Equal("Jana, office@contoso.example, Contoso", Preview(screen, "TextBlockTo"));
        // The XML unescapes the description once, and the preview then drops the head and the
        // tags. Paragraphs become separate lines and the remaining &amp; becomes &.
        Assert.Equal("Dear Jana,\r\noffer & prices", Preview(screen, "TextBlockDescription"));
    }

    [Fact]
    public void LoadMoreAppendsTheNextPage()
    {
        string screen = Start(Params(BigLead, "lead", 4));
        // Although there are 101 tasks, the first page shows only 100.
        Assert.Equal(100, Subjects(screen).Length);
        // Row 100 is the Load more button; buttons 0 to 9 are refresh and the nine type buttons,
        // so it is button 10.
        Assert.Contains("[row 100] [button 10] HyperlinkButton  \"Load more...\"", screen);

        screen = Act("click button 10");
        // The second page adds the one remaining task, and Distinct shows that no row is repeated.
        Assert.Equal(101, Subjects(screen).Distinct().Count());
        // Task 1 has the earliest modifiedon, so it comes last in newest-first order.
        Assert.Equal("Task 1", Subjects(screen).Last());
        Assert.DoesNotContain("Load more...", screen);
    }

    [Fact]
    public void RefreshClearsPreviewAndLoadsFirstPageAgain()
    {
        Start(Params(Account, "account", 1));
        Act("select row 2");
        // Button 0 is refresh.
        string screen = Act("click button 0");

        // The empty result means no preview subject line is left on the screen.
        Assert.Equal("", Preview(screen, "TextBlockSubject"));
        Assert.Equal(new[] { "Meeting", "Visit", "Offer", "Call", "Contract" }, Subjects(screen));
    }

    [Fact]
    public void TypeButtonOpensNewActivityWithTheRecordAsParty()
    {
        Start(Params(Account, "account", 1));
        // Button 2 is the email type button.
        Act("click button 2");

        // For an account, the new email also gets the account itself as a party, through partyid
        // and partytype 1.
        Assert.Contains("HtmlPage.Window.Navigate: " + server + "/main.aspx?etc=4202&extraqs=%3fcontactInfo%3d%26etc%3d4202%26pId%3d%257b" + Account + "%257d%26pType%3d1%26pagemode%3diframe%26partyid%3d%257b" + Account + "%257d%26partytype%3d1&pagetype=entityrecord _blank", output.ToString());
    }

    [Fact]
    public void DoubleClickOpensTheActivity()
    {
        Start(Params(Account, "account", 1));
        // Row 2 is the email, and the double click reaches the row's content as two mouse presses.
        Act("double click row 2");

        // The activity opens by its logical name and id, with _blank as the target.
        Assert.Contains("HtmlPage.Window.Navigate: " + server + "/main.aspx?etn=email&pagetype=entityrecord&id=e0000000-0000-0000-0000-000000000001 _blank", output.ToString());
    }

    [Fact]
    public void UnhandledExceptionReachesMessageBoxAndPage()
    {
        // The only activity of this account is the task without ownerid, and the application fails
        // on it with a null reference.
        Start(Params(BrokenAccount, "account", 1));

        Assert.Contains("MessageBox.Show: Exception: Object reference not set", output.ToString());
        // The same error also reaches the page as a JavaScript Error thrown through
        // HtmlPage.Window.Eval.
        Assert.Contains("HtmlPage.Window.Eval: throw new Error(\"Unhandled Error in Silverlight Application Object reference not set", output.ToString());
    }
}
