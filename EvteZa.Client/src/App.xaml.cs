using System.Windows;

namespace EvteZa.Client;

public partial class App : Application
{
}
