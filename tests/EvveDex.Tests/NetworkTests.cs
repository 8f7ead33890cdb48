using System.Net;
using System.Net.Sockets;

namespace EvveDex.Tests;

public class NetworkTests
{
    [Fact]
    public void Api_Post_and_Net_Get_answer_status_0_when_nothing_answers()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/api/plugin/link/inbox";
        listener.Stop();

        var post = Api.Post(url, new { });
        var get = Net.Get(url, "token");

        Assert.Equal((0, "network"), (Api.Status(post), Api.Str(post, "error")));
        Assert.Equal((0, "network"), (Api.Status(get), Api.Str(get, "error")));
    }
}
