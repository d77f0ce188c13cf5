using System.Windows;

namespace QualaRix
{
    public partial class App : Application
    {
    }
}
