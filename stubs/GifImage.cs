// Stand-in for the AvaloniaGif package (not served by NuGet here): shows the image at SourceUri
// as a still picture; AutoStart is kept, but nothing is animated.
using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace AvaloniaGif
{
    public class GifImage : Image
    {
        private Uri _sourceUri;

        public bool AutoStart { get; set; }

        public Uri SourceUri
        {
            get => _sourceUri;
            set
            {
                _sourceUri = value;
                Source = value == null ? null : new Bitmap(AssetLoader.Open(value));
            }
        }
    }
}
