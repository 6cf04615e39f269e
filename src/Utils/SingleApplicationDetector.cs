/*
 * Reports whether the named global mutex already exists, and if not, creates it so that later
 * launches find it. Being denied access counts as running, while any other error counts as not
 * running.
 */
namespace ZalleZo.LocalApp.Utils;

public static class SingleApplicationDetector
{
    private static readonly string MUTEX_NAME = @"Global\gslocalapp";
    private static Mutex? mutex;

    public static bool IsRunning()
    {
        try
        {
            if (Mutex.TryOpenExisting(MUTEX_NAME, out var _))
            {
                return true;
            }

            // The handle is kept in a static field so the mutex lives until Close or process exit.
            // Later IsRunning calls then see it.
            mutex = new Mutex(initiallyOwned: false, name: MUTEX_NAME);
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch
        {
            return false;
        }

        return false;
    }

    public static void Close()
    {
        if (mutex != null)
        {
            mutex.Close();
            mutex = null;
        }
    }
}
