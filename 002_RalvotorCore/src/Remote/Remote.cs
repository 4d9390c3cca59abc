namespace Ralvotor.Core.Remote;

/// <summary>The answer given to a permission prompt.</summary>
public enum PromptAnswer { None, Deny }

/// <summary>A key typed at a prompt.</summary>
public enum PromptKey { Enter, Escape, Space, Other }

/// <summary>Where the remote connection stands.</summary>
public enum RemoteConnection { Off, Connecting, Online, Offline }

/// <summary>Why remote use is not available.</summary>
public enum RemoteUnavailable { SignedOut, NoGateway, Other }
