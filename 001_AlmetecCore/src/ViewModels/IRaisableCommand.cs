/*
 * Adds RaiseCanExecuteChanged to ICommand for commands whose availability is refreshed on demand.
 */
using System.Windows.Input;

namespace Almetec.Core.ViewModels;

public interface IRaisableCommand : ICommand
{
    void RaiseCanExecuteChanged();
}
