using System.Text.Json;
using FendaNo.Model;
using Xunit;

namespace FendaNo.Tests;

public class SubscriptionReplyTests
{
    [Fact]
    public void NullNumbersInASubscriptionReplyReadAsZero()
    {
        // Null numbers must read as 0 instead of failing deserialization.
        var info = JsonSerializer.Deserialize<SubscriptionPlanInfo>(
            "{\"SubscriptionType\":\"Free\",\"MinuteFree\":null,\"FreeSecond\":90,\"UtilizeSecond\":null,\"PlanMinute\":null}");

        Assert.Equal(0, info.MinuteFree);
        Assert.Equal(0d, info.UtilizeSecond);
        Assert.Equal(2, info.PlanMinute);
    }
}
