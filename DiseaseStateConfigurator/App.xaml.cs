using System.Windows;

namespace DiseaseStateConfigurator
{
    public partial class App : Application
    {
    }
}
