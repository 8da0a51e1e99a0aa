using System.Windows;

namespace MimeLix.Windows;

public partial class App : Application
{
}
