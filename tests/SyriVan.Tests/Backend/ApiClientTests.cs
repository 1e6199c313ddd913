using System.Net;

namespace SyriVan.Tests.Backend;

public class ApiClientTests(BackendStubServer stub) : IClassFixture<BackendStubServer>
{
    [Fact]
    public async Task CallsWithoutAValidTokenFail()
    {
        var api = stub.NewClient();
        // With no token set the call fails in the client, while a token the stub never issued gets
        // through the client and comes back from the server as 401.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetHostsAsync());
        api.SetAuthToken("not-issued");
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetCurrentUserAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }
}
