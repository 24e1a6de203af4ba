/*
 * Holds an action sheet's cancel and destructive button captions and a bindable list of command
 * entries, which starts empty.
 */
using System.Collections.ObjectModel;

namespace Eureka.ViewModels
{
    public class ActionSheetViewModel : BaseViewModel
    {
        public string CancelText { get; set; }
        public string DestroyText { get; set; }
        /// <summary>
        /// The private setter keeps this one collection instance for bindings, so callers add or
        /// remove entries instead of replacing it.
        /// </summary>
        public ObservableCollection<CommandModel> Commands { get; private set; }

        public ActionSheetViewModel()
        {
            Commands = new ObservableCollection<CommandModel>();
        }
    }
}
