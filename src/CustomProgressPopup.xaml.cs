/*
 * Page showing a title, an optional message and a percentage that callers update.
 */
using Microsoft.Maui.Controls;

namespace harmonizer_mobile;

public partial class ProgressPopup : ContentPage
{
    public ProgressPopup(string title, string message = null)
    {
        InitializeComponent();
        TitleLabel.Text = title;
        MessageLabel.Text = message;
        // Only null hides the label; an empty message stays visible.
        MessageLabel.IsVisible = message != null;
    }

    public void UpdateProgress(int progress)
    {
        ProgressLabel.Text = $"{progress}%";
    }
}
