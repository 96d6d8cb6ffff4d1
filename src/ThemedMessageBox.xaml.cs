using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BackupPanel;

public partial class ThemedMessageBox : ThemedWindow
{
    /// <summary>
    /// True for YesNo and YesNoCancel; every handler reads it to choose Yes/No over OK/Cancel.
    /// </summary>
    private readonly bool _isYesNo;

    /// <summary>
    /// Closing the window without a button or Escape, e.g. through the title bar close box, gives
    /// OK for a lone OK button and the second button's answer otherwise.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.OK;

    /// <summary>
    /// The base window focuses this after the first render.
    /// </summary>
    protected override UIElement InitialFocusControl => OkBtn;

    private ThemedMessageBox(string message, string caption,
        MessageBoxButton buttons, MessageBoxImage icon, bool monospace = false)
    {
        InitializeComponent();

        Title = caption;
        MessageText.Text = message;
        if (monospace)
            MessageText.FontFamily = new FontFamily("Consolas");

        _isYesNo = buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel;
        // For example, OKCancel closed from the title bar gives Cancel, and YesNo gives No.
        if (buttons != MessageBoxButton.OK)
            Result = _isYesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;

        // Button text
        if (buttons == MessageBoxButton.OKCancel)
        {
            OkBtn.Content = Localization.Instance["Set_OK"];
            // CancelBtn is made visible only in these three branches.
            CancelBtn.Visibility = Visibility.Visible;
        }
        else if (buttons == MessageBoxButton.YesNo)
        {
            OkBtn.Content = Localization.Instance["Btn_Yes"];
            CancelBtn.Content = Localization.Instance["Btn_No"];
            CancelBtn.Visibility = Visibility.Visible;
        }
        else if (buttons == MessageBoxButton.YesNoCancel)
        {
            // YesNoCancel gets the same two buttons as YesNo, so no Cancel answer can come from a
            // click.
            OkBtn.Content = Localization.Instance["Btn_Yes"];
            CancelBtn.Content = Localization.Instance["Btn_No"];
            CancelBtn.Visibility = Visibility.Visible;
        }

        // Icon
        IconImage.Visibility = Visibility.Visible;
        // SetIcon collapses the image again when no icon file matches.
        SetIcon(icon);
    }

    public static MessageBoxResult Show(string message, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None)
    {
        // This overload sets no owner and keeps the default font.
        var dlg = new ThemedMessageBox(message, caption, buttons, icon);
        dlg.ShowDialog();
        return dlg.Result;
    }

    public static MessageBoxResult Show(Window? owner,
        string message, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, bool monospace = false)
    {
        var dlg = new ThemedMessageBox(message, caption, buttons, icon, monospace);
        // A null owner leaves Owner unset.
        if (owner != null) dlg.Owner = owner;
        dlg.ShowDialog();
        return dlg.Result;
    }

    private void SetIcon(MessageBoxImage icon)
    {
        string? iconName = icon switch
        {
            MessageBoxImage.Error => "msg_error",
            MessageBoxImage.Question => "msg_question",
            MessageBoxImage.Warning => "msg_warning",
            MessageBoxImage.Information => "msg_information",
            _ => null
        };

        if (iconName != null)
        {
            var src = new BitmapImage(new Uri($"pack://application:,,,/Resources/{iconName}.ico"));
            // Freezing makes the bitmap read-only.
            src.Freeze();
            IconImage.Source = src;
        }
        else
        {
            // None, and any value not listed above, hides the image.
            IconImage.Visibility = Visibility.Collapsed;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = _isYesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = _isYesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
        Close();
    }

    /// <summary>
    /// This replaces the base behaviour of setting DialogResult, giving the same answer as the
    /// second button.
    /// </summary>
    protected override void OnEscapePressed()
    {
        Result = _isYesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
        Close();
    }
}
