// Stand-in for the Windows Runtime media APIs Windows.Media.Core and Windows.Media.Playback.
// There is no decoder: a player opens its source by reading the duration from the MP4 file's
// movie header (mvhd), and plays nothing.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Playback;
using Windows.Storage;

namespace Windows.Media.Core
{
    /// <summary>A media file to play. The first player given it opens it: Duration is read, then OpenOperationCompleted is raised, with an error for a file that can't be read.</summary>
    public sealed class MediaSource : IMediaPlaybackSource, IDisposable
    {
        private readonly string _path;
        private int _opened;

        private MediaSource(string path) => _path = path;

        public static MediaSource CreateFromStorageFile(IStorageFile file)
        {
            if (file == null)
                throw new ArgumentNullException(nameof(file));
            return new MediaSource(file.Path);
        }

        public TimeSpan? Duration { get; private set; }

        public event TypedEventHandler<MediaSource, MediaSourceOpenOperationCompletedEventArgs> OpenOperationCompleted;

        public void Dispose()
        {
        }

        internal void Open()
        {
            if (Interlocked.Exchange(ref _opened, 1) == 1)
                return;
            Task.Run(() =>
            {
                MediaSourceError error = null;
                try
                {
                    Duration = ReadDuration(File.ReadAllBytes(_path));
                }
                catch (Exception e)
                {
                    error = new MediaSourceError(e);
                }
                OpenOperationCompleted?.Invoke(this, new MediaSourceOpenOperationCompletedEventArgs(error));
            });
        }

        // moov/mvhd: version, flags, creation and modification times, then the time scale and the duration in its units
        // (times and duration 4 bytes long in version 0, 8 in version 1).
        private static TimeSpan ReadDuration(byte[] data)
        {
            var moov = FindBox(data, 0, data.Length, "moov");
            var mvhd = FindBox(data, moov.Start, moov.End, "mvhd");
            var span = data.AsSpan(mvhd.Start, mvhd.End - mvhd.Start);
            bool wide = span[0] == 1;
            uint timeScale = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(wide ? 20 : 12));
            ulong duration = wide ? BinaryPrimitives.ReadUInt64BigEndian(span.Slice(24)) : BinaryPrimitives.ReadUInt32BigEndian(span.Slice(16));
            if (timeScale == 0)
                throw new InvalidDataException("The movie header has no time scale.");
            return TimeSpan.FromSeconds((double)duration / timeScale);
        }

        // The content of the first box of the type between start and end.
        private static (int Start, int End) FindBox(byte[] data, int start, int end, string type)
        {
            for (int at = start; at + 8 <= end;)
            {
                long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
                int header = 8;
                if (size == 1)
                {
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(at + 8));
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - at;
                }
                if (size < header || at + size > end)
                    break;
                if (Encoding.ASCII.GetString(data, at + 4, 4) == type)
                    return (at + header, (int)(at + size));
                at += (int)size;
            }
            throw new InvalidDataException($"No {type} box: not an MP4 file.");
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

    /// <summary>Keeps its volume; opens the source it is given; playing and pausing change nothing.</summary>
    public sealed class MediaPlayer
    {
        private IMediaPlaybackSource _source;

        public double Volume { get; set; } = 1;

        public IMediaPlaybackSource Source
        {
            get => _source;
            set
            {
                _source = value;
                (value as Windows.Media.Core.MediaSource)?.Open();
            }
        }

        public void Play()
        {
        }

        public void Pause()
        {
        }
    }
}
