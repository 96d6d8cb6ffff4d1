/*
 * Holds fourteen named brushes in one shared instance so that bindings can follow colour changes
 * while the program runs. Each brush is a property with a private setter. From outside the class,
 * a brush can only be replaced through SetBrush, which maps a property name to the matching
 * setter. Every setter goes through SetField, which stores the new brush and raises
 * PropertyChanged with the property's own name, so bindings to that property pick it up. Until
 * SetBrush replaces them, the properties return the brushes built in the field initializers at the
 * end of the class.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace BackupPanel;

public sealed class ThemeColors : INotifyPropertyChanged
{
    /// <summary>
    /// Created once, on first use of the type; SetBrush callers and bindings share this object, so
    /// a change made through it reaches every binding to it.
    /// </summary>
    public static ThemeColors Instance { get; } = new();

    /// <summary>
    /// Each brush property below follows the same pattern: the getter returns its backing field,
    /// and the private setter calls SetField, whose CallerMemberName parameter supplies the
    /// property name for the notification.
    /// </summary>
    public Brush CursorBackgroundBrush
    {
        get => _cursorBackgroundBrush;
        private set => SetField(ref _cursorBackgroundBrush, value);
    }

    public Brush CursorForegroundBrush
    {
        get => _cursorForegroundBrush;
        private set => SetField(ref _cursorForegroundBrush, value);
    }

    public Brush InactiveCursorBackgroundBrush
    {
        get => _inactiveCursorBackgroundBrush;
        private set => SetField(ref _inactiveCursorBackgroundBrush, value);
    }

    public Brush InactiveCursorForegroundBrush
    {
        get => _inactiveCursorForegroundBrush;
        private set => SetField(ref _inactiveCursorForegroundBrush, value);
    }

    public Brush SelectedFileBackgroundBrush
    {
        get => _selectedFileBackgroundBrush;
        private set => SetField(ref _selectedFileBackgroundBrush, value);
    }

    public Brush SelectedFileForegroundBrush
    {
        get => _selectedFileForegroundBrush;
        private set => SetField(ref _selectedFileForegroundBrush, value);
    }

    public Brush AlternatingRowBrush
    {
        get => _alternatingRowBrush;
        private set => SetField(ref _alternatingRowBrush, value);
    }

    public Brush ForegroundBrush
    {
        get => _foregroundBrush;
        private set => SetField(ref _foregroundBrush, value);
    }

    public Brush ListForegroundBrush
    {
        get => _listForegroundBrush;
        private set => SetField(ref _listForegroundBrush, value);
    }

    public Brush ListBackgroundBrush
    {
        get => _listBackgroundBrush;
        private set => SetField(ref _listBackgroundBrush, value);
    }

    public Brush ArchiveForegroundBrush
    {
        get => _archiveForegroundBrush;
        private set => SetField(ref _archiveForegroundBrush, value);
    }

    public Brush ArchiveBackgroundBrush
    {
        get => _archiveBackgroundBrush;
        private set => SetField(ref _archiveBackgroundBrush, value);
    }

    public Brush FtpProtocolBrush
    {
        get => _ftpProtocolBrush;
        private set => SetField(ref _ftpProtocolBrush, value);
    }

    public Brush DirectoryBrush
    {
        get => _directoryBrush;
        private set => SetField(ref _directoryBrush, value);
    }

    /// <summary>
    /// Matches propertyName exactly and case-sensitively against the nameof strings. A name with no
    /// case is ignored without error, and renaming a property changes the string that callers must
    /// pass. For example, SetBrush("DirectoryBrush", b) runs the DirectoryBrush setter, which
    /// raises PropertyChanged("DirectoryBrush").
    /// </summary>
    public void SetBrush(string propertyName, Brush brush)
    {
        switch (propertyName)
        {
            case nameof(CursorBackgroundBrush):              CursorBackgroundBrush = brush; break;
            case nameof(CursorForegroundBrush):              CursorForegroundBrush = brush; break;
            case nameof(InactiveCursorBackgroundBrush):      InactiveCursorBackgroundBrush = brush; break;
            case nameof(InactiveCursorForegroundBrush):      InactiveCursorForegroundBrush = brush; break;
            case nameof(SelectedFileBackgroundBrush):        SelectedFileBackgroundBrush = brush; break;
            case nameof(SelectedFileForegroundBrush):        SelectedFileForegroundBrush = brush; break;
            case nameof(AlternatingRowBrush):                AlternatingRowBrush = brush; break;
            case nameof(ForegroundBrush):                    ForegroundBrush = brush; break;
            case nameof(ListForegroundBrush):                ListForegroundBrush = brush; break;
            case nameof(ListBackgroundBrush):                ListBackgroundBrush = brush; break;
            case nameof(ArchiveForegroundBrush):             ArchiveForegroundBrush = brush; break;
            case nameof(ArchiveBackgroundBrush):             ArchiveBackgroundBrush = brush; break;
            case nameof(FtpProtocolBrush):                   FtpProtocolBrush = brush; break;
            case nameof(DirectoryBrush):                     DirectoryBrush = brush; break;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// When Equals reports the stored and new values as equal, nothing is assigned and no event is
    /// raised. Otherwise the field is written first, so handlers that read the property during the
    /// event see the new brush.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        // With no subscribers the field is still updated and nothing is raised.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Initial brushes, built from fixed RGB or named colours when the instance is created; each
    /// stays in place until SetBrush is called for its property.
    /// </summary>
    private Brush _cursorBackgroundBrush = new SolidColorBrush(Color.FromRgb(61, 90, 128));
    private Brush _cursorForegroundBrush = new SolidColorBrush(Colors.White);
    private Brush _inactiveCursorBackgroundBrush = new SolidColorBrush(Color.FromRgb(42, 42, 42));
    private Brush _inactiveCursorForegroundBrush = new SolidColorBrush(Color.FromRgb(224, 224, 224));
    private Brush _selectedFileBackgroundBrush = new SolidColorBrush(Color.FromRgb(74, 58, 0));
    private Brush _selectedFileForegroundBrush = new SolidColorBrush(Color.FromRgb(255, 255, 255));
    private Brush _alternatingRowBrush = new SolidColorBrush(Color.FromRgb(37, 37, 54));
    private Brush _foregroundBrush = new SolidColorBrush(Colors.White);
    private Brush _listForegroundBrush = new SolidColorBrush(Colors.White);
    private Brush _listBackgroundBrush = new SolidColorBrush(Color.FromRgb(30, 30, 46));
    private Brush _archiveForegroundBrush = new SolidColorBrush(Colors.White);
    private Brush _archiveBackgroundBrush = new SolidColorBrush(Color.FromRgb(30, 30, 46));
    private Brush _ftpProtocolBrush = new SolidColorBrush(Color.FromRgb(96, 221, 221));
    private Brush _directoryBrush = new SolidColorBrush(Color.FromRgb(255, 184, 77));
}
