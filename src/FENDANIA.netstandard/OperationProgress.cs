/*
 * Holds the busy flag and message of a long operation for data binding, and raises a property
 * change for each value it sets. NavigationContext carries a single OfflineMode flag.
 */
namespace FENDANIA
{
    public class OperationProgress : Core.PCL.DataContext
    {
        public bool IsRunning { get; private set; }

        public string Message { get; private set; }

        public void Begin()
        {
            IsRunning = true;
            OnPropertyChanged(nameof(IsRunning));
        }

        public void SetMessage(string message)
        {
            Message = message;
            OnPropertyChanged(nameof(Message));
        }

        public void End()
        {
            IsRunning = false;
            // End clears the message as well, so a later Begin without SetMessage shows no
            // message.
            Message = null;
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(Message));
        }
    }

    public class NavigationContext
    {
        public bool OfflineMode { get; set; }
    }
}
