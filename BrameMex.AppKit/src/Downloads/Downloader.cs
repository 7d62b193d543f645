using System.Globalization ;
using System.Net.Http ;
using System.Security.Cryptography ;

namespace BrameMex.AppKit.Downloads;

// Plain HTTPS downloads for the kit: a small page as text, or a file with progress and a SHA-256 check.
public static class Downloader
    {
    private static readonly HttpClient Http = new () { Timeout = TimeSpan.FromMinutes (30) } ;

    // A small text or JSON page; a failure status throws HttpRequestException.
    public static async Task<string> GetText (string url, CancellationToken ct)
        {
        using var reply = await Http.GetAsync (url, ct) ;
        reply.EnsureSuccessStatusCode () ;
        return await reply.Content.ReadAsStringAsync (ct) ;
        }

    // A size for sentences, such as "42 MB" or "0.4 MB".
    public static string Megabytes (long bytes)
        {
        var mb = bytes / 1048576.0 ;
        return (mb < 10 ? mb.ToString ("0.#", CultureInfo.InvariantCulture) : mb.ToString ("0", CultureInfo.InvariantCulture)) + " MB" ;
        }

    // Downloads to path + ".part", reporting the bytes so far, checks the SHA-256 when one is given
    // (a mismatch deletes the part file and throws InvalidDataException), then moves it into place.
    public static async Task DownloadFile (string url, string path, string? sha256,
        IProgress<long>? progress, CancellationToken ct)
        {
        var part = path + ".part" ;
        Directory.CreateDirectory (Path.GetDirectoryName (Path.GetFullPath (path))!) ;

        using var reply = await Http.GetAsync (url, HttpCompletionOption.ResponseHeadersRead, ct) ;
        reply.EnsureSuccessStatusCode () ;

        string hash ;
        using ( var hasher = IncrementalHash.CreateHash (HashAlgorithmName.SHA256) )
        await using ( var source = await reply.Content.ReadAsStreamAsync (ct) )
        await using ( var target = new FileStream (part, FileMode.Create, FileAccess.Write, FileShare.None) )
            {
            var buffer = new byte[81920] ;
            long done = 0 ;
            int read ;
            while ( (read = await source.ReadAsync (buffer, ct)) > 0 )
                {
                await target.WriteAsync (buffer.AsMemory (0, read), ct) ;
                hasher.AppendData (buffer, 0, read) ;
                done += read ;
                progress?.Report (done) ;
                }
            hash = Convert.ToHexString (hasher.GetHashAndReset ()) ;
            }

        if ( !String.IsNullOrEmpty (sha256) && !hash.Equals (sha256.Trim (), StringComparison.OrdinalIgnoreCase) )
            {
            File.Delete (part) ;
            throw new InvalidDataException ($"{Path.GetFileName (path)} does not match its SHA-256 (got {hash.ToLowerInvariant ()})") ;
            }

        File.Move (part, path, overwrite: true) ;
        }
    }
