using Autodesk.Revit.UI;

namespace EvveDex.Tests;

public class ConnectTests
{
    [Fact]
    public void Connect_keeps_the_tokens_issued_once_the_code_is_approved()
    {
        Store.Clear();

        Assert.Equal(Result.Succeeded, Harness.Run(new ConnectCommand(), input: new Harness.Browser()));

        Assert.Contains("Connected.", Harness.Output);
        var (access, refresh) = Store.Read();
        Assert.NotNull(refresh);
        Assert.Equal(200, Api.Status(Api.Post("/api/panel/link-code", new { }, access)));
    }

    [Fact]
    public void Cancelling_the_code_dialog_stores_nothing()
    {
        Store.Clear();

        Harness.Run(new ConnectCommand(), input: new StringReader("cancel"));

        Assert.Equal((null, null), Store.Read());
        Assert.DoesNotContain("Connected.", Harness.Output);
    }
}
