using System.Text.Json.Nodes;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Preferences;

/// <summary>What a task starts as: the model and the effort it opens with. <c>Before</c> and
/// <c>Now</c> are that answer either side of a switch between the two lists.</summary>
public readonly record struct DraftSetup(ModelOption Model, ThinkLevel Think);

/// <summary>What a switch between the two lists does to the pick already made on the sheet. A pick the user
/// made is not something a list edit undoes, but a default that merely followed the list should not stay
/// behind it.</summary>
public static class DraftFollowing
{
    /// <summary>A default followed the list: switch to the model it named now, effort re-matched. Chosen by
    /// hand: a model that left the list falls back to the new default; one that stays keeps the hand's pick.</summary>
    public static DraftSetup AfterNewList(DraftSetup draft, DraftSetup defaultBefore, DraftSetup defaultNow, ModelCatalog catalog)
    {
        // The draft counts as having followed the default only when it still names the model the
        // old default named; the effort check on the next line is separate, so a hand-picked
        // effort on a followed model is kept.
        var followed = draft.Model.Id == defaultBefore.Model.Id;
        // A hand-picked model is looked up in the current catalogue; when the new list no longer
        // offers it, Named returns null and the new default takes its place.
        var model = followed ? defaultNow.Model : catalog.Named(draft.Model.Id) ?? defaultNow.Model;
        // Only an untouched default (same model and same effort as before) takes the new default
        // effort outright; every other case keeps the draft's effort, moved to the nearest level
        // the chosen model supports.
        var think = followed && draft.Think == defaultBefore.Think ? defaultNow.Think : model.Nearest(draft.Think);
        return new DraftSetup(model, think);
    }

    /// <summary>The default model changed: switch to it, the effort re-matched on the model about to bite.</summary>
    public static DraftSetup AfterDefaultModel(DraftSetup draft, ModelOption picked) => new(picked, picked.Nearest(draft.Think));

    /// <summary>The default effort changed: switch to it on the model about to bite.</summary>
    public static DraftSetup AfterDefaultThink(DraftSetup draft, ThinkLevel picked) => draft with { Think = draft.Model.Nearest(picked) };
}

/// <summary>Where a new task starts: the model, the effort and the mode it opens with.</summary>
public static class NewTaskDefaults
{
    /// <summary>
    /// These keys are the stored setting names, so renaming one orphans values already saved under
    /// the old name.
    /// </summary>
    public const string ModelKey = "defaultModel", ThinkKey = "defaultThink", ModeKey = "defaultMode";

    /// <summary>The model a new task opens with: the saved one, or the catalogue's default when there is none.</summary>
    public static ModelOption Model(ModelCatalog catalog) => catalog.Named(Settings.GetString(ModelKey)) ?? catalog.DefaultOption;

    /// <summary>The effort a new task opens with: the saved one, settled onto the model it would run on.</summary>
    public static ThinkLevel Think(ModelCatalog catalog) => Model(catalog).Nearest(Kinds.Parse<ThinkLevel>(Settings.GetString(ThinkKey)) ?? default);

    /// <summary>The mode a new task opens with.</summary>
    public static RunMode Mode => Kinds.Parse<RunMode>(Settings.GetString(ModeKey)) ?? default;

    /// <summary>Where the previous list sits: the saved model where that list still offers it, else that list's
    /// default, and the effort nearest what is saved.</summary>
    public static DraftSetup Before(ModelCatalog catalog)
    {
        // Before mirrors Model but reads the previous list, so the comparison in DraftFollowing
        // sees what the sheet showed before the switch rather than today's catalogue.
        var saved = Settings.GetString(ModelKey);
        var model = catalog.PreviousOptions.FirstOrDefault(option => option.Id == saved) is { } offered
            ? offered
            : ModelCatalog.DefaultIn(catalog.PreviousOptions, catalog.PreviousDefaultId);
        // The effort is settled onto the previous model, matching how Think settles it onto the
        // current one, so an unchanged choice compares equal.
        return new DraftSetup(model, model.Nearest(SavedThink));
    }

    /// <summary>Where the current list sits: the live choice.</summary>
    public static DraftSetup Now(ModelCatalog catalog) => new(Model(catalog), Think(catalog));

    /// <summary>
    /// An absent or unparseable saved effort falls back to the enum's default value.
    /// </summary>
    static ThinkLevel SavedThink => Kinds.Parse<ThinkLevel>(Settings.GetString(ThinkKey)) ?? default;

    /// <summary>The saved choice as a part to carry in a request: wire values.</summary>
    public static JsonObject Saved() => new()
    {
        ["model"] = Settings.GetString(ModelKey),
        ["think"] = Settings.GetString(ThinkKey),
        ["mode"] = Settings.GetString(ModeKey),
    };

    /// <summary>The sheet's model pick: the effort follows, settled onto the model about to bite; the effort is
    /// written only when settling changed it.</summary>
    public static void PickModel(ModelOption model, ModelCatalog catalog)
    {
        // The current effort is read before the model is written, because Think settles onto the
        // saved model and would otherwise settle onto the new one.
        var current = Think(catalog);
        Settings.Set(ModelKey, model.Id);
        var settled = model.Nearest(current);
        // Writing only on a change leaves a saved effort the new model already accepts untouched.
        if (settled != current) Settings.Set(ThinkKey, Kinds.Wire(settled));
    }

    /// <summary>The sheet's effort pick: settled onto the model about to bite.</summary>
    public static void PickThink(ThinkLevel level, ModelCatalog catalog) => Settings.Set(ThinkKey, Kinds.Wire(Model(catalog).Nearest(level)));

    /// <summary>The sheet's mode pick.</summary>
    public static void PickMode(RunMode mode) => Settings.Set(ModeKey, Kinds.Wire(mode));
}
