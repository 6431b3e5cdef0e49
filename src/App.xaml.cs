using System.Windows;

namespace TalreVio
{
    public partial class App : Application
    {
    }
}
