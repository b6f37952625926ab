using MelviTec.Services;

namespace MelviTec.Utilities;

public static class TaskUtilities
{
    /// <summary>
    /// Runs the task without awaiting it; a fault goes to the error handler.
    /// </summary>
    public static async void FireAndForgetSafeAsync(this Task task, ModalErrorHandler? handler = null)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            handler?.HandleError(ex);
        }
    }
}
