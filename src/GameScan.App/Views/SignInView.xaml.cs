using System.Windows;
using System.Windows.Controls;
using GameScan.App.ViewModels;

namespace GameScan.App.Views;

/// <summary>The sign-in view, both forms: browser sign-in, and email + password.</summary>
public partial class SignInView : UserControl
{
    /// <summary>Creates the view.</summary>
    public SignInView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Only the email form has a box to focus; the browser form has nothing to type into.
            if (DataContext is SignInViewModel { IsAccount: true })
            {
                UsernameBox.Focus();
            }
        };
    }

    // The password box has no bindable Password property, so the attempt is started here:
    // a command cannot reach it. The box is cleared even when the attempt fails, so a
    // wrong-password failure does not leave the password sitting on screen.
    private async void OnAccountSignInClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SignInViewModel signIn)
        {
            return;
        }

        // Copied before clearing; Clear empties the box and the Password value with it.
        var password = PasswordBox.Password;
        PasswordBox.Clear();
        // The view model gets only the password; the email is expected to come from its own
        // binding.
        await signIn.SignInWithAccountAsync(password);
    }
}
