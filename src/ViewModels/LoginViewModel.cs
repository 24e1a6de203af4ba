/*
 * Backs the sign-in form: it validates username, password and vendor as each one changes, and
 * sends them to HttpAuthService.LoginAsync when LoginCommand runs. Validation errors and the
 * IsBusy flag both feed the command's can-execute state, so the button is disabled while a login
 * is pending or a known error remains. A successful login navigates to the Documents route. A
 * failure or an exception puts its message in LoginError, which is cleared again whenever the
 * error set changes.
 */
using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;
using System.ComponentModel.DataAnnotations;

namespace Eureka.ViewModels
{
    public class LoginViewModel : ValidatableViewModel
    {
        private readonly Guid? _debugInstallId;
        private string _loginError;
        private string _password;
        private Company _selectedVendor;

        // We need this since its the getting the task type for selection, MAUI binding only seems to
        // let you select values from the Company.Name value because of the implict conversion to string
        public string SelectedVendorDisplayText => SelectedVendor?.Name ?? "Select an option";
        
        private string _username;

        public LoginViewModel()
        {
            Title = "Sign In";

            // The async void lambda logs its own exceptions because nothing awaits it. The
            // can-execute check skips validation, so it only reflects errors that are already
            // recorded.
            LoginCommand = new Command(async void () =>
                                       {
                                           try
                                           {
                                               await ExecuteLogin();
                                           }
                                           catch (Exception ex)
                                           {
                                               AppLogger.Logger.Error(ex);
                                           }
                                       }, () => CanExecuteLogin());
        }

        public IReadOnlyList<Company> Vendors => Company.AllCompanies;

        public Command LoginCommand { get; }


        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value, onChanged: () => Validate(ValidateUsername, nameof(Username)));
        }


        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value, onChanged: () => Validate(ValidatePassword, nameof(Password)));
        }

        public Company SelectedVendor
        {
            get => _selectedVendor;
            set => SetProperty(ref _selectedVendor,
                               value,
                               onChanged: () =>
                               {
                                   Validate(ValidateVendor, nameof(SelectedVendor));
                                   OnPropertyChanged(nameof(SelectedVendorDisplayText));
                               });
        }

        public string LoginError
        {
            get => _loginError;
            set => SetProperty(ref _loginError, value);
        }

        protected override void OnIsBusyChanged()
        {
            LoginCommand.ChangeCanExecute();
        }

        public async Task ExecuteLogin()
        {
            // Passing true reruns all three validators here, so fields the user never touched are
            // still checked before sending. For example, an empty form records three errors and
            // returns without making a request.
            if (!CanExecuteLogin(true))
            {
                return;
            }

            try
            {
                IsBusy = true;

                // Id falls back to a fresh Guid on every attempt when _debugInstallId is null.
                // Company is the selected vendor's ID, or null when no vendor is selected.
                LoginRequest request = new LoginRequest
                {
                    Id = _debugInstallId ?? Guid.NewGuid(), Login = Username, Password = Password, Company = SelectedVendor?.ID
                };

                var result = await HttpAuthService.LoginAsync(request);
                if (result.Succeeded)
                {
                    // The triple-slash route is absolute, so Documents replaces the navigation
                    // stack instead of being pushed on top of the login page.
                    await Shell.Current.GoToAsync("///Documents");
                }
                else
                {
                    LoginError = result.Message;
                }
            }
            catch (Exception ex)
            {
                LoginError = ex.Message;
            }
            finally
            {
                // Resetting IsBusy in finally re-enables the command through OnIsBusyChanged, even
                // when the login call throws.
                IsBusy = false;
            }
        }

        private bool CanExecuteLogin(bool runValidation = false)
        {
            if (IsBusy)
            {
                return false;
            }

            if (runValidation)
            {
                Validate(ValidateUsername, nameof(Username));
                Validate(ValidatePassword, nameof(Password));
                Validate(ValidateVendor, nameof(SelectedVendor));
            }

            // Without validation this returns true for a fresh form, because no errors exist until
            // a field has been validated.
            return !HasErrors;
        }

        private IEnumerable<string> ValidateUsername()
        {
            if (string.IsNullOrWhiteSpace(Username))
            {
                yield return "Please enter an email address";
            }
        }

        private IEnumerable<string> ValidatePassword()
        {
            if (string.IsNullOrWhiteSpace(Password))
            {
                yield return "Please enter a password";
            }
        }

        private IEnumerable<string> ValidateVendor()
        {
            if (SelectedVendor == null)
            {
                yield return "Please select a vendor.";
            }
        }

        protected override void OnErrorsChanged(System.ComponentModel.DataErrorsChangedEventArgs args)
        {
            base.OnErrorsChanged(args);
            // Any change in the validation errors wipes the previous server message, so an old
            // login failure does not linger while the user edits the form.
            LoginError = "";
            LoginCommand.ChangeCanExecute();
        }
    }
}
