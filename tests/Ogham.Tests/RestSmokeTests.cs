using System.Net;
using System.Net.Http.Json;

namespace Ogham.Tests;

public class RestSmokeTests
{
    [Fact]
    public async Task Health_and_episode_submission()
    {
        using var host = new TestHost();
        var client = host.Client();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health")).StatusCode);
        var response = await client.PostAsJsonAsync("/api/v1/agent/episodes", new
        {
            clientSystemName = "sys", situation = "s", decisionChosenOption = "o", decisionReasoning = "r", domainTags = new[] { "t" }
        });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client(null).GetAsync("/api/v1/admin/episodes")).StatusCode);
    }
}
