using FendaNo.Helper;
using Xunit;

namespace FendaNo.Tests;

// The store ucApiHistory lists and the Subscription JSON log view reads (ApiDebugStore).
public class ApiDebugStoreTests
{
    [Fact]
    public void RingKeepsTheNewestTenWhileTheLatestPlanCallPerRouteOutlivesItAndClear()
    {
        ApiDebugStore.Record("backend", "GET", "Subscription/SubscriptionInfo?t=1", 200, true, 10, null, "{\"v\":1}");
        var others = Enumerable.Range(0, 10).Select(i => "Prompt/List?n=" + i).ToList();
        foreach (var url in others)
            ApiDebugStore.Record("backend", "GET", url, 200, true, 5, null, null);

        Assert.Equal(others, ApiDebugStore.GetLogs().Select(l => l.Url).ToList());

        ApiDebugStore.Record("backend", "GET", "Subscription/SubscriptionInfo?t=2", 500, false, 12, null, "{\"v\":2}");
        ApiDebugStore.Record("backend", "POST", "User/Info", 200, true, 8, "{}", null);
        ApiDebugStore.Clear();

        Assert.Empty(ApiDebugStore.GetLogs());
        var plan = ApiDebugStore.GetPlanLatest();
        var sub = Assert.Single(plan, l => l.Url.StartsWith("Subscription/SubscriptionInfo"));
        Assert.Equal("Subscription/SubscriptionInfo?t=2", sub.Url);
        Assert.Equal(500, sub.Status);
        Assert.Contains(plan, l => l.Method == "POST" && l.Url == "User/Info");
        Assert.DoesNotContain(plan, l => l.Url.StartsWith("Prompt/"));
    }

    [Fact]
    public void JsonBodiesAreIndentedWholeAndOtherTextIsCutAt300()
    {
        var longJson = "{\"text\":\"" + new string('j', 400) + "\"}";
        var longText = new string('x', 500);
        var braceText = "{" + new string('y', 400);

        ApiDebugStore.Record("backend", "POST", "Misc/ReportAnIssue", 200, true, 1, longJson, longText);
        ApiDebugStore.Record("backend", "POST", "Misc/ReportAnIssue", 200, true, 1, braceText, "[FormData]");

        var logs = ApiDebugStore.GetLogs();
        var first = logs[^2];
        Assert.Equal("{\n  \"text\": \"" + new string('j', 400) + "\"\n}", first.RequestBodySummary.Replace("\r\n", "\n"));
        Assert.Equal(new string('x', 300) + "… [truncated]", first.ResponseBodySummary);

        var second = logs[^1];
        Assert.Equal(braceText.Substring(0, 300) + "… [truncated]", second.RequestBodySummary);
        Assert.Equal("[FormData]", second.ResponseBodySummary);
    }
}
