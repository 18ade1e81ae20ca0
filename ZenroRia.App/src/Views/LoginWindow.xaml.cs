/*
 * Hosts the sign-in view model and connects it to the app. A deep link that arrived before the
 * window loaded is taken from the app on Loaded, and later ones come through DeepLinkReceived. A
 * successful sign-in opens the main window and closes this one, and both subscriptions are removed
 * on Closed.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ZenroRia.App.ViewModels;

namespace ZenroRia.App.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;

        var app = (App)Application.Current;
        app.DeepLinkReceived += OnDeepLinkReceived;
        Loaded += async (_, _) =>
        {
            if (app.ConsumePendingDeepLink() is { } uri)
                await _viewModel.HandleDeepLinkAsync(uri);
        };
        // A sign-in that completes after the window closed opens nothing.
        Closed += (_, _) =>
        {
            app.DeepLinkReceived -= OnDeepLinkReceived;
            _viewModel.LoginSucceeded -= OnLoginSucceeded;
        };
        _viewModel.LoginSucceeded += OnLoginSucceeded;
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so it is copied into the view model on every change.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e) => _viewModel.Password = PasswordInput.Password;

    private async void OnDeepLinkReceived(object? sender, string uri)
    {
        // Taken here, so a later window does not handle the same link again.
        ((App)Application.Current).ConsumePendingDeepLink();
        await _viewModel.HandleDeepLinkAsync(uri);
    }

    private void OnLoginSucceeded(object? sender, EventArgs e)
    {
        ((App)Application.Current).OnSignedIn();
        // The main window is resolved here only after the session has started and OnSignedIn has
        // run.
        App.Services.GetRequiredService<MainWindow>().Show();
        Close();
    }
}
