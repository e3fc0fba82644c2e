using App.Errors;
using App.Views;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace FormatReaders;

/// <summary>
/// Layout values and the root folder are readonly, so they cannot change after the constructor
/// finishes.
/// </summary>
public class FatVolume : VolumeBase
{
    private const int MaxFolderDepth = 3;

    private CompletedHandler completedHandler;

    private ProgressHandler progressHandler;

    private readonly string label;

    private readonly int firstRegionCount;

    private readonly int firstRegionStride;

    private readonly int lastCluster;

    private readonly long regionOffset;

    private readonly FolderNode rootFolder;

    private FolderNode.Placeholder unused;
}
