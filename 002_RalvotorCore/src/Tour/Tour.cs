namespace Ralvotor.Core.Tour;

/// <summary>How the tour's guide looks.</summary>
public enum TourMood { Idle, Neutral, Happy, Thinking }

/// <summary>The tour's pages, in order.</summary>
public enum TourPage { Welcome, Code, Video, Documents, Models }
