using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zaldatec.Desktop.Design.Controls;

/// <summary>
/// Downloads and decodes an image by URL off the UI thread, so showing one never stalls
/// the UI; until it is ready, the target shows no image.
///
/// Set RemoteImage.Url on an <see cref="Image"/> or on an unfrozen <see cref="ImageBrush"/>.
/// The bitmap is decoded to RemoteImage.DecodeWidth pixels wide (320 by default).
/// </summary>
public static class RemoteImage
{
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.RegisterAttached("Url", typeof(string), typeof(RemoteImage),
                                            new PropertyMetadata(null, OnUrlChanged));

    public static readonly DependencyProperty DecodeWidthProperty =
        DependencyProperty.RegisterAttached("DecodeWidth", typeof(int), typeof(RemoteImage),
                                            new PropertyMetadata(320));

    public static string? GetUrl(DependencyObject d) => (string?)d.GetValue(UrlProperty);
    public static void SetUrl(DependencyObject d, string? value) => d.SetValue(UrlProperty, value);

    public static int GetDecodeWidth(DependencyObject d) => (int)d.GetValue(DecodeWidthProperty);
    public static void SetDecodeWidth(DependencyObject d, int value) => d.SetValue(DecodeWidthProperty, value);

    // settable, so the host can supply its own client
    public static HttpClient Http { get; set; } = new();

    // what may be downloaded — HTTPS only, unless the host sets its own rule
    public static Func<Uri, bool> Allowed { get; set; } =
        uri => uri.Scheme == Uri.UriSchemeHttps;

    // downloads and decodes are bounded — a stalled connection or a decompression bomb
    // must not hold anything
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(20);
    /// <summary>
    /// 6 MiB for the downloaded bytes; 16 million pixels is about 64 MB once decoded at 4 bytes a
    /// pixel.
    /// </summary>
    private const int MaxBytes = 6 * 1024 * 1024;
    private const long MaxPixels = 16_000_000;

    private const int CacheLimit = 64;
    /// <summary>
    /// Keyed by decode width and URL, so one URL shown at two widths keeps two bitmaps; it is
    /// touched only on the UI thread.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = new();

    // at most three decodes at a time
    private static readonly SemaphoreSlim Decoding = new(3);

    /// <summary>
    /// async void suits a property-change callback; every awaited failure it expects is caught
    /// below, so none reaches the dispatcher.
    /// </summary>
    private static async void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Clears the old image first, so a stale picture never shows under a new URL while it
        // loads.
        Show(d, null);

        string? url = e.NewValue as string;
        if (url is null ||
            !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            !Allowed(uri))
            return;

        int width = GetDecodeWidth(d);
        string key = width + "|" + url;

        if (Cache.TryGetValue(key, out ImageSource? cached))
        {
            Show(d, cached);
            return;
        }

        try
        {
            // one deadline covers the download and the decode
            using CancellationTokenSource deadline = new(Deadline);
            byte[] bytes = await DownloadAsync(uri, deadline.Token);

            await Decoding.WaitAsync(deadline.Token);
            ImageSource source;
            try
            {
                // Task.Run's token only prevents a start after the deadline; a decode already
                // running finishes anyway.
                source = await Task.Run(() => Decode(bytes, width), deadline.Token);
            }
            finally
            {
                // Released in finally, so a failed or cancelled decode never uses up one of the
                // three slots.
                Decoding.Release();
            }

            // the element may have moved on to another URL in the meantime
            if (GetUrl(d) != url)
                return;

            // When full, the whole cache is dropped rather than one entry evicted; the 65th image
            // starts it over empty.
            if (Cache.Count >= CacheLimit)
                Cache.Clear();

            Cache[key] = source;
            Show(d, source);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                      or NotSupportedException or IOException
                                      or FileFormatException or InvalidOperationException
                                      or ArgumentException)
        {
            // transport, deadline, oversize or decode errors leave the element without an image
        }
    }

    // reads up to the cap, then gives up on the rest — a response without a length must not
    // be buffered until it stops
    private static async Task<byte[]> DownloadAsync(Uri uri, CancellationToken ct)
    {
        using HttpResponseMessage response = await Http.GetAsync(
            uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
        using MemoryStream body = new();
        byte[] buffer = new byte[32 * 1024];
        for (int read; (read = await stream.ReadAsync(buffer, ct)) > 0;)
        {
            // Checked before writing, so the body never goes past MaxBytes, even by one buffer.
            if (body.Length + read > MaxBytes)
                throw new IOException("Imagem maior que o limite.");

            body.Write(buffer, 0, read);
        }

        return body.ToArray();
    }

    // decoded on the thread-pool and frozen, so the UI thread only gets the finished bitmap.
    // The declared size must fit the memory before the pixels are allocated — a file a few
    // kilobytes big can declare a pixel count that would fill the heap.
    private static BitmapSource Decode(byte[] bytes, int width)
    {
        BitmapFrame header = BitmapDecoder.Create(
            new MemoryStream(bytes), BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.None).Frames[0];

        // Reads only the declared size; with DelayCreation the pixels are not decoded, and the
        // long product avoids overflow.
        if ((long)header.PixelWidth * header.PixelHeight > MaxPixels)
            throw new IOException("Imagem grande demais.");

        BitmapImage source = new();
        source.BeginInit();
        source.StreamSource = new MemoryStream(bytes);
        source.DecodePixelWidth = width;
        // OnLoad reads the whole stream during EndInit, so the bitmap no longer needs its
        // MemoryStream and can be frozen for use across threads.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        source.EndInit();
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Any other target type is left untouched; a frozen brush cannot be changed, so it is skipped.
    /// </summary>
    private static void Show(DependencyObject d, ImageSource? image)
    {
        if (d is Image target)
            target.Source = image;
        else if (d is ImageBrush brush && !brush.IsFrozen)
            brush.ImageSource = image;
    }
}
