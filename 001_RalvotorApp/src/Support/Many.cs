using System.Collections;

namespace Ralvotor.App.Support;

/// <summary>The items given, leaving out those that are null: rows of which some are optional.</summary>
public sealed class Many<T>(params T?[] items) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator() => items.OfType<T>().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
