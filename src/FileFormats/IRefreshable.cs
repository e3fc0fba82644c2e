namespace FileFormats;

/// <summary>
/// An item that a collection asks to tell its listeners that it changed.
/// </summary>
public interface IRefreshable
{
    void RaisePropertyChanged();
}
