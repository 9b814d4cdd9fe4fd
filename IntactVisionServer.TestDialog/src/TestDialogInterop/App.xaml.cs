using System.Windows;

namespace IntactVisionServer.TestDialogInterop
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
