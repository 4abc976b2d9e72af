// Stand-in for the NuGet package MahApps.Metro, which the registry doesn't serve.
// Only what this project uses: MetroWindow as the base class of the EvalKit main window,
// here a plain WPF window (no metro chrome, no theme dictionaries needed).
using System.Windows;

namespace MahApps.Metro.Controls;

public class MetroWindow : Window
{
}
