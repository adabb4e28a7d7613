// Stand-in for the Windows Runtime media APIs Windows.Media.Core and Windows.Media.Playback.
// There is no decoder: a media source never opens, and a player plays nothing.
using System;
using Windows.Foundation;
using Windows.Media.Playback;
using Windows.Storage;

namespace Windows.Media.Core
{
    /// <summary>A media file to play. It never opens, so OpenOperationCompleted is never raised and Duration stays null.</summary>
    public sealed class MediaSource : IMediaPlaybackSource, IDisposable
    {
        private MediaSource()
        {
        }

        public static MediaSource CreateFromStorageFile(IStorageFile file)
        {
            if (file == null)
                throw new ArgumentNullException(nameof(file));
            return new MediaSource();
        }

        public TimeSpan? Duration => null;

        public event TypedEventHandler<MediaSource, MediaSourceOpenOperationCompletedEventArgs> OpenOperationCompleted;

        public void Dispose()
        {
        }
    }

    public sealed class MediaSourceOpenOperationCompletedEventArgs
    {
        internal MediaSourceOpenOperationCompletedEventArgs(MediaSourceError error) => Error = error;

        public MediaSourceError Error { get; }
    }

    public sealed class MediaSourceError
    {
        internal MediaSourceError(Exception extendedError) => ExtendedError = extendedError;

        public Exception ExtendedError { get; }
    }
}

namespace Windows.Media.Playback
{
    public interface IMediaPlaybackSource
    {
    }

    /// <summary>Keeps its volume; playing and pausing change nothing.</summary>
    public sealed class MediaPlayer
    {
        public double Volume { get; set; } = 1;

        public void Play()
        {
        }

        public void Pause()
        {
        }
    }
}
