using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace EvteZa.Core;

/// <summary>
/// The WPF clipboard's file drop list, for files through the clipboard. It is created on the UI
/// thread and polls there, because the clipboard belongs to that thread; Windows only.
/// </summary>
internal sealed class FileClipboard : IDisposable
{
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _timer;
    private string[] _seen = [];

    /// <summary>Calls copied with each new list of files copied to the clipboard.</summary>
    internal FileClipboard(Action<string[]> copied)
    {
        // What is on the clipboard already was copied before the session and is not sent.
        _seen = Read();
        _timer = new(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            var files = Read();
            if (!files.SequenceEqual(_seen))
            {
                _seen = files;
                if (files.Length > 0)
                {
                    copied(files);
                }
            }
        }, _dispatcher);
    }

    /// <summary>Puts received files on the clipboard; they count as seen, so they are not sent back.</summary>
    internal Task PutAsync(string[] files) => _dispatcher.InvokeAsync(() =>
    {
        var list = new StringCollection();
        list.AddRange(files);
        Clipboard.SetFileDropList(list);
        _seen = files;
    }).Task;

    public void Dispose() => _dispatcher.InvokeAsync(_timer.Stop);

    private string[] Read()
    {
        try
        {
            return Clipboard.ContainsFileDropList()
                ? Clipboard.GetFileDropList().Cast<string>().Where(File.Exists).ToArray()
                : [];
        }
        catch (ExternalException)
        {
            // Another program holds the clipboard; look again on the next tick.
            return _seen;
        }
    }
}
