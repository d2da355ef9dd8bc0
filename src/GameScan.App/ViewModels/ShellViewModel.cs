using GameScan.Core.Auth;

namespace GameScan.App.ViewModels;

/// <summary>
/// Decides which screen is showing: sign-in until there is a session worth using, then the
/// library. The only place the two screens are wired together.
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    private readonly IAuthSession _session;
    private readonly Func<Action, SignInViewModel> _createSignIn;
    private readonly Func<Action<string?>, LibraryViewModel> _createLibrary;
    private object? _currentView;
    private bool _isSignedIn;
    private string? _userName;

    public ShellViewModel(
        IAuthSession session,
        Func<Action, SignInViewModel> createSignIn,
        Func<Action<string?>, LibraryViewModel> createLibrary,
        string version,
        Updates.IAppUpdater updater)
    {
        _session = session;
        _createSignIn = createSignIn;
        _createLibrary = createLibrary;

        SignOutCommand = new AsyncRelayCommand(SignOutAsync);
        // The updater asks IsWorking lazily, so it always sees the current screen.
        Updates = new UpdateViewModel(version, updater, () => IsWorking);
    }

    public UpdateViewModel Updates { get; }

    /// <summary>True while the library screen is scanning or syncing — restarting then would discard that work.</summary>
    public bool IsWorking =>
        CurrentView is LibraryViewModel library && (library.IsScanning || library.IsSyncing);

    /// <summary>The screen the content area is showing right now.</summary>
    public object? CurrentView
    {
        get => _currentView;
        private set
        {
            // Captured before the set so the handler can be moved from the old library to the new
            // one. The old library would otherwise keep this shell reachable and keep raising busy
            // changes.
            var previous = _currentView;
            if (!SetProperty(ref _currentView, value))
            {
                return;
            }

            if (previous is LibraryViewModel oldLibrary)
            {
                oldLibrary.PropertyChanged -= OnLibraryChanged;
            }

            if (value is LibraryViewModel library)
            {
                library.PropertyChanged += OnLibraryChanged;
            }

            // Raised on every screen change, since leaving a library mid-scan changes IsWorking
            // too.
            Updates.NotifyBusyChanged();
        }
    }

    public bool IsSignedIn
    {
        get => _isSignedIn;
        private set => SetProperty(ref _isSignedIn, value);
    }

    public string? UserName
    {
        get => _userName;
        private set => SetProperty(ref _userName, value);
    }

    public AsyncRelayCommand SignOutCommand { get; }

    /// <summary>
    /// Raised on the UI thread after a sign-in worked. The window uses it to bring itself
    /// back, since it is hidden to the system tray the rest of the time.
    /// </summary>
    public event EventHandler? SignInCompleted;

    /// <summary>Called once the window exists: restore a saved session, or sign in first.</summary>
    public async Task StartAsync()
    {
        if (await _session.TryRestoreAsync(CancellationToken.None))
        {
            ShowLibrary();
            return;
        }

        ShowSignIn();
    }

    private void ShowLibrary()
    {
        // ShowSignIn is passed as the session-expired callback, which is how a rejected session
        // gets back to the sign-in screen.
        var library = _createLibrary(ShowSignIn);
        UserName = _session.DisplayName;
        IsSignedIn = true;
        CurrentView = library;

        // The library screen is useful before this arrives; the welcome text simply
        // waits a moment rather than holding the screen back.
        _ = library.LoadProfileAsync();
    }

    private void ShowSignIn(string? notice = null)
    {
        var signIn = _createSignIn(OnSignInCompleted);
        // Carries the session-expired message onto the new sign-in screen; null shows no error.
        signIn.ErrorMessage = notice;
        IsSignedIn = false;
        UserName = null;
        CurrentView = signIn;
    }

    private void OnLibraryChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties feed IsWorking, so the other changes are ignored.
        if (e.PropertyName is nameof(LibraryViewModel.IsScanning) or nameof(LibraryViewModel.IsSyncing))
        {
            Updates.NotifyBusyChanged();
        }
    }

    private void OnSignInCompleted()
    {
        ShowLibrary();
        SignInCompleted?.Invoke(this, EventArgs.Empty);
    }

    private async Task SignOutAsync()
    {
        await _session.SignOutAsync(CancellationToken.None);
        // Runs after sign-out has finished, so the sign-in screen never appears while the session
        // is still active.
        ShowSignIn();
    }
}
