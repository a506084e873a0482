using System.Windows;

namespace MultiViewApp;

public partial class MainWindow : Window
{
    // One service for the program's lifetime, so the session survives closing the account window.
    private readonly AccountService _accounts = new();

    public MainWindow()
    {
        InitializeComponent();
    }

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        new AccountWindow(_accounts) { Owner = this }.ShowDialog();
    }
}
