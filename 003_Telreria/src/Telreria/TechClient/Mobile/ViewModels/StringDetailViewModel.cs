/*
 * Splits the Data string passed in by Shell navigation into fixed-size chunks for display; Title
 * also comes from the navigation query.
 */
using System.Collections.ObjectModel;

namespace Telreria.TechClient.Mobile.ViewModels;

[QueryProperty(nameof(Data), nameof(Data))]
[QueryProperty(nameof(Title), nameof(Title))]
public class StringDetailViewModel : ViewModelBase
{
    private string title = string.Empty;
    /// <summary>
    /// ChunkSize is read each time Data is assigned, so a change to it only affects later
    /// assignments.
    /// </summary>
    public int ChunkSize = 5;

    public ObservableCollection<string> Parts { get; }

    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    private string data;

    public string Data
    {
        get => data;
        set
        {
            data = value;

            Parts.Clear();

            var remainingString = data;

            // Each pass cuts ChunkSize characters off the front: with ChunkSize 5, "abcdefghijkl"
            // gives "abcde", "fghij" and "kl". An empty Data adds one empty part, and at most 1000
            // parts are made.
            for (var i = 0; i < 1000; i++) // 1000 is a safety measure
            {
                var partLength = ChunkSize < remainingString.Length ? ChunkSize : remainingString.Length;

                var nextPart = remainingString.Substring(0, partLength);

                remainingString = remainingString.Substring(partLength);

                Parts.Add(nextPart);

                if (remainingString.Length == 0)
                    break;
            }
        }
    }

    public StringDetailViewModel()
    {
        Parts = new ObservableCollection<string>();
    }
}
