using System.Windows;

namespace MultiViewApp;

public partial class App : Application
{
}
