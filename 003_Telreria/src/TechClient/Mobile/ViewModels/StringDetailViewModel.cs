/*
 * Receives a string through the Data query parameter and splits it into consecutive
 * ChunkSize-character pieces in Parts for display; Title is set separately.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

using System.Collections.ObjectModel;

namespace TechClient.Mobile.ViewModels
{
    [QueryProperty(nameof(Data), nameof(Data))]
    public class StringDetailViewModel : BaseViewModel
    {
        public ObservableCollection<string> Parts { get; }

        string title = string.Empty;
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
                // Splits from left to right into at most 1000 chunks, with the remainder in the
                // last one. Example: with ChunkSize 5, "abcdefghijkl" gives "abcde", "fghij" and
                // "kl". An empty string gives one empty part.
                for (var i = 0; i < 1000; i++)
                {
                    var partLength = ChunkSize < remainingString.Length ? ChunkSize : remainingString.Length;
                    var nextPart = remainingString.Substring(0, partLength);
                    remainingString = remainingString.Substring(partLength);
                    Parts.Add(nextPart);
                    if (remainingString.Length == 0)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Read only when Data is assigned, so changing it affects later assignments only.
        /// </summary>
        public int ChunkSize = 5;

        public StringDetailViewModel()
        {
            Parts = new ObservableCollection<string>();
        }
    }
}
