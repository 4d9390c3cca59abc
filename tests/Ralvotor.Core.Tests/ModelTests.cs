/*
 * Checks the model layer with no kernel involved. Mirror is fed snapshot and patch JSON written as
 * raw strings, while the catalog, Kinds, TaskItem titles and the Json readers are called directly.
 * Snapshot builds a baseline at sequence 5 with two catalog options, two commands and a runtime
 * value, and Patch wraps a list of ops with a sequence number, so most tests go on from 6.
 * Assertions check object identity as well as values, because rows and questions are expected to
 * be updated in place.
 */
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Tests;

public class MirrorTests
{
    private const string Spec = """{"id":"small","name":"Small","piID":"s-1","provider":"openai","think":["low","medium"]}""";

    private static Mirror Snapshot(string tasks = "[]", int seq = 5)
    {
        Mirror mirror = new();
        // In a $$$ raw string only {{{ }}} interpolates, so the single and double braces stay
        // JSON.
        mirror.ApplySnapshot(Json.Parse($$$"""
            {"seq":{{{seq}}},"values":{"catalog":{"options":[{{{Spec}}},{"id":"large","name":"Large","piID":"l-1"}],"defaultID":"large","revision":3},
             "commands":[{"name":"shout","note":"n","source":"prompt"},{"name":"bad"}],
             "runtime":{"state":"fetching","percent":40,"text":"Getting ready"}},
             "tasks":{{{tasks}}}}
            """));
        return mirror;
    }

    /// <summary>
    /// In a $$ raw string, {{seq}} interpolates and single braces stay JSON.
    /// </summary>
    private static Mirror.PatchResult Patch(Mirror mirror, int seq, string ops) =>
        mirror.ApplyPatch(Json.Parse($$"""{"seq":{{seq}},"ops":{{ops}}}"""));

    [Fact]
    public void ASnapshotBringsValuesTasksAndLines()
    {
        Mirror mirror = Snapshot("""
            [{"id":"A","ops":[{"op":"task","id":"A","fields":{"title":"First","status":"running","model":"small","think":"high","updatedAt":1000}},
                              {"op":"lines","task":"A","upsert":[{"id":"L1","kind":"user","text":"hi"}],"order":["L1"]}]},
             {"id":"B","ops":[{"op":"task","id":"B","fields":{"title":"Second","isLoaded":false,"sessionFile":"b.json"}}]}]
            """);

        Assert.Equal(5, mirror.Seq);
        Assert.Equal(["A", "B"], mirror.Tasks.Select(task => task.Id));
        TaskItem first = mirror.Tasks[0];
        Assert.Equal(("First", TaskState.Running, "small"), (first.Title, first.Status, first.Model.Id));
        // The think level is kept as given, even though small lists only low and medium.
        Assert.Equal(ThinkLevel.High, first.Think);
        Assert.Equal("hi", first.Lines.Single().Text);
        // Task B names no model, so it gets the catalog default, large.
        Assert.Equal("large", mirror.Tasks[1].Model.Id);
        Assert.False(mirror.Tasks[1].IsLoaded);
        // Of the two commands only shout is expected to be listed.
        Assert.Equal(["shout"], mirror.Commands.Select(command => command.Name));
        Assert.Equal("Getting ready", mirror.Runtime.Notice);
        Assert.True(mirror.Runtime.IsFetching);
    }

    [Fact]
    public void PatchesApplyInOrderAndAGapIsRefused()
    {
        Mirror mirror = Snapshot();
        // Seq 7 after 5 skips 6, so the whole patch is refused and neither of its ops applies.
        Assert.Equal(Mirror.PatchResult.Gap, Patch(mirror, 7, """[{"op":"task","id":"X","fields":{}},{"op":"tasks","order":["X"]}]"""));
        Assert.Empty(mirror.Tasks);
        // Seq 6 creates X, but a task is listed only once a tasks order op names it.
        Assert.Equal(Mirror.PatchResult.Applied, Patch(mirror, 6, """[{"op":"task","id":"X","fields":{"title":"made"}}]"""));
        Assert.Empty(mirror.Tasks);
        // X now appears with the title set earlier, and Seq takes the patch's number.
        Assert.Equal(Mirror.PatchResult.Applied, Patch(mirror, 7, """[{"op":"tasks","order":["X"]}]"""));
        Assert.Equal("made", mirror.Tasks.Single().Title);
        Assert.Equal(7, mirror.Seq);
    }

