/*
 * Sends crash reports to a web service as HTTP multipart posts. A caller first posts the report
 * fields with UploadInitial, which returns the server's reply text on status OK, then passes that
 * identifier to AttachFile to upload files against the same report, optionally gzip-compressing
 * each one first. While a file uploads, a background task polls the file stream's position and
 * prints percentage progress until the post finishes or fails. Failures are written to the console
 * instead of being thrown.
 */
using System.IO.Compression;

public class DumperUploader
{
  public static string URL = "https://reports.example/";
  /// <summary>
  /// The one client serves both upload calls, so relative paths such as "Report/Upload" resolve
  /// against URL; the long timeout leaves room for large files.
  /// </summary>
  private HttpClient client = new HttpClient{BaseAddress = new Uri(URL), Timeout = TimeSpan.FromMinutes(120)};

    public async Task<string> UploadInitial(string productUserId,string version, string error, int stackHash)
    {
        try
        {
          // An empty or null error is replaced, as StringContent does not take null.
          if (string.IsNullOrEmpty(error)) error = "no info given";
            Console.WriteLine("Trying to upload initial info");
            var requestContent = new MultipartFormDataContent();
            requestContent.Add(new StringContent(version), "Version");
            requestContent.Add(new StringContent(error), "Error");
            requestContent.Add(new StringContent(stackHash.ToString()), "StackTraceHash");
            requestContent.Add(new StringContent(productUserId), "ProductUserId");

            using var httpResponse = await client.PostAsync("Report/Upload", requestContent);
            Console.WriteLine($"Uploaded initial with result {httpResponse.StatusCode}");
            var res = await httpResponse.Content.ReadAsStringAsync();
            Console.WriteLine(res);
            // Quote characters are removed from the reply; any status other than OK yields null,
            // as does an exception.
            return httpResponse.StatusCode == System.Net.HttpStatusCode.OK ? res.Replace("\"", "") : null;
        }
        catch (Exception e)
        {
            Console.WriteLine($"Web Upload Error: {e}");
            return null;
        }
    }


    public async Task AttachFile(string guid, string path, bool compress = false)
    {
      // A null identifier, which UploadInitial returns on failure, skips the upload entirely.
      if (guid == null) return;
      Console.WriteLine($"Uploading {path} to report {guid}...");
      if (compress)
      {
        try
        {
          Console.WriteLine("Compressing "+ path);
          var newPath = path + ".gz";
          CompressFile(path, newPath);
          // The original is deleted only after compression returns; if compression throws, the
          // uncompressed file at the original path is uploaded instead.
          File.Delete(path);
          path = newPath;
          Console.WriteLine("Compression finished");
        }
        catch (Exception e)
        {
          Console.WriteLine(e);
        }
      }
      var keepTracking = true;
      try
        {
          var requestContent = new MultipartFormDataContent();
          using var fileStream = File.OpenRead(path);
          requestContent.Add(new StreamContent(fileStream), "File", Path.GetFileName(path));
          requestContent.Add(new StringContent(guid), "GUID");
          // The tracker gets keepTracking by reference, so setting it false after the post or in
          // the catch ends its loop.
          new Task(() => progressTracker(fileStream, ref keepTracking)).Start(); 
          using var httpResponse = await client.PostAsync("Report/Attach", requestContent);
          keepTracking = false;
          Console.WriteLine($"Uploaded with result {httpResponse.StatusCode}");
          var res = await httpResponse.Content.ReadAsStringAsync();
          Console.WriteLine(res);
        }
        catch (Exception e)
        {
            keepTracking = false;
            Console.WriteLine($"Web Upload Error: {e}");
        }
    }
    private static void CompressFile(string path,string newPath)
    {
      using FileStream originalFileStream = File.Open(path, FileMode.Open);
      using FileStream compressedFileStream = File.Create(newPath);
      using var compressor = new GZipStream(compressedFileStream, CompressionMode.Compress);
      originalFileStream.CopyTo(compressor);
    }

    private void progressTracker(FileStream fileStream,ref bool keepTracking)
    {
      var lastPercent = -1;
      while (keepTracking)
      {
        // Example: position 512 of a 2048-byte file gives 25.
        int percent = (int)Math.Round((100 * ((double)fileStream.Position / fileStream.Length)));
        // A percentage is printed only when it differs from the previous check, with checks 100 ms
        // apart.
        if (percent != lastPercent)
        {
          Console.WriteLine(percent + "%");
        }
        lastPercent = percent;
        Thread.Sleep(100);
      }
    }
}
