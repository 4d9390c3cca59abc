namespace Ralvotor.App.Views.Transcript
{
    /// <summary>
    /// Only the names are known here; the order may be relied on elsewhere.
    /// </summary>
    public enum QuestionHintKind { Choices, Typing, YesNo }
}