    [Fact]
    public void LinesStreamInPlaceAndKeepTheirRows()
    {
        Mirror mirror = Snapshot("""[{"id":"A","ops":[{"op":"task","id":"A","fields":{}}]}]""");
        TaskItem task = mirror.Tasks[0];
        Patch(mirror, 6, """[{"op":"lines","task":"A","upsert":[{"id":"L1","kind":"text","text":"Hel"}],"order":["L1"]}]""");
        TranscriptLine line = task.Lines[0];
        // textAppend extends L1 in place. L2 is stored but missing from the order, so it is not
        // shown.
        Patch(mirror, 7, """[{"op":"lines","task":"A","upsert":[{"id":"L1","textAppend":"lo"},{"id":"L2","kind":"step","text":"hidden"}]}]""");
        Assert.Same(line, Assert.Single(task.Lines));
        Assert.Equal("Hello", line.Text);
        // Reordering keeps the same row objects.
        Patch(mirror, 8, """[{"op":"lines","task":"A","upsert":[],"order":["L2","L1"]}]""");
        Assert.Equal(["L2", "L1"], task.Lines.Select(each => each.Id));
        Assert.Same(line, task.Lines[1]);
        // An upsert marked full replaces the row with a new object instead of updating it.
        Patch(mirror, 9, """[{"op":"lines","task":"A","upsert":[{"id":"L1","kind":"note","text":"new","full":true}],"order":["L1"]}]""");
        Assert.NotSame(line, task.Lines.Single());
    }

    [Fact]
    public void AQuestionLineFollowsItsAnswer()
    {
        Mirror mirror = Snapshot("""[{"id":"A","ops":[{"op":"task","id":"A","fields":{}}]}]""");
        TaskItem task = mirror.Tasks[0];
        // answered null leaves the question open. The second option carries a marker prefix and is
        // expected to show as ⇥ None, and the third carries a preview path after a line break.
        Patch(mirror, 6, """
            [{"op":"lines","task":"A","upsert":[{"id":"Q","kind":"ask","text":"Pick","answered":null,
              "question":{"options":["red","\u200B\u2060skipNone\nnote","blue\n\u200B\u2060preview:/a.wav"],"deadline":"2030-01-01T00:00:00Z"}}],"order":["Q"]}]
            """);
        TranscriptLine ask = task.OpenQuestion!;
        Assert.True(ask.ShowsChoices);
        Assert.Equal(["red", "⇥ None", "blue"], ask.Question!.Choices.Select(choice => choice.Shown));
        Assert.Equal("/a.wav", ask.Question.Choices[2].Preview);
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), ask.Question.Deadline);
        Question before = ask.Question;

        // The answer patch updates the existing Question object rather than replacing it, and the
        // answer is shown with a check mark.
        Patch(mirror, 7, """[{"op":"lines","task":"A","upsert":[{"id":"Q","answered":true,"question":{"options":["red"],"answer":"red"}}]}]""");
        Assert.True(ask.IsAnswered);
        Assert.Null(task.OpenQuestion);
        Assert.Same(before, ask.Question);
        Assert.Equal("✓ red", ask.AnswerText);
    }

    [Fact]
    public void RemovedTasksAndSetValuesApply()
    {
        Mirror mirror = Snapshot("""[{"id":"A","ops":[{"op":"task","id":"A","fields":{}}]},{"id":"B","ops":[{"op":"task","id":"B","fields":{}}]}]""");
        string? remote = null;
        mirror.RemoteValue += value => remote = Json.Str(value, "state");
        // One patch removes task A, clears commands with a null value, passes the remote value to
        // RemoteValue listeners and replaces the account.
        Patch(mirror, 6, """
            [{"op":"removed","id":"A"},{"op":"set","key":"commands","value":null},{"op":"set","key":"remote","value":{"state":"online"}},
             {"op":"set","key":"account","value":{"isSignedIn":true,"email":"a@b.c","balance":3,"packs":[0,5],"member":{"status":"active","active":true,"used":0.25,"periodEnd":"2030-02-01T00:00:00Z"}}}]
            """);
        Assert.Equal(["B"], mirror.Tasks.Select(task => task.Id));
        Assert.Empty(mirror.Commands);
        Assert.Equal("online", remote);
        Assert.Equal(("a@b.c", 3.0), (mirror.Account.Email, mirror.Account.Balance!.Value));
        // The zero pack is dropped, leaving only 5.
        Assert.Equal([5.0], mirror.Account.Packs);
        // used 0.25 is shown as 75% left.
        Assert.Equal("75% left", mirror.Account.Member!.LeftText);
    }

    [Fact]
    public void ALaterSnapshotDropsWhatItDoesNotListAndClearsUnloadedLines()
    {
        Mirror mirror = Snapshot("""[{"id":"A","ops":[{"op":"task","id":"A","fields":{}},{"op":"lines","task":"A","upsert":[{"id":"L","kind":"text"}],"order":["L"]}]},{"id":"B","ops":[]}]""");
        TaskItem kept = mirror.Tasks[0];
        // This snapshot has no seq, lists only A and marks it unloaded. B is dropped, A keeps its
        // TaskItem object but loses its lines, and Seq reads 0.
        mirror.ApplySnapshot(Json.Parse("""{"tasks":[{"id":"A","ops":[{"op":"task","id":"A","fields":{"isLoaded":false}}]}]}"""));
        Assert.Same(kept, Assert.Single(mirror.Tasks));
        Assert.Empty(kept.Lines);
        Assert.Equal(0, mirror.Seq);
    }
}

