using System.Windows;

namespace AiHotkey.UI;

/// <summary>
/// Shows the original beside the editable result before anything is pasted; the caller reads
/// <see cref="Choice"/> and <see cref="ResultText"/> once the dialog closes.
/// </summary>
public partial class PreviewWindow : Window
{
    public PreviewWindow(string original, string result)
    {
        InitializeComponent();
        OriginalBox.Text = original;
        ResultBox.Text = result;
        Loaded += (_, _) =>
        {
            Activate();
            ResultBox.Focus();
        };
    }

    /// <summary>Cancel unless Replace or Copy was clicked; closing the window is a cancel too.</summary>
    public PreviewChoice Choice { get; private set; }

    /// <summary>The result as the user left it.</summary>
    public string ResultText => ResultBox.Text;

    private void Replace_Click(object sender, RoutedEventArgs e) => Close(PreviewChoice.Replace);

    private void Copy_Click(object sender, RoutedEventArgs e) => Close(PreviewChoice.Copy);

    private void Close(PreviewChoice choice)
    {
        Choice = choice;
        Close();
    }
}
