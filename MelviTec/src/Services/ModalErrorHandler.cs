namespace MelviTec.Services;

/// <summary>
/// Shows an error's message in an alert on the current Shell.
/// </summary>
public class ModalErrorHandler
{
    public void HandleError(Exception ex)
    {
        MainThread.BeginInvokeOnMainThread(() => Shell.Current?.DisplayAlertAsync("Error", ex.Message, "OK"));
    }
}
