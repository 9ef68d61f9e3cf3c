/*
 * Shows the notice chosen by a MessageManager.MessageTypes value, owned by the given window.
 */
namespace Alvario.Common.Interfaces;

using System.Windows;

public interface IMessageManager
{
    void ShowMessage(MessageManager.MessageTypes type, Window owner);
}
