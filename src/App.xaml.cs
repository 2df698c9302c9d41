using System.Windows;

namespace AlleVex
{
    public partial class App : Application
    {
    }
}
