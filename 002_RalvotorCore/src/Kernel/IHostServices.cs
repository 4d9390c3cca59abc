namespace Ralvotor.Core.Kernel;

/// <summary>
/// The host's storage: the saved sign-in, and moving files to the trash.
/// </summary>
public interface IHostServices
{
    /// The saved sign-in, or null when there is none.
    (string email, string refreshToken)? ReadSignIn();

    /// <summary>
    /// Replaces any saved sign-in; ReadSignIn returns this pair afterwards.
    /// </summary>
    void SaveSignIn(string email, string refreshToken);

    /// <summary>
    /// Afterwards ReadSignIn gives null.
    /// </summary>
    void DeleteSignIn();

    /// Trash a file or a folder; false on refusal.
    bool Trash(string path);
}
