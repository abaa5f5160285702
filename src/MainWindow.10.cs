using System.Windows;

namespace Alletia;

sealed partial class MainWindow : Window
{
}