public class CatalogTests
{
    [Fact]
    public void ModelsOfferTheNearestThinkingLevel()
    {
        ModelOption model = new("m", "M", "p", "openai", "OpenAI", [ThinkLevel.Low, ThinkLevel.High]);
        // Medium lies between Low and High and is expected to map to Low. Max is above every level
        // offered and maps to High.
        Assert.Equal(ThinkLevel.Low, model.Nearest(ThinkLevel.Medium));
        Assert.Equal(ThinkLevel.High, model.Nearest(ThinkLevel.Max));
        Assert.Equal(ThinkLevel.Low, new ModelOption("n", "N", "p", "a", "A", [ThinkLevel.Low]).Nearest(ThinkLevel.Low));
        // An empty think list means all four levels are offered.
        Assert.Equal(4, new ModelOption("all", "All", "p", "a", "A", []).Think.Count);
    }

    [Fact]
    public void ASpecRoundTripsAndAnIncompleteOneIsDropped()
    {
        ModelOption model = new("m", "M", "p", "openai", "OpenAI", [ThinkLevel.Medium]);
        // Spec and FromSpec round-trip; a spec without piID gives null.
        ModelOption back = ModelOption.FromSpec(Json.Parse(model.Spec().ToJsonString()))!;
        Assert.Equal(("M", "p", "openai", ThinkLevel.Medium), (back.Name, back.PiId, back.Provider, back.Think.Single()));
        Assert.Null(ModelOption.FromSpec(Json.Parse("""{"id":"x","name":"X"}""")));
    }

