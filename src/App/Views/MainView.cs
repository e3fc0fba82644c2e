using App.Errors;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Compression;
using Framework;
using Imaging;

namespace App.Views
{
    public partial class MainView : UserControl, IExportHost, CarouselItemOne.ICarouselItemOneHost, ResultsGridView.IResultsGridHandler, ImageGridView.ISelectionListener, FileListView.IFileListHost, ThumbnailGridView.ISelectionHandler
    {
        /// <summary>
        /// A name missing from the layout leaves its field null, even for the four panels marked
        /// non-null.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
        public void InitializeComponent(bool i=true)
        {
            if (i)
            {
                LoadComponent(this);
            }


            var _ = this.FindNameScope();
            this.SettingsMenuItem = _?.Find<Avalonia.Controls.MenuItem>(Messages.MZ());
            this.ExitMenuItem=_?.Find<Avalonia.Controls.MenuItem>(Messages.Mz());
            this.HelpMenuItem=_?.Find<Avalonia.Controls.MenuItem>(Messages.mA());
            this.AboutMenuItem=_?.Find<Avalonia.Controls.MenuItem>(Messages.ma());
            this.FirstTabItem=_?.Find<Avalonia.Controls.TabItem>(Messages.mv());
            this.SaveButton=_?.Find<Avalonia.Controls.Button>(Messages.mW());
            this.CancelButton=_?.Find<Avalonia.Controls.Button>(Messages.aMq());
            this.ResetButton=_?.Find<Avalonia.Controls.Button>(Messages.aMR());
            this.StatusTextBlock=_?.Find<Avalonia.Controls.TextBlock>(Messages.aMr());
            this.ApplyButton=_?.Find<Avalonia.Controls.Button>(Messages.aMS());
            this.ModeComboBox=_?.Find<Avalonia.Controls.ComboBox>(Messages.aMs());
            this.RefreshButton=_?.Find<Avalonia.Controls.Button>(Messages.aMT());
            this.OpenButton=_?.Find<Avalonia.Controls.Button>(Messages.aMt());
            this.ThemeComboBox=_?.Find<Avalonia.Controls.ComboBox>(Messages.aMU());
            this.MainTabControl=_?.Find<Avalonia.Controls.TabControl>(Messages.aMu());
            this.SecondTabItem=_?.Find<Avalonia.Controls.TabItem>(Messages.aMV());
            this.StatusEllipse=_?.Find<Avalonia.Controls.Shapes.Ellipse>(Messages.aMv());
            this.TitleTextBlock=_?.Find<Avalonia.Controls.TextBlock>(Messages.aMW());
            this.SelectionComboBox=_?.Find<Avalonia.Controls.ComboBox>(Messages.aMw());
            this.LanguageComboBox=_?.Find<Avalonia.Controls.ComboBox>(Messages.aMX());
            this.HeaderCarousel=_?.Find<Avalonia.Controls.Carousel>(Messages.aMx());
            this.PrimaryPanel= (_?.Find<ResultsGridView>(Messages.aMY()))!;
            this.SecondaryPanel= (_?.Find<CarouselItemOne>(Messages.aMy()))!;
            this.TertiaryPanel= (_?.Find<ImageGridView>(Messages.aMZ()))!;
            this.ThirdTabItem=_?.Find<Avalonia.Controls.TabItem>(Messages.aMz());
            this.PulseEllipse=_?.Find<Avalonia.Controls.Shapes.Ellipse>(Messages.amA());
            this.CaptionTextBlock=_?.Find<Avalonia.Controls.TextBlock>(Messages.ama());
            this.NavigationTabStrip=_?.Find<Avalonia.Controls.Primitives.TabStrip>(Messages.amB());
            this.NavigationTabStripItem=_?.Find<Avalonia.Controls.Primitives.TabStripItem>(Messages.amb());
            this.FooterCarousel=_?.Find<Avalonia.Controls.Carousel>(Messages.amC());
            this.SidePanel= (_?.Find<FileListView>(Messages.amc()))!;
            this.ToolbarPanel= (_?.Find<ThumbnailGridView>(Messages.amD()))!;
            this.ContentPanel=_?.Find<Avalonia.Controls.Panel>(Messages.amd());
        }
        private void ResetView()
        {
            if (isInitialized)
                return;

            pageHost.C();
            pageHost.A(0.0);
            pageHost.A(Localizer.A(Messages.amE()));
            pageHost.A(false);

            resultStore.B();
            this.ApplyRefresh(Commands.RefreshMode.xF);
            pageHost.C();
            pageHost.Cursor = Cursor.Default;
            ApplyButton.IsEnabled = true;
            SelectionComboBox.IsEnabled = true;
            LanguageComboBox.IsEnabled = true;
            // The filter choice falls back to the first entry only when BZ is zero; otherwise the
            // current selection is kept.
            if (resultStore.BZ == 0)
                SelectionComboBox.SelectedIndex = 0;
            // The indicator shows only when b() is positive; zero hides it.
            StatusEllipse.IsVisible = resultStore.b() > 0;
            this.ResumeScan();
        }
    }
}
