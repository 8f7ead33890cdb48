using Autodesk.Revit.UI;

namespace EvveDex.Tests;

public class DisconnectTests
{
    [Fact]
    public void Disconnect_forgets_the_stored_tokens()
    {
        Store.Save("access", "refresh");

        Assert.Equal(Result.Succeeded, Harness.Run(new DisconnectCommand()));

        Assert.Equal((null, null), Store.Read());
        Assert.Contains("Disconnected from RaldaFen.", Harness.Output);
    }
}
