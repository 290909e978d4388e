using System.Diagnostics;
using Xunit;

namespace NetDumper.Tests;

public class ProgramTests
{
	// Runs the built program as the crashing game would start it and returns what it printed.
	// The program ends in Console.ReadKey, which throws on redirected input, so its exit code
	// says nothing here.
	private static string RunProgram(params string[] args)
	{
		var startInfo = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "NetDumper.dll"), .. args])
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		using var process = Process.Start(startInfo)!;
		var error = process.StandardError.ReadToEndAsync();
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output + error.Result;
	}

	[Fact]
	public void StartWritesMiniAndFullDumpOfLiveProcess()
	{
		var dir = Directory.CreateTempSubdirectory().FullName;
		try
		{
			var path = Path.Combine(dir, "crash");
			RunProgram(Environment.ProcessId.ToString(), path);
			Assert.True(new FileInfo(path + "_mini.dmp").Length > 0);
			Assert.True(new FileInfo(path + "_full.dmp").Length > 0);
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void StartRejectsInvalidPid()
	{
		Assert.Contains("Invalid pid format", RunProgram("abc", Path.Combine(Path.GetTempPath(), "crash")));
	}
}
