// Stand-in for the host's image engine (MiplWrapper), which is not here: 8-bit grey images held as
// byte arrays, read from files with ImageSharp, and converted to a frozen WPF BitmapSource.
namespace MiplWrapper
{
    using System.IO;
    using System.IO.Compression;
    using System.Threading;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using SixLabors.ImageSharp;
    using SixLabors.ImageSharp.PixelFormats;

    public enum MiplBlendMode
    {
        Normal,
        Darken,
        Lighten,
        Multiply,
        Screen,
        Overlay,
        SoftLight,
    }

    public interface IMiplImage
    {
        int Width { get; }
        int Height { get; }

        /// <summary>8-bit grey, row by row.</summary>
        byte[] Pixels { get; }
    }

    public class MiplImage : IMiplImage
    {
        public MiplImage(int width, int height, byte[] pixels)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        /// <summary>Decompresses what <see cref="Luminar.Core.Documents.CacheManager"/> stored.</summary>
        public MiplImage(IResultFactory resultFactory, IConvertImageHelper convertImageHelper, byte[] compressData)
        {
            using var reader = new BinaryReader(new DeflateStream(new MemoryStream(compressData), CompressionMode.Decompress));
            Width = reader.ReadInt32();
            Height = reader.ReadInt32();
            Pixels = reader.ReadBytes(Width * Height);
        }

        public int Width { get; }

        public int Height { get; }

        public byte[] Pixels { get; }
    }

    public interface IImageReaderWrapper
    {
        IMiplImage Read(string fileName);
    }

    public class ImageReaderWrapper : IImageReaderWrapper
    {
        public IMiplImage Read(string fileName)
        {
            using var image = Image.Load<L8>(fileName);
            var pixels = new byte[image.Width * image.Height];
            image.CopyPixelDataTo(pixels);
            return new MiplImage(image.Width, image.Height, pixels);
        }
    }

    public interface ITextureLoader
    {
        IMiplImage LoadImage(IImageReaderWrapper reader, string fileName, bool isPreview, bool useCache, CancellationToken cancellationToken);
    }

    public class TextureLoader : ITextureLoader
    {
        /// <summary>The stand-in reads the whole file whatever the two options say.</summary>
        public IMiplImage LoadImage(IImageReaderWrapper reader, string fileName, bool isPreview, bool useCache, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return reader.Read(fileName);
        }
    }

    public interface IResultFactory
    {
    }

    public class ResultFactory : IResultFactory
    {
    }

    public interface IConvertImageHelper
    {
        BitmapSource ToBitmapSource(IMiplImage image);
    }

    public class ConvertImageHelper : IConvertImageHelper
    {
        /// <summary>Frozen, so it may cross threads; null gives null.</summary>
        public BitmapSource ToBitmapSource(IMiplImage image)
        {
            if (image is null)
            {
                return null;
            }

            var bitmap = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Gray8, null, image.Pixels, image.Width);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
