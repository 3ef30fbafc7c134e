using TerminalManager.Views;

namespace TerminalManager.Tests.Views;

/// <summary>Connecting placeholders held off screen by questions and by modal dialogs.</summary>
public class PlaceholderHoldsTests
{
    private sealed class Placeholder;

    [Fact]
    public void NestedQuestionsTakeItOffOnceAndBringItBackAfterTheLast()
    {
        var holds = new PlaceholderHolds<Placeholder>();
        var p = new Placeholder();

        // Hold returns true only for the first hold, when the placeholder comes off screen.
        // Release returns true only when the last hold goes, and null otherwise, including on a
        // spare release.
        Assert.True(holds.Hold(p, pending: true));
        Assert.False(holds.Hold(p, pending: false));
        Assert.Null(holds.Release(p));
        Assert.True(holds.Release(p));
        Assert.Null(holds.Release(p));
    }

    [Fact]
    public void AModalDialogKeepsAReleasedPlaceholderOffUntilItCloses()
    {
        var holds = new PlaceholderHolds<Placeholder>();
        var asked = new Placeholder();
        var other = new Placeholder();
        holds.Hold(asked, pending: false);

        // The placeholder a question already holds is not taken again, so only the other one is
        // returned.
        var taken = holds.ModalEntered(new[] { asked, other }, _ => true).ToList();
        Assert.Equal(new[] { other }, taken);
        Assert.Null(holds.Release(asked));

        // ModalLeft hands back every placeholder the modal kept off. The one a question held first
        // carries false.
        var back = holds.ModalLeft().ToList();
        Assert.Equal(2, back.Count);
        Assert.Contains((asked, false), back);
        Assert.Contains((other, true), back);
        Assert.Empty(holds.ModalLeft());
    }

    [Fact]
    public void AQuestionStillOpenWhenTheModalClosesKeepsHolding()
    {
        var holds = new PlaceholderHolds<Placeholder>();
        var p = new Placeholder();
        holds.ModalEntered(new[] { p }, _ => true).ToList();
        // A question asked during the modal adds a hold, so closing the modal gives nothing back
        // until it is released.
        Assert.False(holds.Hold(p, pending: false));

        Assert.Empty(holds.ModalLeft());
        Assert.True(holds.Release(p));
    }
}
