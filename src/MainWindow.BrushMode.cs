/*
 * Brush states for the window: erase, restore or none.
 */
using System.Windows;

namespace TalmeLor;

public partial class MainWindow : Window
{
    enum BrushMode
    {
        Erase,
        Restore,
        None
    }
}
