using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralvotor.Core.Kernel;

/// <summary>
/// The kernel's <c>host.*</c> requests, answered from the host's storage. Runs on the thread that
/// reads the kernel; an unknown method, or missing parameters, is answered with null.
/// </summary>
public static class HostRequests
{
    public static JsonNode? Answer(IHostServices host, string method, JsonElement parameters)
    {
        switch (method)
        {
            case "host.readSignIn":
                return host.ReadSignIn() is var (saved, refreshToken)
                    ? new JsonObject { ["email"] = saved, ["refreshToken"] = refreshToken }
                    : null;
            case "host.saveSignIn" when Json.Str(parameters, "email") is { } email
                                        && Json.Str(parameters, "refreshToken") is { } token:
                host.SaveSignIn(email, token);
                return true;
            case "host.deleteSignIn":
                host.DeleteSignIn();
                return true;
            case "host.trash" when Json.Str(parameters, "path") is { } path:
                return host.Trash(path);
            default:
                Log.Write($"kernel: {method} is not answered here");
                return null;
        }
    }
}
