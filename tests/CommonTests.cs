/*
 * Checks Client.Post against a FakeServer with and without gzip and headers, and that a second
 * IsAlreadyRunning call on one mutex name reports a running instance.
 */
using System.Collections.Generic;
using System.Threading;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Common.HTTP;
using Xunit;

public class CommonTests
{
    [Fact]
    public void PostSendsTheFormAndHeadersAndReadsAGzipAnswer()
    {
        using (FakeServer server = new FakeServer())
        {
            Dictionary<string, string> data = new Dictionary<string, string> { { "a b", "x&y" }, { "k", "v" } };
            Assert.Equal("ok", Client.Post(server.Url + "/zipped", data, new Dictionary<string, string> { { "X-Token", "t1" } }, true));
            Assert.Equal("ok", Client.Post(server.Url + "/plain", data, null, false));
            // The space and the ampersand arrive escaped as %20 and %26.
            Assert.True(server.HasPost("/zipped a%20b=x%26y&k=v"));
            Assert.True(server.HasPost("X-Token: t1"));
        }
    }

    [Fact]
    public void IsAlreadyRunningIsTrueOnTheSecondCall()
    {
        Mutex first, second;
        Assert.False(Utils.IsAlreadyRunning("BrilaLixTestLock", out first));
        // The first call still holds the mutex, so the same name now exists.
        Assert.True(Utils.IsAlreadyRunning("BrilaLixTestLock", out second));
    }
}
