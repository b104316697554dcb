using System.Collections.Generic;
using Cam.Downgrade.Ui;
using Xunit;

namespace Cam.Downgrade.Tests
{
    public class AccountTests
    {
        // The panel's calls, in its order: link a code, claim it, read the account and the price,
        // then an export that the account cannot pay for, and sign out.
        [Fact]
        public void SignInShowsAnUnpaidAccountWhoseExportIsRefused()
        {
            ICamApi api = new CamApiStandIn();
            var code = CamApis.NewCode();
            Assert.True(api.StartLink(code, "Revit").Result.Ok);
            Assert.True(api.Claim(code).Result.Ok);
            Assert.True(api.HasToken);
            var me = Account.From(api.Me().Result);
            Assert.Equal(0, me.Credits);
            Assert.False(me.Pro);
            var q = Quote.From(api.Quote(2023).Result);
            Assert.False(q.Enough);
            var job = api.ExportStart(2024, 2023).Result.Str("job_id");
            var done = api.ExportDone(job, new Dictionary<string, long> { ["Walls"] = 4 }, "abc").Result;
            Assert.False(done.Ok);
            Assert.Equal("credits", done.Reason);
            Assert.True(api.SignOut().Result.Ok);
            Assert.Equal("signin", api.Me().Result.Reason);
        }
    }
}
