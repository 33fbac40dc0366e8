using System.Windows;
using PRJ2_Extractor.Services;

namespace PRJ2_Extractor;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The program starts in the theme that Choice names.
        ThemeService.SetChoice(ThemeService.Choice);
    }
}
