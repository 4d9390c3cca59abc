/*
 * Holds a Chinese and English text pair; its string form is whatever Localizer.L returns for the
 * two.
 */
namespace Ralvotor.Core.Kernel;

public sealed record Words(string ChineseText, string EnglishText)
{
    public override string ToString() => Localizer.L(ChineseText, EnglishText);
}
