/*
 * Models one node of a volume tree, holding its children, parent, depth, name and dates. Questions
 * about directories, links and paths go to an optional provider, and the answers fall back when
 * none is attached. Most text members first check IsDisabled, which joins three base-class states
 * with IsRoot, and return a placeholder for disabled rows. Status text and status colour both
 * switch on Kind, which is volatile like Anchor and Depth. Icon picks a bitmap in a fixed order of
 * checks and ends on a generic one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Media.Imaging;

namespace ViewModels
{
    public class FolderItem : FileFormats.DiskViewModel
    {
        /// <summary>
        /// PathText returns this when no provider is attached.
        /// </summary>
        public string DefaultTitle = Framework.Messages.aC();

        /// <summary>
        /// The 1980 default has positive ticks, so the "no date" text in CreatedText and ModifiedText
        /// appears only if a caller sets DateTime.MinValue.
        /// </summary>
        public DateTime CreatedOn = new DateTime(1980, 1, 1);

        public DateTime ModifiedOn = new DateTime(1980, 1, 1);

        public DateTime AccessedOn = new DateTime(1980, 1, 1);

        /// <summary>
        /// A new node starts as Mapped, so it shows the Mapped status label and the default colour
        /// value until another kind is assigned.
        /// </summary>
        public volatile App.Errors.EntryKind Kind = App.Errors.EntryKind.Mapped;

        public App.Errors.VolumeBase Provider;

        public List<FolderItem> Children;

        public volatile FolderItem Anchor;

        public FolderItem Parent;

        public volatile int Depth;

        public string Name;

        /// <summary>
        /// With Provider left null, a non-root node without children cannot expand, and PathText
        /// gives DefaultTitle.
        /// </summary>
        public FolderItem()
        {
            Provider = null;
        }

        public FolderItem(App.Errors.VolumeBase h)
        {
            Provider = h;
        }

        /// <summary>
        /// Indent grows by 16 per level, so depth 3 gives 48.
        /// </summary>
        public int Indent()
        {
            return Depth * 16;
        }

        /// <summary>
        /// CanExpand returns true when there is at least one child or the node is root. Otherwise
        /// it asks the provider whether this is a directory, and answers false when there is no
        /// provider.
        /// </summary>
        public bool CanExpand()
        {
            if (Children == null || Children.Count <= 0)
            {
                if (!IsRoot())
                {
                    return Provider?.IsDirectory(this) ?? false;
                }
            }

            return true;
        }

        public new string Description()
        {
            if (!base.IsSelected())
            {
                return Framework.Messages.aHa();
            }

            return Framework.Messages.aHB();
        }

        public new bool IsDisabled()
        {
            // The checks short-circuit, so IsRoot runs only when all three base states are false.
            return base.IsCompleted() || base.IsFolder() || base.IsFailed() || IsRoot();
        }

        /// <summary>
        /// A disabled row shows only its raw Name. Other rows show BuildPath's text, and a symbolic
        /// link also gets a separator and its target appended.
        /// </summary>
        public string NameText()
        {
            if (IsDisabled())
            {
                return Name ?? Framework.Messages.aC();
            }

            var h = BuildPath(this);

            if (Provider != null && Provider.IsSymbolicLink(this))
            {
                try
                {
                    var i = Provider.GetLinkTarget(this);
                    if (!string.IsNullOrEmpty(i))
                    {
                        h = h + Framework.Messages.Cz() + i;
                    }
                }
                catch (Exception ex)
                {
                    // ignored
                }
            }

            return h;
        }

        public string SizeText()
        {
            // Directories have no size text. When the base says the row cannot be selected, it
            // shows the same translated label as StatusText's default case.
            if (IsDisabled() || Provider != null && Provider.IsDirectory(this))
            {
                return Framework.Messages.aC();
            }

            if (!base.CanSelect())
            {
                return Imaging.Localizer.Translate(Framework.Messages.aHb());
            }

            return Imaging.EndianConverter.FormatSize(Size);
        }

        /// <summary>
        /// The status and its colour change when the rows' header check reads the entry; a binding
        /// reads them here, where the entry's change notification reaches it.
        /// </summary>
        public string DisplayStatus => StatusText();

        public string DisplayStatusColor => TypeName();

        public string StatusText()
        {
            if (IsDisabled())
            {
                return Framework.Messages.aC();
            }

            string h;
            switch (Kind)
            {
                // Only this kind uses an unlocalized label. The default label is the same one
                // SizeText shows.
                case App.Errors.EntryKind.Mapped:
                    h = Framework.Messages.CI();
                    break;
                case App.Errors.EntryKind.Matched:
                    h = Imaging.Localizer.Translate(Framework.Messages.aHC());
                    break;
                case App.Errors.EntryKind.Missing:
                    h = Imaging.Localizer.Translate(Framework.Messages.aHc());
                    break;
                case App.Errors.EntryKind.Orphaned:
                    h = Imaging.Localizer.Translate(Framework.Messages.aHD());
                    break;
                default:
                    h = Imaging.Localizer.Translate(Framework.Messages.aHb());
                    break;
            }

            return h;
        }

        /// <summary>
        /// TypeName returns a colour value for each kind, with a separate one for disabled rows.
        /// Mapped and any unlisted kind share the default value.
        /// </summary>
        public new string TypeName()
        {
            if (IsDisabled())
            {
                return Framework.Messages.nd();
            }

            string h;
            switch (Kind)
            {
                case App.Errors.EntryKind.Matched:
                    h = Framework.Messages.aHd();
                    break;
                case App.Errors.EntryKind.Missing:
                    h = Framework.Messages.aHE();
                    break;
                case App.Errors.EntryKind.Orphaned:
                    h = Framework.Messages.aHe();
                    break;
                default:
                    h = Framework.Messages.aHF();
                    break;
            }

            return h;
        }

        /// <summary>
        /// A DateTime's ticks are never negative, so the second placeholder appears only for
        /// DateTime.MinValue. Otherwise the date is formatted in the current culture.
        /// </summary>
        public string CreatedText()
        {
            if (IsDisabled())
            {
                return Framework.Messages.aC();
            }

            if (CreatedOn.Ticks <= 0L)
            {
                return Framework.Messages.oo();
            }

            return CreatedOn.ToString();
        }

        /// <summary>
        /// Follows the same three cases as CreatedText, using ModifiedOn.
        /// </summary>
        public string ModifiedText()
        {
            if (IsDisabled())
            {
                return Framework.Messages.aC();
            }

            if (ModifiedOn.Ticks <= 0L)
            {
                return Framework.Messages.oo();
            }

            return ModifiedOn.ToString();
        }

        public string PathText()
        {
            if (Provider == null)
            {
                return DefaultTitle;
            }

            return Provider.GetPath(this);
        }

        /// <summary>
        /// Checks run in this order: base folder state, failed state, root (split by selection),
        /// missing provider, provider folder node, symbolic link, then directory. Anything left
        /// gets the generic bitmap, which is also the one used without a provider.
        /// </summary>
        public Bitmap Icon
        {
            get
            {
                if (base.IsFolder())
                {
                    return BitmapLoader.Invoke(Framework.Messages.aHf());
                }

                if (base.IsFailed())
                {
                    return BitmapLoader.Invoke(Framework.Messages.NX());
                }

                if (IsRoot())
                {
                    if (!base.IsSelected())
                    {
                        return BitmapLoader.Invoke(Framework.Messages.aHG());
                    }

                    return BitmapLoader.Invoke(Framework.Messages.aHg());
                }

                if (Provider == null)
                {
                    return BitmapLoader.Invoke(Framework.Messages.aHH());
                }

                if (Provider.IsFolderNode(this))
                {
                    return BitmapLoader.Invoke(Framework.Messages.aHh());
                }

                if (Provider.IsSymbolicLink(this))
                {
                    return BitmapLoader.Invoke(Framework.Messages.aHI());
                }

                if (IsRoot() || Provider.IsDirectory(this))
                {
                    base.IsExpanded();
                    if (!base.IsSelected())
                    {
                        return BitmapLoader.Invoke(Framework.Messages.aHG());
                    }

                    return BitmapLoader.Invoke(Framework.Messages.aHg());
                }

                return BitmapLoader.Invoke(Framework.Messages.aHH());
            }
        }

        /// <summary>
        /// BuildPath returns Caption when it is non-empty. Otherwise it writes TotalBytes in
        /// decimal and appends a separator and the filter name when Filter is set. For example,
        /// TotalBytes 4096 with no Filter gives "4096".
        /// </summary>
        public static string BuildPath(FolderItem h)
        {
            if (!string.IsNullOrEmpty(h.Caption))
            {
                return h.Caption;
            }

            var i = h.TotalBytes.ToString();
            if (h.Filter != null)
            {
                i = i + Framework.Messages.gx() + h.Filter.Name();
            }

            return i;
        }

        /// <summary>
        /// FindChild scans the children in order and compares names ordinally and case-sensitively
        /// with ==. With duplicate names it returns the first match. It returns null when Children
        /// is null or nothing matches.
        /// </summary>
        public FolderItem FindChild(string h)
        {
            if (Children == null)
            {
                return null;
            }

            for (var i = 0; i < Children.Count; i++)
            {
                if (Children[i].Name == h)
                {
                    return Children[i];
                }
            }

            return null;
        }
    }
}
