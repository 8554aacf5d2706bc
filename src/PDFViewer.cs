using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

/// <summary>
/// Page that shows a document in a WebView; Close pops the modal stack, so the page must be pushed
/// modally.
/// </summary>
public class PDFViewer : ContentPage
{
    private Button _closeButton;
    private WebView _webView;

    public PDFViewer(string title, string url)
    {
        _webView = new WebView
        {
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
            Source = url
        };

        _closeButton = new Button
        {
            Text = "Close",
            VerticalOptions = LayoutOptions.End
        };
        _closeButton.Clicked += OnCloseButtonClicked;

        // Set the padding to keep it text from touching the top and bottom of the screen
        Padding = new Thickness(0, 20);

        // Create a Grid to hold the title, the PDF web view and the close button
        Grid.SetRow(_webView, 1);
        Grid.SetRow(_closeButton, 2);
        Content = new Grid
        {
            Margin = new Thickness(20),
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
            Children =
            {
                new Label { Text = title, FontSize = 20 },
                _webView,
                _closeButton
            },
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill
        };
    }

    private void OnCloseButtonClicked(object sender, EventArgs e)
    {
        Navigation.PopModalAsync();
    }
}
