namespace Ralvotor.Core.Model;

/// <summary>What a transcript line is.</summary>
public enum LineKind { User, Text, Step, Ask, File, Done, Note }

/// <summary>Whether a task goes on by itself or waits for approval.</summary>
public enum RunMode { Auto, Manual }

/// <summary>Where a task stands.</summary>
public enum TaskState { Idle, Running, Waiting, Done }

/// <summary>How hard the model thinks.</summary>
public enum ThinkLevel { Low, Medium, High, Max }

/// <summary>How a message is shown.</summary>
public enum Tone { Plain, Warning, Error }
