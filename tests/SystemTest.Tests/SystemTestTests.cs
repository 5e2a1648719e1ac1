/*
 * Runs the helper's three checks against a local stub web server that serves pages from a
 * temporary folder, both directly and as the process-wide default proxy. The static constructor
 * points the default proxy and the PtsAddress setting at that server once. The instance
 * constructor clears every served host before each test and resets the LAC address, so each test
 * writes only the pages it needs. Run starts one check and waits for its completion callback.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Leap.Timesheet.SystemTest;
using Xunit;

// One class, so that the tests touching the process-wide settings never run in parallel.
public class SystemTestTests
{
    /// <summary>
    /// The second site is only a folder name here: the proxy sends its requests to the stub, which
    /// serves them from that folder.
    /// </summary>
    private const string Vendor = "www.vendor-site.example", Second = "www.google.com";
    private static readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    private static readonly int Port = FreePort();
    /// <summary>
    /// Static initializers run in text order, so Folder and Port are set before the server is
    /// built.
    /// </summary>
    private static readonly StubWebServer Server = new StubWebServer(Folder, Port);
    private static readonly string Root = "http://127.0.0.1:" + Port + "/";

    static SystemTestTests()
    {
        // Every WebRequest without its own proxy now reaches the stub, which picks the folder by
        // the requested host name.
        WebRequest.DefaultWebProxy = new WebProxy(Root);
        // The test host's own configuration file is the one that ConfigurationManager reads.
        Configuration Config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        // Removing first leaves the key holding only this address.
        Config.AppSettings.Settings.Remove("PtsAddress");
        Config.AppSettings.Settings.Add("PtsAddress", Root + "pts.xml");
        Config.Save();
        // Without this refresh, reads of appSettings would return the cached values rather than
        // the saved file.
        ConfigurationManager.RefreshSection("appSettings");
    }

    public SystemTestTests()
    {
        // xUnit builds a new instance for each test, so leftover pages never carry over from one
        // test to the next.
        foreach (string Host in Directory.GetDirectories(Folder))
            Directory.Delete(Host, true);
        // Restores the address that LacAsksForTheWsdl overwrites.
        SystemTestHelper.LACServerIP = Root + "4DSOAP/";
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose an unused port.
        TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        int Free = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();
        return Free;
    }

    private static void Page(string Host, string Path, string Body)
    {
        // Mirrors the stub's FOLDER/host/path layout.
        string File = System.IO.Path.Combine(Folder, Host, Path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File));
        System.IO.File.WriteAllText(File, Body);
    }

    // Starts the helper's test with this id as a caller does and waits for its report.
    private static SystemTest Run(int Id)
    {
        // Single throws if no test, or more than one test, has this id.
        SystemTest Test = new SystemTestHelper().ListOfTest.Single(t => t.TestId == Id);
        using ManualResetEventSlim Reported = new ManualResetEventSlim();
        Test.NotifyCompletion = delegate { Reported.Set(); };
        Test.Start();
        // The bound makes a check that never reports fail the test instead of hanging it.
        Assert.True(Reported.Wait(TimeSpan.FromSeconds(30)));
        return Test;
    }

    [Fact]
    public void SuiteReportsEachTestOnceAfterExecute()
    {
        Page(Vendor, "index.html", "<html/>");
        Page("127.0.0.1", "pts.xml", "<pts/>");
        Page("127.0.0.1", "4DWSDL/index.wsdl", "<definitions/>");
        SystemTestHelper Helper = new SystemTestHelper();
        Assert.Equal(new[] { 1, 2, 3 }, Helper.ListOfTest.Select(t => t.TestId));

        // A stamp taken when the helper was constructed would fall before Started, so the last
        // assertion shows start times are set by Start.
        Thread.Sleep(50);
        DateTime Started = DateTime.Now;
        int Reports = 0;
        using CountdownEvent Reported = new CountdownEvent(3);
        foreach (SystemTest Test in Helper.ListOfTest)
        {
            Test.NotifyCompletion = delegate (SystemTest Result)
            {
                if (Result.TestResult == TestResult.OK && Result.TestStopTime >= Result.TestStartTime)
                    Interlocked.Increment(ref Reports);
                Reported.Signal();
            };
            Test.Start();
        }
        Assert.True(Reported.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(3, Reports);
        Assert.All(Helper.ListOfTest, t => Assert.True(t.TestStartTime >= Started));
    }

    [Theory]
    [InlineData("<html/>", null, TestResult.OK, "")]
    [InlineData(null, "<html/>", TestResult.OK, "")]
    [InlineData("", null, TestResult.Failed, "The remote server returned an error: (404) Not Found.")]
    [InlineData(null, "", TestResult.Failed, "No Html Document returned.")]
    public void InternetTriesTheSecondSiteOnlyWhenTheFirstFails(string VendorPage, string SecondPage, TestResult Expected, string Message)
    {
        // Null means no page (404), and "" means an empty page. In the last two rows the second
        // site also fails, and the reported message comes from that second attempt.
        if (VendorPage != null) Page(Vendor, "index.html", VendorPage);
        if (SecondPage != null) Page(Second, "index.html", SecondPage);
        SystemTest Test = Run(1);
        Assert.Equal(Expected, Test.TestResult);
        Assert.Equal(Message, Test.ErrorMessage);
    }

    [Theory]
    [InlineData("<pts/>", TestResult.OK)]
    [InlineData("not xml", TestResult.Failed)]
    public void PtsNeedsWellFormedXml(string Body, TestResult Expected)
    {
        Page("127.0.0.1", "pts.xml", Body);
        SystemTest Test = Run(3);
        Assert.Equal(Expected, Test.TestResult);
        Assert.Equal(Expected == TestResult.Failed, Test.ErrorMessage != string.Empty);
    }

    [Theory]
    [InlineData("4DSOAP/", TestResult.OK)]
    [InlineData(null, TestResult.Failed)]
    public void LacAsksForTheWsdl(string Path, TestResult Expected)
    {
        Page("127.0.0.1", "4DWSDL/index.wsdl", "<definitions/>");
        // Only 4DWSDL/index.wsdl exists, so the OK row needs the check to reach it from the
        // 4DSOAP/ address.
        SystemTestHelper.LACServerIP = Path == null ? string.Empty : Root + Path;
        SystemTest Test = Run(2);
        Assert.Equal(Expected, Test.TestResult);
        Assert.Equal(Expected == TestResult.Failed, Test.ErrorMessage != string.Empty);
    }
}
