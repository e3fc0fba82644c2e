/*
 * Shows recovered folder items in a read-only Avalonia DataGrid that is built in code and bound to
 * the view model's RecoverableEntries. As rows come into view, Mapped items are either marked
 * Skipped or handed to a SignatureScanner that works over the view model's result items;
 * StartLoading and StopLoading control that scanner. Selection and header clicks go to an
 * IResultsGridHandler. The view only records the sort column and direction, and the handler does
 * the sorting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using System.Collections.Generic;
using App.Errors;
using Imaging;
using ViewModels;
using FileFormats;
using Framework;
using DiskDigger.Collections;
namespace ApfsStructures
{
    public partial class ResultsGridView : UserControl
    {
        private IResultsGridHandler gridHandler;
        private SignatureScanner signatureScanner;
        public bool sortDescending;
        /// <summary>
        /// Null until InitializeComponent finds the grid in the name scope.
        /// </summary>
        internal DataGrid ResultsGrid;
        public IResultsGridHandler GridHandler
        {
            get => gridHandler;
            set => gridHandler = value;
        }

        public ResultsViewModel ViewModel = new ResultsViewModel();
        /// <summary>
        /// Column indexes match the order in BuildLayout. The default of 4 is the fifth column, and
        /// index 1 is the status column, which cannot be sorted.
        /// </summary>
        public int SortColumnIndex = 4;

        public ResultsGridView()
        {
            // This must run before the row events are attached, because ResultsGrid is only
            // assigned here.
            this.InitializeComponent(true);
            DataContext = ViewModel;
            ResultsGrid.LoadingRow += OnLoadingRow;
            ResultsGrid.UnloadingRow += OnUnloadingRow;
        }

        public void StartLoading()
        {
            // Stops any earlier scanner so that only one runs at a time. Each call makes a fresh
            // scanner over the current result items.
            signatureScanner?.Stop();
            signatureScanner = new SignatureScanner(ViewModel.GetResultItems(), false);
            signatureScanner.Start();
        }

        public void StopLoading()
        {
            signatureScanner?.Stop();
        }

        public void SetItems(SemiObservableCollectionWithThumbnail<FolderItem> e)
        {
            ViewModel.SetResultItems(e);
        }

        public void SelectAll()
        {
            ResultsGrid.SelectAll();
        }

        public void CollectSelectedItems(List<FolderItem> e)
        {
            foreach (object obj in ResultsGrid.SelectedItems)
                e.Add((FolderItem) obj);
        }

        private void OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Rows whose DataContext is not a FolderItem are ignored.
            if (!(e.Row.DataContext is FolderItem item)) return;
            if (item.Kind == EntryKind.Mapped)
            {
                // Mapped items are cast to DiskViewModel here. A row that is not expanded becomes
                // Skipped and is not queued, so it is not scanned again the next time its row
                // loads.
                if (!((DiskViewModel) item).IsExpanded())
                {
                    item.Kind = EntryKind.Skipped;
                    return;
                }
                signatureScanner?.Enqueue(item);
            }
        }

        private void OnUnloadingRow(object sender, DataGridRowEventArgs e)
        {
            if (!(e.Row.DataContext is FolderItem item)) return;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips events when nothing is selected, or while the item collection is being
            // changed, so the handler does not see selections from a rebuild in progress.
            if (ResultsGrid.SelectedItem == null || ViewModel.GetResultItems().IsChanging) return;
            var item = (FolderItem) ResultsGrid.SelectedItem;
            GridHandler?.OnItemSelected(item);
        }

        private void OnSorting(object sender, DataGridColumnEventArgs e)
        {
            if (e.Column == null) return;
            // Marking the event handled stops the grid from sorting by itself. The handler
            // re-sorts when OnSortRequested is called.
            e.Handled = true;
            int num;
            string tag = e.Column.Tag as string;
            // Each column tag maps to that column's index. A missing or unknown tag gives -1.
            if (tag == null)
                num = -1;
            else if (tag == Messages.aM())
                num = 0;
            else if (tag == Messages.ks())
                num = 2;
            else if (tag == Messages.Lq())
                num = 3;
            else if (tag == Messages.LR())
                num = 4;
            else if (tag == Messages.Lr())
                num = 5;
            else
                num = -1;
            // Clicking the current column flips the direction. With the default index 4 and
            // sortDescending false, clicking that column makes it true. Clicking column 2 instead
            // sets the index to 2 and always starts descending.
            if (SortColumnIndex == num)
            {
                sortDescending = !sortDescending;
            }
            else
            {
                SortColumnIndex = num;
                sortDescending = true;
            }
            GridHandler?.OnSortRequested();
        }
    }

    public partial class ResultsGridView : UserControl
    {
        public void InitializeComponent(bool loadLayout = true)
        {
            if (loadLayout) BuildLayout();
            INameScope nameScope = Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
            ResultsGrid = nameScope != null ? Avalonia.Controls.NameScopeExtensions.Find<DataGrid>(nameScope, Messages.kT()) : null;
        }

        private void BuildLayout()
        {
            var nameScope = new NameScope();
            var grid = new DataGrid();
            Content = grid;
            grid.Name = Messages.kT();
            nameScope.Register(Messages.kT(), grid);
            // The items come from the RecoverableEntries property of the DataContext, which the
            // constructor sets to ViewModel.
            grid.Bind(DataGrid.ItemsSourceProperty, new Binding("RecoverableEntries"));
            grid.SelectionChanged += OnSelectionChanged;
            grid.Sorting += OnSorting;
            grid.AutoGenerateColumns = false;
            grid.IsReadOnly = true;
            grid.CanUserReorderColumns = true;
            grid.CanUserResizeColumns = true;
            grid.CanUserSortColumns = true;
            grid.GridLinesVisibility = DataGridGridLinesVisibility.Vertical;
            grid.RowHeight = 24;

            grid.Columns.Add(CreateTextColumn(Messages.aM(), Messages.@as(), Messages.ku(), "NameText"));
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Tag = Messages.am(),
                Header = Messages.Ls(),
                CanUserSort = false,
                Width = ParseLength(Messages.LT()),
                CellTemplate = new FuncDataTemplate<object>((item, scope) => CreateStatusCell(scope))
            });
            grid.Columns.Add(CreateTextColumn(Messages.ks(), Messages.Gf(), Messages.Lt(), "SizeText"));
            grid.Columns.Add(CreateTextColumn(Messages.Lq(), Messages.LU(), Messages.kW(), "CreatedText"));
            grid.Columns.Add(CreateTextColumn(Messages.LR(), Messages.kv(), Messages.kW(), "ModifiedText"));
            grid.Columns.Add(CreateTextColumn(Messages.Lr(), Messages.Lu(), Messages.LV(), "PathText"));

            // The scope is attached to the control and then completed after every registration, so
            // that InitializeComponent can look the grid up by name.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        private static DataGridTextColumn CreateTextColumn(string tag, string header, string width, string path)
        {
            return new DataGridTextColumn
            {
                Tag = tag,
                Header = header,
                CanUserSort = true,
                Width = ParseLength(width),
                FontSize = 12,
                Binding = new Binding { Converter = Compression.MethodConverter.Instance, ConverterParameter = path }
            };
        }

        private static DataGridLength ParseLength(string value)
        {
            // Parses the invariant text form of a length, such as "Auto", "*" or a pixel number.
            return (DataGridLength) new DataGridLengthConverter().ConvertFromInvariantString(value);
        }

        /// <summary>
        /// Builds a cell with a colored dot and a status label. Both are bound to the row item.
        /// </summary>
        private static Control CreateStatusCell(INameScope scope)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var indicator = new Ellipse
            {
                Width = 14,
                Height = 14,
                Margin = new Thickness(4, 0, 4, 0)
            };
            indicator.Bind(Shape.FillProperty, new Binding("DisplayStatusColor"));
            panel.Children.Add(indicator);

            var statusText = new TextBlock
            {
                Name = Messages.afy(),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            // The template may pass a null scope, and then the label is not registered.
            scope?.Register(Messages.afy(), statusText);
            statusText.Bind(TextBlock.TextProperty, new Binding("DisplayStatus"));
            panel.Children.Add(statusText);

            return panel;
        }

        public interface IResultsGridHandler
        {
            void OnSortRequested();
            void OnItemSelected(FolderItem p0);
        }
    }
}
