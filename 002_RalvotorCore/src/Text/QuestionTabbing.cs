/*
 * Steps a question index either way; null means past either end.
 */
namespace Ralvotor.Core.Text;

public static class QuestionTabbing
{
    /// <summary>
    /// A null start picks an end; a negative start enters only going forwards.
    /// </summary>
    public static int? Next(int count, int? from, bool backwards) => count <= 0 ? null
        : from is null ? (backwards ? count - 1 : 0)
        : from < 0 ? (backwards ? null : 0)
        : Guarded(backwards ? from.Value - 1 : from.Value + 1, count);

    private static int? Guarded(int value, int count) => value >= 0 && value < count ? value : null;
}
