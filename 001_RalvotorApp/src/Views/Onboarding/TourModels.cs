using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Ralvotor.Core.Tour;

namespace Ralvotor.App.Views.Onboarding;

/// <summary>
/// The model list as the tour shows it: the catalogue's models, each with its list price,
/// picked out together with the showcase read from ModelCatalog.json in the resources folder.
///
/// The current model is the one the settings name as the default, if the catalogue holds it,
/// and otherwise the catalogue's own default.
/// </summary>
internal sealed record TourModels(IReadOnlyList<ShowcaseModel> Models, string Current)
{
    public static TourModels Read()
    {
        ModelCatalog? catalog = App.Kernel?.Mirror.Catalog;
        IReadOnlyList<ShowcaseModel> customs = catalog is null
            ? Array.Empty<ShowcaseModel>()
            : [.. catalog.Options.Select(option => new ShowcaseModel(option.Id, option.Name, option.Provider, option.Vendor, catalog.ListPriceOf(option.Id)?.Output))];

        string folder = App.ResourcesFolder;
        // An empty resources folder passes null instead of a path.
        IReadOnlyList<ShowcaseModel> picks = ModelShowcase.ReadFile(folder.Length > 0 ? Path.Combine(folder, "ModelCatalog.json") : null);

        // A default in the settings that the catalogue does not hold falls back to the catalogue's
        // default. With no catalogue at all, current is null.
        string? current = (catalog?.Named(Settings.GetString("defaultModel")))?.Id ?? catalog?.DefaultId;
        return new(ModelShowcase.Pick(customs, picks), current);
    }
}
