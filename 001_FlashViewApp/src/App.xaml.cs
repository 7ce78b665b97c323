using System.Windows;

namespace FlashView.App;

/// <summary>The program's start.</summary>
public partial class App : Application
{
}
