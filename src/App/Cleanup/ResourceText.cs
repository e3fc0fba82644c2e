/*
 * Loads the full text of an Avalonia asset at construction and exposes it as content that can
 * later be replaced with change notification.
 */
using System;
using System.IO;
using App.Text;
using App.Views;
using Avalonia.Platform;

namespace App.Cleanup;

public class ResourceText : ViewModelBase
{
    private string content;

    public string GetContent()
    {
        return content;
    }

    public void SetContent(string value)
    {
        content = value;
        OnPropertyChanged(StringTable.GetContentPropertyName());
    }

    public ResourceText()
    {
        // Reads the asset once; the stream and reader are both disposed when reading ends.
        using (Stream stream = AssetLoader.Open(new Uri(StringTable.GetResourceUri()), null))
        using (StreamReader reader = new StreamReader(stream))
        {
            content = reader.ReadToEnd();
        }
    }
}
