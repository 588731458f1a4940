using System.Windows;

namespace Manager {
    public partial class App : Application {
    }
}
