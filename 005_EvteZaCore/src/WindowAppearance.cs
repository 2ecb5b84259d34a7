using System.Windows;

namespace EvteZa.Core;

public static class WindowAppearance
{
    public static void UseDarkCaption(Window window) => throw new NotImplementedException();
}
