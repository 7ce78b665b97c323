using System.Windows;

namespace FlashView.App;

/// <summary>
/// A question with OK and Cancel, and an optional third answer: ShowDialog is true for OK only,
/// <see cref="ChoseAlt"/> tells the third answer from Cancel.
/// </summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
        Services.DarkTitleBar.Attach(this);
    }

    public string Question { get => QuestionText.Text; set => QuestionText.Text = value; }

    /// <summary>A second, smaller paragraph; hidden while empty.</summary>
    public string? Detail
    {
        get => DetailText.Text;
        set
        {
            DetailText.Text = value;
            DetailText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string OkText { get => (string)OkButton.Content; set => OkButton.Content = value; }

    public string CancelText { get => (string)CancelButton.Content; set => CancelButton.Content = value; }

    /// <summary>The third answer's button; hidden while empty.</summary>
    public string? AltText
    {
        get => AltButton.Content as string;
        set
        {
            AltButton.Content = value;
            AltButton.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public bool ChoseAlt { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Alt_Click(object sender, RoutedEventArgs e)
    {
        ChoseAlt = true;
        DialogResult = false;
    }
}