    [Fact]
    public void TheCatalogKeepsItsOptionsAndFindsPricesAndDefaults()
    {
        ModelCatalog catalog = new();
        // Before any Take, the catalog's default is ModelCatalog.Fallback.
        Assert.Equal(ModelCatalog.Fallback, catalog.DefaultOption);
        catalog.Take(Json.Parse("""
            {"options":[{"id":"a","name":"A","piID":"pa"},{"id":"b","name":"B","piID":"pb"}],"defaultID":"b",
             "body":{"models":[{"id":"a","pi":{"cost":{"input":1,"output":2,"tiers":[{"inputTokensAbove":200000}]}}},{"id":"b","overrides":{"cost":{"output":9}}}]}}
            """));
        Assert.Equal("b", catalog.DefaultOption.Id);
        // Prices come from body.models. For a they come from its pi cost, with the tier threshold
        // 200000 as the last field; for b an override supplies output 9.
        Assert.Equal(new ListPrice(1, 2, null, null, 200000), catalog.ListPriceOf("a"));
        Assert.Equal(9, catalog.ListPriceOf("b")!.Output);
        // From accepts either an id string or a spec object. The object's id is looked up, so the
        // catalog's name A wins over Other.
        Assert.Equal("a", catalog.From(Json.Parse("\"a\""))!.Id);
        Assert.Equal("A", catalog.From(Json.Parse("""{"id":"a","name":"Other","piID":"x"}"""))!.Name);

        // A Take whose only option is incomplete keeps the old options. Prices are cleared anyway,
        // because this JSON has no body.
        catalog.Take(Json.Parse("""{"options":[{"id":"broken"}]}"""));
        Assert.Equal(["a", "b"], catalog.Options.Select(option => option.Id));
        Assert.Null(catalog.ListPriceOf("a"));
        // DefaultIn with an unknown id falls back to the first option.
        Assert.Equal("a", ModelCatalog.DefaultIn(catalog.Options, "gone").Id);
    }

    [Fact]
    public void WireNamesParseBackButNumbersDoNot()
    {
        // Names parse regardless of case. Numeric text, comma-joined names and empty text give
        // null, so only single declared names come back.
        Assert.Equal(ThinkLevel.High, Kinds.Parse<ThinkLevel>("HIGH"));
        Assert.Equal(RunMode.Manual, Kinds.Parse<RunMode>(RunMode.Manual.Wire()));
        Assert.Null(Kinds.Parse<ThinkLevel>("1"));
        Assert.Null(Kinds.Parse<ThinkLevel>("Low, High"));
        Assert.Null(Kinds.Parse<ThinkLevel>(""));
    }

    [Fact]
    public void TitlesAreCutAfterSixtyGraphemes()
    {
        // The title is the first non-blank line, trimmed. 75 characters become 60 plus an
        // ellipsis, and exactly 60 stay whole.
        Assert.Equal("first", TaskItem.TitleFrom("\n  first  \nsecond"));
        Assert.Equal(new string('a', 60) + "…", TaskItem.TitleFrom(new string('a', 75)));
        Assert.Equal(new string('a', 60), TaskItem.TitleFrom(new string('a', 60)));
    }
}

public class JsonTests
{
    [Fact]
    public void ReadersAnswerNullForWhatIsMissingOrOfAnotherKind()
    {
        var value = Json.Parse("""{"s":"x","n":7.5,"i":3,"b":true,"z":null,"a":["p",1,"q"],"t":"2030-01-02T03:04:05Z"}""");
        // Each reader gives null when the field is missing or of another JSON kind: 7.5 is not an
        // Int, and a number is not a Str.
        Assert.Equal(("x", 7.5, 3, true), (Json.Str(value, "s"), Json.Number(value, "n"), Json.Int(value, "i"), Json.Bool(value, "b")));
        Assert.Null(Json.Int(value, "n"));
        Assert.Null(Json.Str(value, "n"));
        Assert.Null(Json.Field(value, "z"));
        // Has tells an explicit null apart from a missing field, which Field cannot.
        Assert.True(Json.Has(value, "z", out _));
        // Strings keeps only string items, and Items on a value that is not an array is empty.
        Assert.Equal(["p", "q"], Json.Strings(value, "a"));
        Assert.Empty(Json.Items(value, "s"));
        Assert.Equal(2030, Json.Time(value, "t")!.Value.Year);
        // A default JsonElement reads as having nothing.
        Assert.Null(Json.Str(default, "s"));
        // Write leaves non-ASCII characters as they are instead of escaping them.
        Assert.Equal("""{"t":"中文"}""", Json.Write(new System.Text.Json.Nodes.JsonObject { ["t"] = "中文" }));
    }
}
