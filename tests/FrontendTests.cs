/*
 * Starts the frontend window once for the test class on its own STA thread, with the Host value
 * and the guest port aimed at a FakeServer that serves the pane contents and one icon. The tests
 * then check what the right pane shows and what clicks send. OnUi runs code on the window's thread
 * through Invoke, and tests read the log only from a length recorded before their own action, so
 * earlier lines don't match.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Frontend;
using CodeTitans.JSon;
using Microsoft.Win32;
using Xunit;
using Console = BrilaLix.renviNo.Frontend.Console;

/// <summary>
/// HD-Frontend's window, started as its Main does, with Host and the guest's port pointing at a FakeServer.
/// </summary>
public class FrontendFixture : IDisposable
{
    public readonly FakeServer Server = new FakeServer();
    /// <summary>
    /// A file URI, so one icon is fetched over HTTP and the other is read from disk.
    /// </summary>
    public readonly string IconFile = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", "icon2.png")).AbsoluteUri;
    public readonly string Contents;

    public FrontendFixture()
    {
        TestEnv.Start();
        Contents = "{\"apps\":[{\"name\":\"Red Game\",\"icon_url\":\"" + Server.Url + "/icon1.png\",\"pkgName\":\"com.example.redgame\"}," +
            "{\"name\":\"Blue Chat\",\"icon_url\":\"" + IconFile + "\",\"pkgName\":\"com.example.bluechat\"}]," +
            "\"ads\":[{\"msg\":\"Try Red Game today\"},{\"msg\":\"Blue Chat: talk free\"}]}";
        Server.Files["/icon1.png"] = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", "icon1.png"));
        Server.Files[Strings.PaneContentsUrl] = Encoding.UTF8.GetBytes(Contents);
        // Set before the window is made, and CloudHost reads the registry on each call, so the
        // pane and stats calls reach this server.
        Registry.LocalMachine.CreateSubKey(Strings.RegBasePath).SetValue("Host", Server.Url);
        // Clicks post to /installapp on this port, as the click test expects.
        VmCmdHandler.s_ServerPort = Server.Port;

        // WinForms needs an STA thread; it runs in the background so it can't keep the test run
        // alive.
        Thread ui = new Thread(() => Application.Run(new Console()));
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        // s_SuggestedAppLbl is checked for null first, because OnUi's Invoke needs the window, and
        // the array must exist before label 1 can be read.
        TestEnv.WaitFor(() => Console.s_SuggestedAppLbl != null && OnUi(() => Console.s_SuggestedAppLbl[1].Visible), "the pane");
    }

    public static T OnUi<T>(Func<T> func)
    {
        return (T)Console.s_Console.Invoke(func);
    }

    public void Dispose()
    {
        OnUi(() => { Console.s_Console.Close(); return 0; });
        Server.Dispose();
    }
}

public class FrontendTests : IClassFixture<FrontendFixture>
{
    readonly FrontendFixture m_Fixture;

    public FrontendTests(FrontendFixture fixture)
    {
        m_Fixture = fixture;
    }

    static void Click(Control control)
    {
        // Calls the protected OnMouseClick by reflection with a left click at 5,5, raising
        // MouseClick handlers without moving the real mouse.
        FrontendFixture.OnUi(() => typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) }));
    }

    static string ShowAndWait(IJSonObject apps, IJSonObject ads)
    {
        long from = TestEnv.LogLength(TestEnv.LogFile);
        PaneNotifications.ShowPane(apps, ads);
        // Null apps log nothing to wait for, so the log is read at once.
        if (apps != null)
            TestEnv.WaitFor(() => TestEnv.ReadLog(TestEnv.LogFile, from).Contains("right pane shown"), "the pane");
        return TestEnv.ReadLog(TestEnv.LogFile, from);
    }

    [Fact]
    public void PaneShowsBothAppsAndAdsAndAClickAsksTheGuestToInstall()
    {
        Assert.Equal(new[] { "Red Game", "Blue Chat", "Try Red Game today", "Blue Chat: talk free" }, FrontendFixture.OnUi(() => new[]
        {
            Console.s_SuggestedAppLbl[0].Text, Console.s_SuggestedAppLbl[1].Text, Console.s_SponsoredMsgLbl[0].Text, Console.s_SponsoredMsgLbl[1].Text
        }));
        Assert.True(FrontendFixture.OnUi(() => Console.s_RightPane.Visible && Console.s_SuggestedAppLbl[0].Parent == Console.s_RightPane &&
            Console.s_SuggestedAppPBox[0].BackgroundImage != null && Console.s_SuggestedAppPBox[1].BackgroundImage != null &&
            Console.s_SuggestedAppPBox[1].Visible && Console.s_SponsoredMsgLbl[1].Visible));

        long from = TestEnv.LogLength(TestEnv.LogFile);
        Click(Console.s_SuggestedAppPBox[0]);
        Click(Console.s_SuggestedAppLbl[1]);
        FakeServer server = m_Fixture.Server;
        // Waited for because at least the stats posts go out from background threads after the
        // click returns.
        TestEnv.WaitFor(() => server.HasPost("/installapp package=com.example.redgame") && server.HasPost("/installapp package=com.example.bluechat") &&
            server.HasPost(Strings.AppStatsUrl + " app_name=Red%20Game&app_pkg=com.example.redgame") &&
            server.HasPost(Strings.AppStatsUrl + " app_name=Blue%20Chat&app_pkg=com.example.bluechat"), "the posts");
        Assert.Contains("GA event SuggestedAppsClicked/Blue Chat/com.example.bluechat", TestEnv.ReadLog(TestEnv.LogFile, from));
    }

    [Fact]
    public void ShowPaneRefusesNullSkipsAFailedIconAndReplacesTheContent()
    {
        // Null contents must not start showing the pane.
        Assert.DoesNotContain("Showing right pane", ShowAndWait(null, null));

        // gone.png is not among the server's files, so the first icon fails.
        IJSonObject json = new JSonReader().ReadAsJSonObject("{\"apps\":[{\"name\":\"Gone\",\"icon_url\":\"" + m_Fixture.Server.Url + "/gone.png\",\"pkgName\":\"p.gone\"}," +
            "{\"name\":\"Green\",\"icon_url\":\"" + m_Fixture.IconFile + "\",\"pkgName\":\"p.green\"}],\"ads\":[{\"msg\":\"New ad\"}]}");
        string log = ShowAndWait(json["apps"], json["ads"]);
        Assert.Contains("Hiding right pane", log);
        Assert.Contains("Failed to download file: " + m_Fixture.Server.Url + "/gone.png", log);
        // The app whose icon failed is hidden, Green takes the second slot, and the new ad takes
        // the first slot.
        Assert.Equal(new object[] { false, "Green", "New ad" }, FrontendFixture.OnUi(() => new object[]
        {
            Console.s_SuggestedAppLbl[0].Visible, Console.s_SuggestedAppLbl[1].Text, Console.s_SponsoredMsgLbl[0].Text
        }));

        // Puts the fixture's contents back, since every test in the class shares this window.
        json = new JSonReader().ReadAsJSonObject(m_Fixture.Contents);
        ShowAndWait(json["apps"], json["ads"]);
    }
}
