using System;
using System.Windows;
using Common.Infrastructure.ApplicationEnvironment;
using Luminar.Core.Containers;
using Luminar.Core.Documents;
using Luminar.Layers.VIewModels;
using Unity;

/// <summary>
/// Does the host's part: opens the image named by the argument and prints the layers panel's
/// rows, top-down, one name a line. Runs on Windows only, as WPF does.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <image file>");
            return 1;
        }

        // The host's WPF application, so that the panel's pack URIs resolve.
        _ = new Application();

        var container = new LuminarContainer();
        IOContainer.Instance.RegisterInstance(container);
        container.CurrentImageDocument = new LuminarImageDocument(args[0]);

        var panel = IOContainer.Instance.Resolve<Luminar4LayersViewModel>();
        foreach (var row in panel.Layers)
        {
            Console.WriteLine(row.Name);
        }

        return 0;
    }
}
