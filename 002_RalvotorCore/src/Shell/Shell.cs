using Ralvotor.Core.Model;

namespace Ralvotor.Core.Shell;

/// <summary>Which page the window shows.</summary>
public enum WindowPage { Tabs, Tour, SignIn, Starting }

/// <summary>Where preparing the runtime stands.</summary>
public enum RuntimeState { Checking, Downloading, Unpacking, Ready, Failed, Fetching, RetryingWithBash }

/// <summary>What pressing the close stroke does.</summary>
public enum CloseAction { Close, Ask, Hide }

/// <summary>Which surface owns the screen.</summary>
public enum Front { Ralvotor, Started, Nobody, Other, Unknown }

/// <summary>What happened to a task.</summary>
public enum TaskEvent { None, Finished, Waiting, Started }

/// <summary>
/// Where a task is shown relative to where the person is looking.
/// </summary>
public enum TaskPlacement { Nowhere, Here, OtherTab, OtherWindow }
