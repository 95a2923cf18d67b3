using System.Windows;
using System.CodeDom.Compiler;

namespace Registration
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
