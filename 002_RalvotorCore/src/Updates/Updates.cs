using System.Text.Json;

namespace Ralvotor.Core.Updates;

/// <summary>What the updater says to the surfaces that show it.</summary>
public enum UpdatePhase { Off, Idle, Checking, UpToDate, Downloading, Ready, Failed }

/// <summary>
/// Why the updater is off, so each surface names the right cause.
/// </summary>
public enum OffReason { None, Debug, NotInstalled }
