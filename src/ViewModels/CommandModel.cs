/*
 * Pairs an inherited Title with an ICommand, used as an entry in an action sheet's command list.
 */
using System.Windows.Input;

namespace Eureka.ViewModels
{
    public class CommandModel : BaseViewModel
    {
        public ICommand Command { get; set; }
    }
}
