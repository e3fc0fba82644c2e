/*
 * Reads a bundled text asset into Text once at construction; later sets replace it and notify
 * bindings.
 */
using System;
using System.IO;
using Avalonia.Platform;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels;

public class TextAssetViewModel : ViewModelBase
{
    public string Text
    {
        get => _caption;
        set
        {
            _caption = value;
            OnPropertyChanged(Messages.agt());
        }
    }

    public TextAssetViewModel()
    {
        // The stream and reader are disposed once the whole content has been read into _caption.
        using (var stream = AssetLoader.Open(new Uri(Messages.agU())))
        using (var reader = new StreamReader(stream))
        {
            _caption = reader.ReadToEnd();
        }
    }

    private string _caption;
}
