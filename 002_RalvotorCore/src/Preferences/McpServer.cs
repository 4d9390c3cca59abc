namespace Ralvotor.Core.Preferences;

/// <summary>An MCP server Settings can show — name, detail, whether it is on.</summary>
/// <param name="Name">The key it is listed under in <c>mcp.json</c>.</param>
/// <param name="Detail">How it is started, or where it lives, as one line.</param>
/// <param name="Enabled">Whether a task can use it.</param>
public sealed record McpServer(string Name, string Detail, bool Enabled);
