using GameScan.Core.Auth;
using GameScan.Core.Configuration;

namespace GameScan.App.ViewModels;

/// <summary>
/// The sign-in screen for the method this server shows.
/// </summary>
public sealed class SignInViewModel : ObservableObject, IDisposable
{
    private readonly Func<CancellationToken, Task> _signInWithCaldeTor;
    private readonly Func<string, string, CancellationToken, Task> _signInWithAccount;
    private readonly Action _signedIn;
    private CancellationTokenSource? _cancellation;
    private string? _errorMessage;
    private bool _isBusy;
    private string _username = string.Empty;

    public SignInViewModel(
        SignInMethod method,
        string? serverNote,
        Func<CancellationToken, Task> signInWithCaldeTor,
        Func<string, string, CancellationToken, Task> signInWithAccount,
        Action signedIn)
    {
        IsCaldeTor = method == SignInMethod.CaldeTor;
        ServerNote = serverNote;

        _signInWithCaldeTor = signInWithCaldeTor;
        _signInWithAccount = signInWithAccount;
        _signedIn = signedIn;

        SignInWithCaldeTorCommand = new AsyncRelayCommand(() => RunAsync(_signInWithCaldeTor));
        // Cancel only signals the token; RunAsync treats the resulting cancellation as a quiet
        // return to ready.
        CancelCommand = new RelayCommand(() => _cancellation?.Cancel());
    }

    /// <summary>True when this server shows the CaldeTor button rather than a form.</summary>
    public bool IsCaldeTor { get; }

    /// <summary>Set for the other server, inverted, so the XAML does not need converters.</summary>
    public bool IsAccount => !IsCaldeTor;

    /// <summary>What the server says about one-time registration, when it says anything.</summary>
    public string? ServerNote { get; }

    public bool HasServerNote => !string.IsNullOrEmpty(ServerNote);

    public AsyncRelayCommand SignInWithCaldeTorCommand { get; }

    public RelayCommand CancelCommand { get; }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    /// <summary>What the person is told when sign-in fails or a session has ended.</summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsIdle));
            }
        }
    }

    public bool IsIdle => !IsBusy;

    /// <summary>Called with the password only, which is never kept anywhere but this method's stack.</summary>
    public Task SignInWithAccountAsync(string password) =>
        RunAsync(cancellationToken => _signInWithAccount(Username, password, cancellationToken));

    private async Task RunAsync(Func<CancellationToken, Task> signIn)
    {
        // Ignores a second sign-in while one is running, since both buttons share this method.
        if (IsBusy)
        {
            return;
        }

        // The previous source is disposed before being replaced, so each attempt gets a fresh
        // token that a stale Cancel cannot have set.
        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();

        ErrorMessage = null;
        IsBusy = true;
        try
        {
            await signIn(_cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // The person started over; the screen is back to ready with nothing wrong said.
            return;
        }
        catch (AuthException error)
        {
            ErrorMessage = error.Message;
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Only reached on success; the catch blocks return, and anything else propagates without
        // calling it.
        _signedIn();
    }

    public void Dispose()
    {
        _cancellation?.Dispose();
    }
}
