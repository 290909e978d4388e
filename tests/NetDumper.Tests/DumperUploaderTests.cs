/*
 * Runs DumperUploader against a local report server process and checks what that server stored.
 * The fixture starts the server once per test class, learns its address from the server's console
 * output and hands it to each test through the static DumperUploader.URL. The tests then read the
 * per-field files and attachments the server wrote into the fixture's data folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace NetDumper.Tests;

// Starts the report-server stand-in (stubs/ReportServer) on a free port of 127.0.0.1 with a data
// folder of its own, and stops it when the tests of the class are done.
public sealed class ReportServerFixture : IDisposable
{
	/// <summary>
	/// Passed as --data, so the server writes reports here and Dispose removes them.
	/// </summary>
	public string DataDir { get; } = Directory.CreateTempSubdirectory().FullName;
	public string Url { get; }
	private readonly Process server;

	public ReportServerFixture()
	{
		// Port 0 lets the system pick a free port; the real address is read from the log line
		// below.
		var startInfo = new ProcessStartInfo("dotnet",
			[Path.Combine(AppContext.BaseDirectory, "ReportServer.dll"), "--urls", "http://127.0.0.1:0", "--data", DataDir])
		{
			RedirectStandardOutput = true,
		};
		var listening = new TaskCompletionSource<string>();
		server = new Process { StartInfo = startInfo };
		server.OutputDataReceived += (_, e) =>
		{
			const string marker = "Now listening on: ";
			if (e.Data?.Contains(marker) == true)
			{
				// TrySetResult because the marker can appear more than once; the trailing slash
				// lets tests append paths such as "missing/".
				listening.TrySetResult(e.Data[(e.Data.IndexOf(marker) + marker.Length)..].Trim() + "/");
			}
		};
		server.Start();
		server.BeginOutputReadLine();
		// A server that never reports its address fails the fixture after 60 seconds.
		Assert.True(listening.Task.Wait(TimeSpan.FromSeconds(60)), "report server did not start");
		Url = listening.Task.Result;
	}

	public void Dispose()
	{
		// Kills the whole process tree, not only the dotnet host.
		server.Kill(true);
		server.Dispose();
		Directory.Delete(DataDir, true);
	}
}

public class DumperUploaderTests : IClassFixture<ReportServerFixture>
{
	private readonly ReportServerFixture server;

	public DumperUploaderTests(ReportServerFixture server)
	{
		this.server = server;
		// URL is static; xUnit builds a new instance per test, so this resets any change a test
		// made.
		DumperUploader.URL = server.Url;
	}

	private string Stored(string id, string name) => File.ReadAllText(Path.Combine(server.DataDir, id, name));

	[Fact]
	public async Task UploadInitialReturnsIdOfStoredReport()
	{
		var id = await new DumperUploader().UploadInitial("user-1", "v-12-abc", "crash text", 4711);
		Assert.Equal("v-12-abc", Stored(id, "Version"));
		Assert.Equal("crash text", Stored(id, "Error"));
		Assert.Equal("4711", Stored(id, "StackTraceHash"));
		Assert.Equal("user-1", Stored(id, "ProductUserId"));

		// Empty and null error text are both expected to be stored as "no info given".
		id = await new DumperUploader().UploadInitial("user-1", "v-12-abc", string.Empty, 4711);
		Assert.Equal("no info given", Stored(id, "Error"));

		id = await new DumperUploader().UploadInitial("user-1", "v-12-abc", null, 4711);
		Assert.Equal("no info given", Stored(id, "Error"));
	}

	[Fact]
	public async Task UploadInitialReturnsNullWhenServerAnswersOtherThanOk()
	{
		// The server serves nothing under this path, so its non-OK answer must make UploadInitial
		// return null.
		DumperUploader.URL = server.Url + "missing/";
		Assert.Null(await new DumperUploader().UploadInitial("user-1", "v-12-abc", "crash text", 4711));
	}

	[Fact]
	public async Task AttachFileCompressesUploadsAndDeletesOriginal()
	{
		var uploader = new DumperUploader();
		var id = await uploader.UploadInitial("user-1", "v-12-abc", "crash text", 4711);
		var path = Path.GetTempFileName();
		byte[] content = [1, 2, 3, 4, 5, 0, 255, 42];
		File.WriteAllBytes(path, content);

		// With true, the original is expected to be gone afterwards and a gzip copy sent.
		await uploader.AttachFile(id, path, true);

		// Removes any compressed copy left locally.
		File.Delete(path + ".gz");
		Assert.False(File.Exists(path));
		// The server keeps the attachment under its sent file name, here the temp name plus ".gz".
		using var stored = new GZipStream(File.OpenRead(Path.Combine(server.DataDir, id, Path.GetFileName(path) + ".gz")), CompressionMode.Decompress);
		using var unpacked = new MemoryStream();
		stored.CopyTo(unpacked);
		Assert.Equal(content, unpacked.ToArray());
	}

	[Fact]
	public async Task AttachFileWithoutIdSendsNothing()
	{
		var path = Path.GetTempFileName();

		// With no report id, nothing is compressed or deleted.
		await new DumperUploader().AttachFile(null, path, true);

		Assert.True(File.Exists(path));
		Assert.False(File.Exists(path + ".gz"));
		File.Delete(path);
	}
}
