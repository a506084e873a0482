/*
 * A WPF window that shows either a sign-in/register form or a signed-in panel, depending on
 * AccountService state. _registerMode chooses the form's labels and whether a submit registers
 * first. Submit_Click validates input, disables the buttons through SetBusy, then registers if
 * needed and always logs in. Network and API failures are sent to the error box. Logout_Click
 * returns the window to the login form.
 */
using System.Net.Http;
using System.Windows;

namespace MultiViewApp;

public partial class AccountWindow : Window
{
    private readonly AccountService _accounts;
    /// <summary>
    /// False means login mode; only SwitchMode_Click flips it and Logout_Click resets it.
    /// </summary>
    private bool _registerMode;

    public AccountWindow(AccountService accounts)
    {
        InitializeComponent();
        _accounts = accounts;
        ShowCurrentState();
    }

    private void ShowCurrentState()
    {
        FormPanel.Visibility = _accounts.IsSignedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPanel.Visibility = _accounts.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;

        // When signed out, the title and subtitle stay as the current form mode last set them.
        if (_accounts.CurrentUser is null)
        {
            return;
        }

        txtTitle.Text = "Mi cuenta";
        txtSubtitle.Text = "Administra tu sesión de PeldeVel MultiView.";
        txtUserName.Text = _accounts.CurrentUser.DisplayName;
        txtUserEmail.Text = _accounts.CurrentUser.Email;
        // Avatar letter from the first character: "maría" gives "M", and a blank display name
        // falls back to "U".
        txtInitial.Text = string.IsNullOrWhiteSpace(_accounts.CurrentUser.DisplayName)
            ? "U"
            : _accounts.CurrentUser.DisplayName[..1].ToUpperInvariant();
    }

    private void SwitchMode_Click(object sender, RoutedEventArgs e)
    {
        _registerMode = !_registerMode;
        NameField.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
        txtPasswordHelp.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
        txtTitle.Text = _registerMode ? "Crea tu cuenta" : "Bienvenido de nuevo";
        txtSubtitle.Text = _registerMode
            ? "Guarda y sincroniza tu espacio de trabajo."
            : "Inicia sesión para sincronizar tus preferencias.";
        btnSubmit.Content = _registerMode ? "Crear cuenta" : "Iniciar sesión";
        btnSwitch.Content = _registerMode
            ? "¿Ya tienes cuenta? Iniciar sesión"
            : "¿No tienes cuenta? Crear cuenta";
        HideError();
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        var email = txtEmail.Text.Trim();
        var password = txtPassword.Password;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("Escribe tu correo y contraseña.");
            return;
        }

        // Register-only rules, checked on the trimmed name: "Al" fails with 2 characters, and so
        // does a 9-character password.
        if (_registerMode && (txtName.Text.Trim().Length < 3 || password.Length < 10))
        {
            ShowError("El nombre debe tener al menos 3 caracteres y la contraseña al menos 10.");
            return;
        }

        SetBusy(true);

        try
        {
            if (_registerMode)
            {
                await _accounts.RegisterAsync(txtName.Text.Trim(), email, password);
                // The account now exists, so a retry after a failed login must sign in, not register.
                // Switching resets the button label, so the busy state is shown again for the login.
                SwitchMode_Click(sender, e);
                SetBusy(true);
            }

            // Runs in both modes, so a registration always ends in a login with the same
            // credentials.
            await _accounts.LoginAsync(email, password);
            txtPassword.Clear();
            ShowCurrentState();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowError("No se pudo conectar con PeldeVel. Confirma que Apache y MariaDB estén iniciados.");
        }
        catch (AccountApiException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Restores the button label from _registerMode.
            SetBusy(false);
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // LogoutAsync always clears local state, so the form is reset unconditionally afterwards.
        await _accounts.LogoutAsync();
        _registerMode = false;
        NameField.Visibility = Visibility.Collapsed;
        txtPasswordHelp.Visibility = Visibility.Collapsed;
        btnSubmit.Content = "Iniciar sesión";
        btnSwitch.Content = "¿No tienes cuenta? Crear cuenta";
        txtTitle.Text = "Bienvenido de nuevo";
        txtSubtitle.Text = "Inicia sesión para sincronizar tus preferencias.";
        SignedInPanel.Visibility = Visibility.Collapsed;
        FormPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The idle label is recomputed from _registerMode, not restored from a saved value.
    /// </summary>
    private void SetBusy(bool busy)
    {
        btnSubmit.IsEnabled = !busy;
        btnSwitch.IsEnabled = !busy;
        btnSubmit.Content = busy
            ? "Conectando…"
            : _registerMode ? "Crear cuenta" : "Iniciar sesión";
    }

    private void ShowError(string message)
    {
        txtError.Text = message;
        ErrorBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Called at the start of each submit and each mode switch, so an old error never stays visible
    /// during a new attempt.
    /// </summary>
    private void HideError() => ErrorBox.Visibility = Visibility.Collapsed;
}
