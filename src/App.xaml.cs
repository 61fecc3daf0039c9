using System.Windows;

namespace backuper {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
