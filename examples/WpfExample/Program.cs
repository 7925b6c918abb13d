using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GarraVel;
using MediaGalleryDll;

// A window with a MediaGalleryCtrl over the pictures and videos of a folder, showing the file
// picked, a spinning Loading and a ProgressLoading that a timer drives to completion.
// Usage: WpfExample <folder> [item width] [gallery width]
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var files = new List<string>();
        var picked = new TextBlock { Margin = new Thickness(8), Text = "picked: none" };
        double itemWidth = args.Length > 1 ? double.Parse(args[1]) : 160;
        var gallery = new MediaGalleryCtrl(files, 0, Colors.OrangeRed)
        {
            IsUsingFolderOrFileArray = true,
            MediaFilePath = args.Length > 0 ? args[0] : Environment.CurrentDirectory,
            ItemWidth = itemWidth,
            ItemHeight = itemWidth * 3 / 4,
            Width = args.Length > 2 ? double.Parse(args[2]) : 800,
            Height = itemWidth * 3 / 4,
        };
        // The control appends the folder's files to the list it was given, so the index points into it.
        gallery.CallbackMediaFileNameEvent += index =>
            picked.Text = index >= 0 && index < files.Count ? "picked: " + Path.GetFileName(files[index]) : "picked: none";

        var spinner = new Loading { Width = 80, Height = 80, Margin = new Thickness(8) };
        spinner.Start();

        var progress = new ProgressLoading { Width = 100, Height = 100, Margin = new Thickness(8), LoadingBrush = Brushes.SteelBlue, BackgroundBrush = Brushes.LightGray, IsDisplayPercent = true };
        progress.LoadingCompleted += (sender, e) => Console.WriteLine("LoadingCompleted");
        progress.Start();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (sender, e) =>
        {
            progress.EndValue += 4;
            if (progress.State == ProgressLoading.CurrentState.Completed)
                timer.Stop();
        };
        timer.Start();

        var loaders = new StackPanel { Orientation = Orientation.Horizontal };
        loaders.Children.Add(spinner);
        loaders.Children.Add(progress);
        var content = new StackPanel();
        content.Children.Add(gallery);
        content.Children.Add(picked);
        content.Children.Add(loaders);
        new Application().Run(new Window { Title = "MediaGalleryDll and GarraVel", Content = content, SizeToContent = SizeToContent.WidthAndHeight });
    }
}
