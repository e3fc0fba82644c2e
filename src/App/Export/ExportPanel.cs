/*
 * Builds the whole visual tree of ExportPanel in code: the static PopulateComponent creates every
 * control, subscribes the panel's handlers, and registers the named elements in a NameScope that
 * is attached to the panel and completed at the very end. The layout is a DockPanel with a two-tab
 * ribbon and a flyout menu button docked on top, over a three-column grid that holds a tabbed side
 * area, a column splitter and a preview panel. The smaller static helpers build the repeated
 * pieces, so each call returns a new instance. All visible text, element names, resource keys,
 * asset paths and several parsed style values come from StringTable lookups rather than literals.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using App.Text;
using App.Views;
using App.Views2;
using Core;

namespace App.Export
{
    public partial class ExportPanel : UserControl, INamedComponent, PageListView.IPageListListener, MenuItemEntry.IMenuItemHost, PhotoGalleryView.ISelectionHandler, ThemeSwitch.IThemeSwitchHost, SettingsPanel.ISettingsPanelHost
    {
        /// <summary>
        /// LoadImage resolves asset paths against this base. A relative path lands under this
        /// avares root, and an absolute path is used as it stands.
        /// </summary>
        private static readonly Uri AssetBaseUri = new Uri("avares://DiskDigger/");

        /// <summary>
        /// Works only on the given panel. It replaces panel.Content but appends to panel.Styles and
        /// panel.Resources, and it subscribes instance handlers of that panel, so every control
        /// built here reports to that one instance.
        /// </summary>
        private static void PopulateComponent(IServiceProvider serviceProvider, ExportPanel panel)
        {
            // Every element passed through Named ends up here. The scope is attached to the panel
            // only after the whole tree is built.
            var nameScope = new NameScope();

            // Sets the element's Name and registers it under the same key, then returns the
            // element so a constructor call can be wrapped inline. Registering a name already
            // bound to a different element throws, so every name string used in this scope must be
            // distinct.
            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            // Menu shown by the button in the ribbon corner
            var menuFlyout = new MenuFlyout();
            // The header text and the element name come from different table entries, so renaming
            // what the user sees does not change the name used for lookups.
            var menuItem1 = Named(new MenuItem { Header = StringTable.GetString1027() }, StringTable.GetString1012());
            menuItem1.Click += panel.OnMenuItem1Click;
            menuFlyout.Items.Add(menuItem1);
            var menuItem2 = Named(new MenuItem { Header = StringTable.GetString1028() }, StringTable.GetString1013());
            menuItem2.Click += panel.OnMenuItem2Click;
            menuFlyout.Items.Add(menuItem2);
            var menuItem3 = Named(new MenuItem { Header = StringTable.GetString1029() }, StringTable.GetString1014());
            menuItem3.Click += panel.OnMenuItem3Click;
            menuFlyout.Items.Add(menuItem3);
            // The separator divides the first three items from the fourth.
            menuFlyout.Items.Add(new Separator());
            var menuItem4 = Named(new MenuItem { Header = StringTable.GetString1030() }, StringTable.GetString1015());
            menuItem4.Click += panel.OnMenuItem4Click;
            menuFlyout.Items.Add(menuItem4);
            // The same flyout instance is also assigned directly to the menu button's Flyout
            // further down, so the resource entry and the button share one object.
            panel.Resources.Add(StringTable.GetString1026(), menuFlyout);

            // Styles
            panel.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)) }
            });
            // The preceding style gives every Button a fully transparent background (alpha byte
            // 00). This one reaches into the template of buttons carrying a given class and sets
            // the presenter background from a dynamic resource, so it follows changes to that
            // resource at runtime.
            panel.Styles.Add(new Style(x => x.OfType<Button>().Class(StringTable.GetString26()).Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension(StringTable.GetString10())) }
            });
            // Buttons with this other class get no fill behind their content and are drawn at half
            // opacity.
            panel.Styles.Add(new Style(x => x.OfType<Button>().Class(StringTable.GetString3165()).Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(Visual.OpacityProperty, 0.5)
                }
            });
            // Matches only Ellipses with this class. CreateBusyIndicator adds the same class,
            // which is how the orange dots in the side tab headers pick up this animation.
            var pulseStyle = new Style(x => x.OfType<Ellipse>().Class(StringTable.GetString3166()));
            // Each pass lasts 900 ms and the direction alternates, so opacity moves between the
            // keyframe values 0.15 and 1 and then back. One full fade out and in therefore takes
            // 1800 ms. The iteration count, the easing and both cues are parsed from strings.
            pulseStyle.Animations.Add(new Animation
            {
                Duration = TimeSpan.FromMilliseconds(900),
                IterationCount = IterationCount.Parse(StringTable.GetString3167()),
                PlaybackDirection = PlaybackDirection.Alternate,
                Easing = Easing.Parse(StringTable.GetString3168()),
                Children =
                {
                    new KeyFrame
                    {
                        // Cues are parsed with the invariant culture, so a fractional cue string
                        // reads the same whatever decimal separator the user's locale uses.
                        Cue = Cue.Parse(StringTable.GetString3169(), CultureInfo.InvariantCulture),
                        Setters = { new Setter(Visual.OpacityProperty, 0.15) }
                    },
                    new KeyFrame
                    {
                        Cue = Cue.Parse(StringTable.GetString3170(), CultureInfo.InvariantCulture),
                        Setters = { new Setter(Visual.OpacityProperty, 1d) }
                    }
                }
            });
            // The style is added after its animation is configured, and it applies to matching
            // ellipses anywhere under the panel.
            panel.Styles.Add(pulseStyle);

            // Ribbon, first tab
            var ribbonButton1 = Named(new Button
            {
                Content = CreateRibbonButtonContent(
                    CreateRibbonImage(LoadImage(StringTable.GetString1183())),
                    CreateRibbonCaption(StringTable.GetString1184(), new Thickness(8, 4, 8, 4)))
            }, StringTable.GetString1162());
            // Each ribbon button is a vertical stack of a 40x40 bitmap and a wrapped caption,
            // built by the helpers below.
            ribbonButton1.Click += panel.OnRibbonButton1Click;

            // Only this caption is made bold, which sets this button apart from its neighbours.
            var ribbonButton2Caption = CreateRibbonCaption(StringTable.GetString3173(), new Thickness(8, 4, 8, 4));
            ribbonButton2Caption.FontWeight = FontWeight.Bold;
            var ribbonButton2 = Named(new Button
            {
                Content = CreateRibbonButtonContent(
                    CreateRibbonImage(LoadImage(StringTable.GetString3172())),
                    ribbonButton2Caption)
            }, StringTable.GetString3136());
            // OnRibbonButton2Click is also subscribed by the first item of both carousel context
            // menus, so this one handler serves three entry points.
            ribbonButton2.Click += panel.OnRibbonButton2Click;

            // The image starts with no source. It gets one from the ActionIcon property of the
            // inherited DataContext, and stays empty until a DataContext exposing that property is
            // present.
            var ribbonButton3Image = CreateRibbonImage(null);
            ribbonButton3Image.Bind(Image.SourceProperty, new Binding("ActionIcon"));
            // Unlike the other captions, this one is registered by name, so it can be found
            // through the name scope.
            var ribbonButton3Caption = Named(CreateRibbonCaption(StringTable.GetString3174(), new Thickness(8, 4, 8, 4)), StringTable.GetString3138());
            var ribbonButton3 = Named(new Button
            {
                Content = CreateRibbonButtonContent(ribbonButton3Image, ribbonButton3Caption)
            }, StringTable.GetString3137());
            // The button's handler is separate from the binding, so clicking it does not by itself
            // change the icon.
            ribbonButton3.Click += panel.OnRibbonButton3Click;

            // Starts disabled, so its Click handler cannot fire until something sets IsEnabled to
            // true. Its icon is a vector Path, not a bitmap. The fill 0xFF608000 reads as ARGB:
            // opaque, red 60, green 80, blue 00. The path is stretched to 32x32, 8 px shorter than
            // the bitmap icons, and its caption has a top margin of 8 instead of 4.
            var ribbonButton4 = Named(new Button
            {
                IsEnabled = false,
                Content = CreateRibbonButtonContent(
                    new Path
                    {
                        Data = Geometry.Parse(StringTable.GetString3175()),
                        Width = 32,
                        Height = 32,
                        Margin = new Thickness(0, 4, 0, 0),
                        Fill = new ImmutableSolidColorBrush(0xFF608000u),
                        Stretch = Stretch.Fill
                    },
                    CreateRibbonCaption(StringTable.GetString3176(), new Thickness(8, 8, 8, 4)))
            }, StringTable.GetString3139());
            ribbonButton4.Click += panel.OnRibbonButton4Click;

            // SelectionChanged is subscribed before the items are added and before SelectedIndex
            // is set. Setting index 0 therefore raises the handler during construction, while
            // panel.Content is not yet assigned and the name scope is not yet attached.
            var ribbonCombo = Named(new ComboBox { VerticalAlignment = VerticalAlignment.Center }, StringTable.GetString3140());
            ribbonCombo.SelectionChanged += panel.OnRibbonComboSelectionChanged;
            // Each entry pairs a 32 px image with 14 pt text. The order of these three calls fixes
            // the item indices the handler sees (0, 1, 2).
            ribbonCombo.Items.Add(CreateImageComboItem(StringTable.GetString3177(), 32, new Thickness(0, 4, 0, 0), StringTable.GetString3178(), 14, new Thickness(8, 0, 8, 0)));
            ribbonCombo.Items.Add(CreateImageComboItem(StringTable.GetString3179(), 32, new Thickness(0, 4, 0, 0), StringTable.GetString3180(), 14, new Thickness(8, 0, 8, 0)));
            ribbonCombo.Items.Add(CreateImageComboItem(StringTable.GetString3181(), 32, new Thickness(0, 4, 0, 0), StringTable.GetString3182(), 14, new Thickness(8, 0, 8, 0)));
            ribbonCombo.SelectedIndex = 0;

            // The home tab is registered by name, while the tools tab below is not.
            var homeTab = Named(new TabItem
            {
                Header = StringTable.GetString3171(),
                FontSize = 13,
                MinHeight = 32,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        ribbonButton1,
                        ribbonButton2,
                        ribbonButton3,
                        CreateRibbonSeparator(new Thickness(8)),
                        ribbonButton4,
                        CreateRibbonSeparator(new Thickness(8)),
                        ribbonCombo,
                        CreateRibbonSeparator(new Thickness(8))
                    }
                }
            }, StringTable.GetString1161());

            // Ribbon, second tab
            var ribbonButton5 = Named(new Button
            {
                Content = CreateRibbonButtonContent(
                    CreateRibbonImage(LoadImage(StringTable.GetString3183())),
                    CreateRibbonCaption(StringTable.GetString3184(), new Thickness(8, 4, 8, 4)))
            }, StringTable.GetString3141());
            // The second tab's buttons follow the same pattern: a bitmap icon over a caption.
            ribbonButton5.Click += panel.OnRibbonButton5Click;

            var ribbonButton6 = Named(new Button
            {
                Content = CreateRibbonButtonContent(
                    CreateRibbonImage(LoadImage(StringTable.GetString3185())),
                    CreateRibbonCaption(StringTable.GetString3186(), new Thickness(8, 8, 8, 4)))
            }, StringTable.GetString3142());
            // This caption uses a top margin of 8 rather than 4, as ribbon button 4 does.
            ribbonButton6.Click += panel.OnRibbonButton6Click;

            // Holds four plain-text items, with no images, unlike the other combos.
            var optionsCombo = Named(new ComboBox(), StringTable.GetString3143());
            optionsCombo.SelectionChanged += panel.OnOptionsComboSelectionChanged;
            optionsCombo.Items.Add(new ComboBoxItem { Content = StringTable.GetString3188() });
            optionsCombo.Items.Add(new ComboBoxItem { Content = StringTable.GetString3189() });
            optionsCombo.Items.Add(new ComboBoxItem { Content = StringTable.GetString3190() });
            optionsCombo.Items.Add(new ComboBoxItem { Content = StringTable.GetString3191() });
            // The default is the second item (index 1). Because the handler is already subscribed,
            // it also runs once here during construction.
            optionsCombo.SelectedIndex = 1;

            var firstOptionCheckBox = new CheckBox { Content = StringTable.GetString3192(), FontSize = 12 };
            // IsChecked binds two-way by default, so toggling the box writes back to the
            // FirstOption property of the DataContext, and changes to that property update the
            // box.
            firstOptionCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("FirstOption"));
            var secondOptionCheckBox = new CheckBox { Content = StringTable.GetString3193(), FontSize = 12 };
            // Same two-way binding, against SecondOption.
            secondOptionCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("SecondOption"));

            // Not passed through Named, so this tab cannot be looked up by name.
            var toolsTab = new TabItem
            {
                Header = StringTable.GetString1038(),
                FontSize = 13,
                MinHeight = 32,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        ribbonButton5,
                        CreateRibbonSeparator(new Thickness(8)),
                        ribbonButton6,
                        CreateRibbonSeparator(new Thickness(8, 8, 12, 8)),
                        new StackPanel
                        {
                            Orientation = Orientation.Vertical,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    // A caption stacked vertically above the options combo.
                                    Text = StringTable.GetString3187(),
                                    FontSize = 14,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 0, 0, 4)
                                },
                                optionsCombo
                            }
                        },
                        CreateRibbonSeparator(new Thickness(8, 8, 12, 8)),
                        new StackPanel
                        {
                            Orientation = Orientation.Vertical,
                            Children = { firstOptionCheckBox, secondOptionCheckBox }
                        }
                    }
                }
            };

            // Tabs appear in the order they are added: home first, then tools.
            var ribbonTabs = new TabControl { Margin = new Thickness(0, 0, 0, 4) };
            ribbonTabs.Items.Add(homeTab);
            ribbonTabs.Items.Add(toolsTab);

            // Shares a plain Panel with the tab control and is aligned top-right, so it is drawn
            // over the right end of the tab header row instead of taking its own layout slot. Its
            // Flyout is the menu built at the top.
            var menuButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4),
                Flyout = menuFlyout,
                Content = new Image { Source = LoadImage(StringTable.GetString1036()), Width = 32, Height = 32 }
            };

            // A ZIndex of 1 keeps the ribbon above the grid, so its box shadow draws over the
            // content below instead of under it. MinHeight 140 keeps the ribbon tall even when a
            // tab's content is shorter.
            var ribbonBorder = new Border
            {
                MinHeight = 140,
                BoxShadow = BoxShadows.Parse(StringTable.GetString62()),
                ZIndex = 1,
                Child = new Panel { Children = { ribbonTabs, menuButton } }
            };
            // Docked to the top. Because it is the first child of the outer DockPanel, the grid
            // added after it fills the remaining space.
            DockPanel.SetDock(ribbonBorder, Dock.Top);
            // The background is taken from a resource observable, so it updates whenever that
            // resource changes rather than being read once.
            ribbonBorder.Bind(Border.BackgroundProperty, ribbonBorder.GetResourceObservable(StringTable.GetString3()));

            // Left side, first tab
            var firstFilterCombo = Named(new ComboBox { FontWeight = FontWeight.Bold }, StringTable.GetString3148());
            // Subscribed before SelectedIndex is set, so the handler runs once during construction
            // for index 0.
            firstFilterCombo.SelectionChanged += panel.OnFirstFilterSelectionChanged;
            // These items use a 16 px image with zero margin and 12 pt text. Only the second item
            // adds 8 px of right text margin.
            firstFilterCombo.Items.Add(CreateImageComboItem(StringTable.GetString3196(), 16, default, StringTable.GetString3197(), 12, new Thickness(4, 0, 0, 0)));
            firstFilterCombo.Items.Add(CreateImageComboItem(StringTable.GetString3198(), 16, default, StringTable.GetString3199(), 12, new Thickness(4, 0, 8, 0)));
            firstFilterCombo.SelectedIndex = 0;

            // Right-aligned row made of a small label followed by its combo.
            var firstFilterRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { CreateFilterLabel(StringTable.GetString3195()), firstFilterCombo }
            };
            // Both filter rows dock to the top in the order they were added. The carousel border
            // that follows fills the remaining space as the last child.
            DockPanel.SetDock(firstFilterRow, Dock.Top);

            // Six items, indices 0 to 5. The default is index 0, which is set after the handler is
            // attached, like the other combos.
            var secondFilterCombo = Named(new ComboBox { FontSize = 12, FontWeight = FontWeight.Bold }, StringTable.GetString3149());
            secondFilterCombo.SelectionChanged += panel.OnSecondFilterSelectionChanged;
            secondFilterCombo.Items.Add(CreateImageComboItem(StringTable.GetString3201(), 16, default, StringTable.GetString3202(), 12, new Thickness(4, 0, 0, 0)));
            secondFilterCombo.Items.Add(CreateImageComboItem(StringTable.GetString3203(), 16, default, StringTable.GetString1095(), 12, new Thickness(4, 0, 0, 0)));
            secondFilterCombo.Items.Add(CreateImageComboItem(StringTable.GetString3204(), 16, default, StringTable.GetString1097(), 12, new Thickness(4, 0, 0, 0)));
            secondFilterCombo.Items.Add(CreateImageComboItem(StringTable.GetString3205(), 16, default, StringTable.GetString1099(), 12, new Thickness(4, 0, 0, 0)));
            // This item's image path, GetString3206, is also used for the settings tab strip icon,
            // so both show the same image.
            secondFilterCombo.Items.Add(CreateImageComboItem(StringTable.GetString3206(), 16, default, StringTable.GetString1101(), 12, new Thickness(4, 0, 0, 0)));
            secondFilterCombo.Items.Add(CreateImageComboItem(StringTable.GetString3207(), 16, default, StringTable.GetString1103(), 12, new Thickness(4, 0, 0, 0)));
            secondFilterCombo.SelectedIndex = 0;

            var secondFilterRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { CreateFilterLabel(StringTable.GetString3200()), secondFilterCombo }
            };
            // The 4 px top margin on this row spaces it below the first filter row.
            DockPanel.SetDock(secondFilterRow, Dock.Top);

            var itemsMenuFirst = new MenuItem { Header = StringTable.GetString3208() };
            // Right-clicking the carousel offers the same action as ribbon button 2.
            itemsMenuFirst.Click += panel.OnRibbonButton2Click;
            var itemsMenuSecond = new MenuItem { Header = StringTable.GetString1110() };
            // The second context item has its own handler, which differs from the one in the
            // settings carousel.
            itemsMenuSecond.Click += panel.OnListContextItemClick;
            // A Carousel shows one item at a time. SelectedIndex decides which of the three views
            // below is visible.
            var itemsCarousel = Named(new Carousel
            {
                ContextMenu = new ContextMenu { Items = { itemsMenuFirst, itemsMenuSecond } }
            }, StringTable.GetString3150());
            // The panel implements interfaces nested in each of these three view types
            // (IMenuItemHost, IPageListListener, ISelectionHandler).
            itemsCarousel.Items.Add(Named(new MenuItemEntry(), StringTable.GetString3151()));
            itemsCarousel.Items.Add(Named(new PageListView(), StringTable.GetString3152()));
            itemsCarousel.Items.Add(Named(new PhotoGalleryView(), StringTable.GetString3153()));
            // Starts on the first view, the MenuItemEntry.
            itemsCarousel.SelectedIndex = 0;

            // MinHeight 0 together with a fixed Height of 40 makes the header exactly 40 px,
            // whatever minimum a theme would impose.
            var itemsTab = Named(new TabItem
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                MinHeight = 0,
                Height = 40,
                Header = CreateTabHeader(
                    Named(CreateBusyIndicator(), StringTable.GetString3146()),
                    Named(new TextBlock { Text = StringTable.GetString3194(), VerticalAlignment = VerticalAlignment.Center }, StringTable.GetString3147())),
                Content = new DockPanel
                {
                    Children = { firstFilterRow, secondFilterRow, CreateCarouselBorder(itemsCarousel) }
                }
            }, StringTable.GetString3145());
            // The first side tab reports taps to its own handler, and the second tab uses another.
            itemsTab.Tapped += panel.OnFirstTabTapped;

            // Left side, second tab
            var settingsStrip = Named(new TabStrip(), StringTable.GetString3157());
            // Docked to the top above the carousel border, which fills the rest of the settings
            // tab.
            DockPanel.SetDock(settingsStrip, Dock.Top);
            settingsStrip.SelectionChanged += panel.OnTabStripSelectionChanged;
            // The strip holds a single item, built from a 16 px icon and bold 14 pt text.
            settingsStrip.Items.Add(Named(new TabStripItem
            {
                MinHeight = 0,
                Height = 32,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new Image
                        {
                            // Uses the same asset path as the sixth item of the second filter
                            // combo.
                            Source = LoadImage(StringTable.GetString3206()),
                            Width = 16,
                            Height = 16,
                            Margin = new Thickness(4, 0, 4, 0)
                        },
                        new TextBlock { Text = StringTable.GetString915(), FontSize = 14, FontWeight = FontWeight.Bold }
                    }
                }
            }, StringTable.GetString3158()));

            var settingsMenuFirst = new MenuItem { Header = StringTable.GetString3208() };
            // As in the items carousel, the first context entry reuses the ribbon button 2
            // handler.
            settingsMenuFirst.Click += panel.OnRibbonButton2Click;
            var settingsMenuSecond = new MenuItem { Header = StringTable.GetString1110() };
            // The second entry goes to a settings-specific handler.
            settingsMenuSecond.Click += panel.OnSettingsContextItemClick;
            var settingsCarousel = Named(new Carousel
            {
                ContextMenu = new ContextMenu { Items = { settingsMenuFirst, settingsMenuSecond } }
            }, StringTable.GetString3159());
            // The panel implements the host interfaces nested in ThemeSwitch and SettingsPanel.
            settingsCarousel.Items.Add(Named(new ThemeSwitch(), StringTable.GetString3160()));
            settingsCarousel.Items.Add(Named(new SettingsPanel(), StringTable.GetString3161()));
            // Shows the ThemeSwitch first.
            settingsCarousel.SelectedIndex = 0;

            var settingsTab = Named(new TabItem
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                MinHeight = 0,
                Height = 40,
                Header = CreateTabHeader(
                    Named(CreateBusyIndicator(), StringTable.GetString3155()),
                    Named(new TextBlock { Text = StringTable.GetString3209(), VerticalAlignment = VerticalAlignment.Center }, StringTable.GetString3156())),
                Content = new DockPanel
                {
                    Children = { settingsStrip, CreateCarouselBorder(settingsCarousel) }
                }
            }, StringTable.GetString3154());
            // Tap handler for the second side tab.
            settingsTab.Tapped += panel.OnSecondTabTapped;

            // Tab order is items first, then settings.
            var sideTabs = Named(new TabControl { Margin = new Thickness(0, 4, 0, 0) }, StringTable.GetString3144());
            sideTabs.Items.Add(itemsTab);
            sideTabs.Items.Add(settingsTab);

            var sideDock = new DockPanel { Children = { sideTabs } };
            // The side area sits in the fixed 600 px first column.
            Grid.SetColumn(sideDock, 0);

            // Placed in the 4 px middle column, it resizes the columns on either side when
            // dragged.
            var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
            Grid.SetColumn(splitter, 1);
            // Uses the same resource key as CreateRibbonSeparator, so the splitter and the ribbon
            // separators share one brush.
            splitter.Bind(TemplatedControl.BackgroundProperty, splitter.GetResourceObservable(StringTable.GetString4()));

            // Starts with no children and is reachable through its registered name.
            var previewPanel = Named(new Panel { Margin = new Thickness(0, 4, 0, 0) }, StringTable.GetString3162());
            Grid.SetColumn(previewPanel, 2);

            // Widths: 600 px fixed, 4 px fixed, then a star column taking the rest. For example, a
            // 1204 px wide grid gives the preview column 600 px until the splitter is moved.
            var mainGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(600, GridUnitType.Pixel),
                    new ColumnDefinition(4, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star)
                },
                Children = { sideDock, splitter, previewPanel }
            };

            // Assigning Content here replaces whatever the panel held before.
            panel.Content = new DockPanel { Children = { ribbonBorder, mainGrid } };

            // The scope is attached only after every Named call has finished.
            NameScope.SetNameScope(panel, nameScope);
            // Marks registration as complete, so no further names can be registered, and lookups
            // waiting on this scope can resolve.
            nameScope.Complete();
        }

        /// <summary>
        /// Decodes a new Bitmap on every call, so the same path used twice yields two separate
        /// bitmaps. An asset that cannot be found makes AssetLoader.Open throw, which stops the
        /// build partway.
        /// </summary>
        private static Bitmap LoadImage(string path)
        {
            return new Bitmap(AssetLoader.Open(new Uri(path, UriKind.RelativeOrAbsolute), AssetBaseUri));
        }

        /// <summary>
        /// Accepts a null source. Ribbon button 3 relies on this and fills the source through a
        /// binding.
        /// </summary>
        private static Image CreateRibbonImage(IImage source)
        {
            return new Image { Source = source, Width = 40, Height = 40, Margin = new Thickness(0, 4, 0, 0) };
        }

        /// <summary>
        /// The caption is 80 to 120 px wide and wraps up to three lines. Text that still does not
        /// fit is cut at a word boundary and ends with an ellipsis. Callers choose only the text
        /// and the margin.
        /// </summary>
        private static TextBlock CreateRibbonCaption(string text, Thickness margin)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 14,
                MaxLines = 3,
                MinWidth = 80,
                MaxWidth = 120,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.WordEllipsis,
                TextAlignment = TextAlignment.Center,
                Margin = margin
            };
        }

        /// <summary>
        /// Stacks the icon above the caption. Any Control is accepted as the icon, which lets
        /// ribbon button 4 pass a Path.
        /// </summary>
        private static StackPanel CreateRibbonButtonContent(Control icon, TextBlock caption)
        {
            return new StackPanel
            {
                Orientation = Orientation.Vertical,
                Children = { icon, caption }
            };
        }

        /// <summary>
        /// A 1 px wide panel that acts as a vertical rule. The caller's margin sets the space
        /// around it.
        /// </summary>
        private static Panel CreateRibbonSeparator(Thickness margin)
        {
            var separator = new Panel { Width = 1, Margin = margin };
            // Bound to a resource observable rather than a fixed brush, so the rule's colour
            // follows changes to that resource.
            separator.Bind(Panel.BackgroundProperty, separator.GetResourceObservable(StringTable.GetString4()));
            return separator;
        }

        /// <summary>
        /// The caller sets the image size and margin and the text size and margin. The image is
        /// loaded through LoadImage, so each item decodes its own bitmap.
        /// </summary>
        private static ComboBoxItem CreateImageComboItem(string imagePath, double imageSize, Thickness imageMargin, string text, double fontSize, Thickness textMargin)
        {
            return new ComboBoxItem
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new Image
                        {
                            Source = LoadImage(imagePath),
                            Width = imageSize,
                            Height = imageSize,
                            Margin = imageMargin
                        },
                        new TextBlock
                        {
                            Text = text,
                            FontSize = fontSize,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = textMargin
                        }
                    }
                }
            };
        }

        /// <summary>
        /// 12 pt text with a 2 px gap before the combo that follows it in the row.
        /// </summary>
        private static Label CreateFilterLabel(string text)
        {
            return new Label
            {
                Content = text,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0)
            };
        }

        /// <summary>
        /// A 12 px dot, visible from the start, filled with opaque orange (ARGB FF, FF, 80, 00).
        /// </summary>
        private static Ellipse CreateBusyIndicator()
        {
            var indicator = new Ellipse
            {
                IsVisible = true,
                Width = 12,
                Height = 12,
                Fill = new ImmutableSolidColorBrush(0xFFFF8000u),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // This class is the selector of pulseStyle, which gives the dot its repeating opacity
            // animation.
            indicator.Classes.Add(StringTable.GetString3166());
            return indicator;
        }

        /// <summary>
        /// Places the indicator to the left of the title. The indicator's 8 px right margin
        /// provides the gap between them.
        /// </summary>
        private static StackPanel CreateTabHeader(Ellipse indicator, TextBlock title)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { indicator, title }
            };
        }

        /// <summary>
        /// Wraps the carousel in a 1 px grey border (0xFF808080), with 8 px of space above and 12
        /// px below.
        /// </summary>
        private static Border CreateCarouselBorder(Carousel carousel)
        {
            return new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new ImmutableSolidColorBrush(0xFF808080u),
                Margin = new Thickness(0, 8, 0, 12),
                Child = carousel
            };
        }
    }
}
