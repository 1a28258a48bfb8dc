/*
 * Keeps the relay session token in one file under the app's data folder, so a signed-in account
 * survives a restart. The file is replaced through a temporary file, and a missing or unreadable
 * file reads as no session.
 */
namespace Bradezo.Core;

public sealed class CredentialStore(string dataDir)
{
    private string SessionPath => Path.Combine(dataDir, "session");

    public string? LoadSession()
    {
        try { return File.ReadAllText(SessionPath).Trim() is { Length: > 0 } value ? value : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void SaveSession(string session)
    {
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(SessionPath + ".tmp", session);
        File.Move(SessionPath + ".tmp", SessionPath, true);
    }

    public void ClearSession() => File.Delete(SessionPath);
}
