using System;
using Avalonia.Markup.Xaml;

namespace App.Views
{
    /// <summary>
    /// A picture of the program's art by name, for a layout's Source: the art is not shipped, so
    /// a missing one is the blank placeholder DiskDigger.App.LoadBitmap gives.
    /// </summary>
    public class AssetExtension : MarkupExtension
    {
        private readonly string name;

        public AssetExtension(string name)
        {
            this.name = name;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return DiskDigger.App.LoadBitmap(name);
        }
    }
}
