/*
 * Lists five bot moods; Idle is the default, value zero.
 */
namespace Ralvotor.App.Views
{
    public enum BotMood { Idle, Neutral, Talking, Happy, Thinking }
}
