/*
 * Tests the timing pieces of the tour: springs and easing, the motion of single pieces, typing and
 * cursor blink, the guide's moods, saved tour progress, the model showcase with its moving light,
 * and the dot field renderer. Most take a time in seconds. Those with a reduced-motion flag are
 * expected to jump to the end state, or to a calm mood, instead of animating.
 */
using Ralvotor.Core.Tour;

namespace Ralvotor.Core.Tests;

public class TourTests
{
    [Fact]
    public void SpringsSettleWithOrWithoutOvershoot()
    {
        Spring smooth = Spring.Smooth(0.5);
        double[] times = [0.05, 0.1, 0.2, 0.4, 0.8];
        // The smooth spring is expected to rise at every sampled time and never pass 1, while
        // Spring(0.5, 0.4) passes 1 at some sample.
        Assert.All(times.Zip(times.Skip(1)), pair => Assert.True(smooth.Progress(pair.First) < smooth.Progress(pair.Second)));
        Assert.True(times.All(time => smooth.Progress(time) <= 1));
        Assert.Contains(times, time => new Spring(0.5, 0.4).Progress(time) > 1);
        // Spring(0.5, -0.5) is expected to reach 1 by 20 seconds, and a time before zero gives 0.
        Assert.Equal(1, new Spring(0.5, -0.5).Progress(20), 6);
        Assert.Equal(0, smooth.Progress(-1));

        SpringValue value = new(smooth, 0);
        value.MoveTo(10, now: 0);
        // Retargeting mid-move starts from the current value, so right after MoveTo(0) at 0.1 the
        // value still equals where the move toward 10 had reached.
        double halfway = value.ValueAt(0.1);
        value.MoveTo(0, now: 0.1);
        Assert.Equal(halfway, value.ValueAt(0.1), 9);
        Assert.True(value.IsSettled(10));
    }

    [Fact]
    public void EasingAndPiecesMoveFromZeroToOne()
    {
        // Worked values for InOut: 0 maps to 0, 0.5 to 0.5 and 1 to 1.
        Assert.Equal(0, Ease.InOut.Value(0), 6);
        Assert.Equal(0.5, Ease.InOut.Value(0.5), 3);
        Assert.Equal(1, Ease.InOut.Value(1), 6);
        PieceMotion piece = new(0.2, PieceMotion.DefaultSpring);
        // A piece made with 0.2 shows no movement at 0.1 seconds, but full movement when motion is
        // reduced.
        Assert.Equal(0, piece.Movement(0.1, reduced: false));
        Assert.Equal(1, piece.Movement(0.1, reduced: true));
    }

    [Fact]
    public void TypingAndTheGuidesMoodFollowTheClock()
    {
        // Of 10 characters, 3 are typed after 0.22 seconds, and all 10 at once when motion is
        // reduced. The cursor is on at 0.2 seconds and off at 0.7.
        Assert.Equal(3, Typing.Typed(0.22, 10, reduced: false));
        Assert.Equal(10, Typing.Typed(0, 10, reduced: true));
        Assert.True(Typing.CursorOn(0.2, false));
        Assert.False(Typing.CursorOn(0.7, false));
        // Welcome with a greeting is idle at 0.5 seconds and happy at 2. Code is thinking at 1
        // second and happy at 1.8, and reduced motion keeps it neutral.
        Assert.Equal(TourMood.Idle, GuideScript.MoodAt(TourPage.Welcome, 0.5, greeting: true, reduced: false));
        Assert.Equal(TourMood.Happy, GuideScript.MoodAt(TourPage.Welcome, 2, greeting: true, reduced: false));
        Assert.Equal(TourMood.Thinking, GuideScript.MoodAt(TourPage.Code, 1, greeting: false, reduced: false));
        Assert.Equal(TourMood.Happy, GuideScript.MoodAt(TourPage.Code, 1.8, greeting: false, reduced: false));
        Assert.Equal(TourMood.Neutral, GuideScript.MoodAt(TourPage.Code, 1, greeting: false, reduced: true));
    }

