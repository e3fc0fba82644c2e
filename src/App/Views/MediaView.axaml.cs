/*
 * Shows file entries in a grid through `itemsRepeater` and manages which of them are selected. The
 * constructor binds `ViewModel` as the data context. Outside the designer, it hooks the repeater's
 * prepare and clear events. These tag each realized element with its index and register or
 * unregister its entry with the adapter. A tap is mapped back to an entry through the tagged
 * parent panel. It then applies plain, Ctrl or Shift selection, notifies the collection and passes
 * the entry to `SelectionHandler`.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

using App.Cleanup;
using DiskDigger.Collections;
using Support;

namespace App.Views;

public partial class PhotoGalleryView : UserControl
{
    /// <summary>
    /// Интерфейс для обработки выбора элемента
    /// </summary>
    public interface ISelectionHandler
    {
        void HandleItemTapped(FileEntry item);
    }

    /// <summary>
    /// ViewModel с данными для отображения
    /// </summary>
    public EntryGridModel ViewModel = new EntryGridModel();

    /// <summary>
    /// Anchor for Shift range selection; -1 means none, so Shift-clicks skip range logic until a
    /// plain click sets it.
    /// </summary>
    private int _lastSelectedIndex = -1;
    private ItemAdapter? _itemAdapter;

    /// <summary>
    /// Обработчик нажатий на элементы
    /// </summary>
    public ISelectionHandler? SelectionHandler { get; set; }

    public PhotoGalleryView()
    {
        InitializeComponent();
        DataContext = ViewModel;

        // The designer gets no event handlers, so the adapter is never dereferenced there.
        if (Design.IsDesignMode)
            return;

        itemsRepeater.ElementPrepared += ItemsRepeater_ElementPrepared;
        itemsRepeater.ElementClearing += ItemsRepeater_ElementClearing;
    }

    public void SetItemAdapter(ItemAdapter adapter)
    {
        // The prepare and clear handlers dereference this without a null check, so it needs to be
        // set before elements are realized.
        _itemAdapter = adapter;
    }

    /// <summary>
    /// Устанавливает источник данных для отображения
    /// </summary>
    public void SetItems(SemiObservableCollectionWithThumbnail<FileEntry> items)
    {
        ViewModel.Entries = items;
        // The old anchor indexed the previous collection and is meaningless for the new one.
        _lastSelectedIndex = -1;
    }

    /// <summary>
    /// Выделяет все элементы
    /// </summary>
    public void SelectAll()
    {
        foreach (var item in ViewModel.Entries)
        {
            item.IsSelected = true;
        }
        // One reset notification repaints every card instead of one update per item.
        ViewModel.Entries.NotifyReset();
    }

    private void ItemsRepeater_ElementPrepared(object? sender, ItemsRepeaterElementPreparedEventArgs e)
    {
        // The index stored in Tag lets the clear handler and tap handler find the entry again.
        e.Element.Tag = e.Index;
        var entry = ViewModel.Entries[e.Index];
        _itemAdapter!.RegisterControl(entry);
    }

    private void ItemsRepeater_ElementClearing(object? sender, ItemsRepeaterElementClearingEventArgs e)
    {
        if (e.Element.Tag is not int index)
            return;

        // The collection may have shrunk or been replaced since the element was tagged.
        if (index < 0 || index >= ViewModel.Entries.Count)
            return;

        var entry = ViewModel.Entries[index];
        _itemAdapter!.UnregisterControl(entry);
    }

    public void OnItemTapped(object? sender, TappedEventArgs e)
    {
        // Находим родительский Panel (карточка) внутри иерархии визуального дерева
        var panel = WindowHelper.FindParentPanel(e.Source!);
        if (panel == null || panel.Tag is not int index)
            return;

        var entry = ViewModel.Entries[index];

        // Shift with no anchor falls through to the Ctrl or plain-click branch.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _lastSelectedIndex >= 0)
        {
            // Shift + клик: выбор диапазона
            if (_lastSelectedIndex < entry.Index)
            {
                // With anchor 2 and a tap on entry 5, entries 2 to 5 inclusive are selected.
                // Earlier selections stay, and the anchor does not move.
                for (int i = _lastSelectedIndex; i <= entry.Index; i++)
                {
                    ViewModel.Entries[i].IsSelected = true;
                }
            }
            else
            {
                for (int i = entry.Index; i <= _lastSelectedIndex; i++)
                {
                    ViewModel.Entries[i].IsSelected = true;
                }
            }
            ViewModel.Entries.NotifyReset();
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Ctrl + клик: добавить/удалить из выделения
            entry.IsSelected = !entry.IsSelected;
            // Ctrl toggles only this entry and leaves the anchor unchanged.
            ViewModel.Entries.NotifyUpdate(entry.Index);
        }
        else
        {
            // Обычный клик: одиночный выбор
            foreach (var item in ViewModel.Entries)
            {
                item.IsSelected = false;
            }
            entry.IsSelected = true;
            // Only a plain click moves the anchor.
            _lastSelectedIndex = entry.Index;
            ViewModel.Entries.NotifyReset();
        }

        // Уведомляем обработчик
        SelectionHandler?.HandleItemTapped(entry);
    }
}
