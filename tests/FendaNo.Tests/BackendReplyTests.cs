using System.Text.Json;
using FendaNo.Model;
using Xunit;

namespace FendaNo.Tests;

// Replies read the way APIHelper.PostApiDataAsync reads them, then parsed the way frmLogin
// parses the sign-up's Data.
public class BackendReplyTests
{
    [Fact]
    public void SignUpReplyCarriesTheSession()
    {
        var reply = JsonSerializer.Deserialize<ResponseModel>(
            "{\"StatusCode\":200,\"Message\":\"Success\",\"Result\":\"OK\"," +
            "\"Data\":{\"UserId\":42,\"FirstName\":\"Ann\",\"ServerToken\":\"jwt\",\"RefreshToken\":\"rt\"}}");

        Assert.Equal(200, reply.StatusCode);
        Assert.Equal("OK", reply.Result);
        var login = JsonSerializer.Deserialize<LoginViewModel>(reply.Data.ToString());
        Assert.Equal(42, login.UserId);
        Assert.Equal("jwt", login.ServerToken);
        Assert.Equal("rt", login.RefreshToken);
    }
}
