using System.Windows;

namespace solrara
{
    public partial class App : Application
    {
    }
}