    [Fact]
    public void TheTourRemembersItsStepAndStartsOverWhenFinished()
    {
        TourProgress progress = new(fromStart: true);
        // Next from the start is not the end, and a new TourProgress reads the saved step 1.
        // Go(99) clamps to the last step, where Next reports finishing and a new TourProgress
        // starts again at step 0.
        Assert.False(progress.Next());
        Assert.Equal(1, new TourProgress().Step);
        progress.Go(99);
        Assert.True(progress.IsLast);
        Assert.True(progress.Next());
        Assert.Equal(0, new TourProgress().Step);
        Assert.Equal(TourPage.Models, TourPages.At(7));
    }

    [Fact]
    public void TheShowcaseGroupsModelsIntoCardsWithCreditTiers()
    {
        var models = ModelShowcase.Read(Json.Parse("""
            {"models":[{"id":"a1","name":"A1","model":"a-1","provider":"anthropic","pi":{"cost":{"output":15}}},
                       {"id":"a2","name":"A2","model":"a-2","provider":"anthropic","overrides":{"cost":{"output":75}}},
                       {"id":"a3","name":"A3","model":"a-3","provider":"anthropic"},
                       {"id":"a4","name":"A4","model":"a-4","provider":"anthropic"},
                       {"id":"o1","name":"O1","model":"o-1","provider":"openai","pi":{"cost":{"output":2}}},
                       {"id":"x","name":"X","model":"x","provider":"elsewhere"},{"id":"n","name":"","model":"n","provider":"google"}]}
            """));
        // Read keeps five of the seven entries, dropping the unknown provider and the entry with
        // an empty name.
        Assert.Equal(5, models.Count);
        IReadOnlyList<ShowcaseGroup> groups = ModelShowcase.Groups(models);
        Assert.Equal(["Claude", "GPT"], groups.Select(group => group.Family));
        // Claude shows two lines and counts two more. Output costs of 15 and 75, one read from pi
        // and one from overrides, are expected to land in credit tiers 3 and 4.
        Assert.Equal(2, groups[0].More);
        Assert.Equal([3, 4], groups[0].Lines.Select(line => line.Credit ?? 0));
        // Walk takes the first model of each family before the second Claude model.
        Assert.Equal(["a1", "o1", "a2"], ModelShowcase.Walk(groups));
        Assert.Equal(168, ModelShowcase.CardWidth(100.4, 1));
        Assert.Equal(137, ModelShowcase.CardHeight(groups));
        // Picking with no ids returns the very same list object.
        Assert.Same(models, ModelShowcase.Pick(models, []));
    }

    [Fact]
    public void TheLightWalksTheCardsAfterItsRest()
    {
        string[] walk = ["a", "b", "c"];
        // At time 1 the light rests fully on the starting card b. By time 3 it moves from b to c,
        // and c is fully lit.
        Assert.Equal(("b", "b", 1.0), ModelLight.State(walk, "b", 1, reduced: false));
        var (from, to, _) = ModelLight.State(walk, "b", 3.0, reduced: false);
        Assert.Equal(("b", "c"), (from, to));
        Assert.Equal(1, ModelLight.Lit("c", walk, "b", 3.0, reduced: false));
    }

    [Fact]
    public void TheDotFieldDrawsTheSamePixelsForTheSameMoment()
    {
        // Fields render four bytes per pixel. Two fresh fields drawing the same size and moment
        // give identical bytes, a zero-size render is accepted, and a buffer too small for 2 by 2
        // throws.
        byte[] first = new byte[64 * 48 * 4], second = new byte[first.Length];
        DotField field = new();
        field.Render(first, 64, 48, 1, 2.5, (1, 1, 1));
        new DotField().Render(second, 64, 48, 1, 2.5, (1, 1, 1));
        Assert.Equal(first, second);
        Assert.True(field.LastDots > 0);
        Assert.Contains(first, part => part != 0);
        field.Render(first, 0, 0, 1, 2.5, (1, 1, 1));
        Assert.Throws<ArgumentException>(() => field.Render(new byte[4], 2, 2, 1, 0, (1, 1, 1)));
    }
}
