/*
 * Lets the user choose a file from one directory through a modal page and returns the choice as a
 * task. PickAsync builds a FilePickerPage, subscribes to its FileSelected event and pushes the
 * page. The page lists the directory's file names. Tapping one raises FileSelected with the full
 * path, and Close raises it with null. Either event completes the task, and the page then pops
 * itself.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using Microsoft.Maui.Controls;

namespace harmonizer_mobile;

public class CustomFilePicker
{
    public class FilePickerOptions
    {
        public string Directory { get; set; }
        public string Extension { get; set; }
    }

    /// <summary>
    /// Shows the picker modally and returns a task that completes with the full path of the file
    /// the user taps, or with null when the user closes it.
    /// </summary>
    public static Task<string> PickAsync(FilePickerOptions options)
    {
        // The task completes only when the page raises FileSelected, not when the page appears.
        var tcs = new TaskCompletionSource<string>();

        var page = new FilePickerPage(options.Directory, options.Extension);
        page.FileSelected += filePath =>
        {
            tcs.SetResult(filePath);
        };

        // The push is not awaited, so the caller gets the still-pending task at once.
        Application.Current.MainPage.Navigation.PushModalAsync(page);

        return tcs.Task;
    }
}

public class FilePickerPage : ContentPage
{
    private Button? _closeButton;
    private ListView? _listView;
    private string _directory;
    private string? _extension;

    public delegate void FileSelectedHandler(string filePath);

    public event FileSelectedHandler? FileSelected;

    public FilePickerPage(string directory, string? extension)
    {
        _directory = directory;
        _extension = extension;

        _listView = new ListView();
        _listView.ItemSelected += OnSelection;

        _closeButton = new Button();
        _closeButton.Text = "Close";
        _closeButton.Clicked += OnCloseButtonClicked;

        this.Padding = new Thickness(0, 20);

        var layout = new StackLayout { Margin = new Thickness(20) };
        layout.Children.Add(new Label { Text = "Please select a file", FontSize = 18 });
        layout.Children.Add(_listView);
        layout.Children.Add(_closeButton);
        Content = layout;

        LoadFiles();
    }

    private void OnCloseButtonClicked(object sender, EventArgs e)
    {
        FileSelected?.Invoke(null);
        Navigation.PopModalAsync();
    }

    private void LoadFiles()
    {
        // Lists only files directly inside the directory, using a case-sensitive suffix test; a
        // null extension keeps every file. Only bare names reach the list, so OnSelection has to
        // join them back onto _directory.
        var files = Directory.EnumerateFiles(_directory)
            .Where(x => _extension == null || x.EndsWith(_extension))
            .Select(Path.GetFileName);
        _listView.ItemsSource = files;
    }

    private void OnSelection(object sender, SelectedItemChangedEventArgs e)
    {
        // Deselection also raises ItemSelected with a null item, and that call is ignored.
        if (e.SelectedItem == null)
        {
            return;
        }

        var file = e.SelectedItem.ToString();
        var filePath = Path.Combine(_directory, file);

        // Trigger the FileSelected event with the selected file path
        FileSelected?.Invoke(filePath);

        Navigation.PopModalAsync();
    }
}
