using System;
using System.IO;
using System.Linq;
using Common.Infrastructure.ApplicationEnvironment;
using Luminar.Core.Containers;
using Luminar.Core.Documents;
using Luminar.Core.Interfaces;
using Luminar.Layers.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Unity;
using Xunit;

// The host's services are app-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Luminar.Layers.Tests;

/// <summary>Small grey image files for the tests, 4 x 3 pixels.</summary>
internal static class TestImage
{
    public const int Width = 4;
    public const int Height = 3;

    public static byte[] Pixels(byte first) => Enumerable.Range(0, Width * Height).Select(i => (byte)(first + i)).ToArray();

    public static string Write(byte[] pixels, string fileName = null)
    {
        fileName ??= Path.Combine(Path.GetTempPath(), $"layers-test-{Guid.NewGuid():N}.png");
        using var image = Image.LoadPixelData<L8>(pixels, Width, Height);
        image.SaveAsPng(fileName);
        return fileName;
    }

    public static LuminarImageDocument Open() => new LuminarImageDocument(Write(Pixels(100)));
}

/// <summary>A LayersModel on a container whose document is opened from a test image.</summary>
public abstract class DocumentTests
{
    protected readonly LuminarContainer _container = new LuminarContainer();
    protected readonly LayersModel _model;

    protected DocumentTests()
    {
        _model = new LayersModel(_container);
        _container.CurrentImageDocument = TestImage.Open();
    }

    protected ILuminarImageDocument Document => _container.CurrentImageDocument;

    protected static LayersService LayersService => (LayersService)IOContainer.Instance.Resolve<ILayersService>();
}
