using System.Windows;

namespace RENDANOR.CmmIV.GUI
{
    public partial class App : Application
    {
    }
}
