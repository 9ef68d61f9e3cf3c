namespace Alvario.Common;

using System.Windows;

using Interfaces;

/// <summary>
/// Shows the program's notices in a message box owned by the given window.
/// </summary>
public class MessageManager : IMessageManager
{
    public enum MessageTypes
    {
        ScheduleAtNextBoot
    }

    public void ShowMessage(MessageTypes type, Window owner)
    {
        switch (type)
        {
            case MessageTypes.ScheduleAtNextBoot:
                MessageBox.Show(owner, "Some items are in use and will be removed when the computer restarts.", "Uninstall", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
        }
    }
}
