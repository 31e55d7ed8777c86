using System.Windows;

namespace QuabeZo
{
    public partial class App : Application
    {
    }
}
