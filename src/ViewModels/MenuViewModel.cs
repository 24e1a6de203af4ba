/*
 * Gives the menu a logout command that closes the whole application; every read of LogoutCommand
 * builds a new Command.
 */
using System.Windows.Input;

using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;

namespace Eureka.ViewModels
{
    public class MenuViewModel
    {
        public ICommand LogoutCommand
        {
            get { return new Command(OnLogout); }
        }

        private void OnLogout()
        {
            Application.Current.Quit();
        }
    }
}
