/*
 * Tests for the command that sends Revit's active view: each test builds the same model, runs the
 * command through the harness and reads its captured output and the token store. The account
 * counts as Studio only inside SendOnStudio, so the tests cover a paid push, the unpaid offer, a
 * refreshed access token and a failed refresh.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvveDex.Tests;

public class SendViewTests
{
    // A model whose active 3D view has its sun at 18:30 in July, on a site, with shell materials:
    // brick 50 (two spellings), glass 18, steel 2 of 70 (under 3%), and a default and a door material
    // that don't count.
    private static Document Model()
    {
        var doc = new Document { Title = "Tower.rvt" };
        doc.SiteLocation.PlaceName = "Oslo";
        doc.ActiveView = doc.Add(new View3D
        {
            Name = "Street",
            SunAndShadowSettings = new SunAndShadowSettings { StartDateAndTime = new DateTime(2026, 7, 1, 18, 30, 0, DateTimeKind.Local) },
        });
        // Adds one material and then count elements of the category, each carrying that material,
        // so a material's share is its element count; steel is 2 of the 70 counted, about 2.9%.
        void Shell(BuiltInCategory category, string material, int count)
        {
            var m = doc.Add(new Material { Name = material });
            for (int i = 0; i < count; i++) doc.Add(new Element { Category = category }).MaterialIds.Add(m.Id);
        }
        Shell(BuiltInCategory.OST_Walls, "Brick_Common", 30);
        Shell(BuiltInCategory.OST_Roofs, "brick common", 20);
        Shell(BuiltInCategory.OST_Windows, "Glass", 18);
        Shell(BuiltInCategory.OST_Floors, "Steel", 2);
        Shell(BuiltInCategory.OST_Walls, "Default Wall", 10);
        Shell(BuiltInCategory.OST_Doors, "Oak", 5);
        return doc;
    }

    /// <summary>
    /// Resets the Studio flag in finally, so a failing run can't leave later tests on a paid
    /// account.
    /// </summary>
    private static void SendOnStudio()
    {
        Harness.Service.Studio = true;
        try { Assert.Equal(Result.Succeeded, Harness.Run(new SendViewCommand(), Model())); }
        finally { Harness.Service.Studio = false; }
    }

    [Fact]
    public void Send_View_pushes_the_active_view_then_its_scene_context()
    {
        Harness.SignIn();

        SendOnStudio();

        var output = Harness.Output;
        // The push must appear exactly once; its Match gives the position that the context check
        // compares against.
        var push = Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, @"push: name=Street viewType=3D image=\d+ bytes of PNG"));
        var context = output.IndexOf("context: " +
            """{"light":"18:30 in July, late afternoon, warm low sun","site":"Oslo","materials":"brick common, glass","project":"Tower"}""");
        // IndexOf gives -1 when the context line is missing, which also fails here because the
        // push index is never negative.
        Assert.True(context > push.Index, output);
        Assert.Contains("\"Street\" is in your canvas.", output);
    }

    [Fact]
    public void Send_View_on_an_unpaid_account_offers_the_Studio_plan()
    {
        Harness.SignIn();

        // Runs with Studio off and answers "no" to the plan offer, so nothing may be pushed.
        Harness.Run(new SendViewCommand(), Model(), new StringReader("no"));

        Assert.Contains("Sending views from Revit is part of the Studio plan.", Harness.Output);
        Assert.DoesNotContain("push:", Harness.Output);
    }

    [Fact]
    public void A_lapsed_access_token_is_refreshed_once_and_the_push_retried()
    {
        Harness.SignIn();
        // Keeps the real refresh token and replaces only the access token, so the push must
        // refresh before it succeeds.
        var (_, refresh) = Store.Read();
        Store.Save("lapsed", refresh!);

        SendOnStudio();

        Assert.Contains("push: name=Street", Harness.Output);
        // A different stored refresh token shows that the refresh ran and its new pair was saved.
        Assert.NotEqual(refresh, Store.Read().refresh);
    }

    [Fact]
    public void A_push_whose_refresh_fails_too_clears_the_sign_in()
    {
        // Without SignIn, both tokens are unusable, so the refresh fails as well.
        Store.Save("lapsed", "lapsed");

        SendOnStudio();

        Assert.Equal((null, null), Store.Read());
        Assert.Contains("Your session expired.", Harness.Output);
    }
}
