namespace ZalleZo.LocalApp.Utils;

/// <summary>
/// Detects the installer through its named mutex.
/// </summary>
public static class InstallerDetector
{
    private static readonly string MUTEX_NAME = @"Global\gslocalsetup";

    public static bool InstallerIsRunning()
    {
        try
        {
            // Only the existence of the mutex matters; the handle is closed at once.
            var exists = Mutex.TryOpenExisting(MUTEX_NAME, out Mutex mutex);
            mutex?.Dispose();
            return exists;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied means the mutex exists, so the installer is treated as running.
            return true;
        }
        catch
        {
            return false;
        }
    }
}
