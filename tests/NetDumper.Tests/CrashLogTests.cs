/*
 * Tests how Program trims crash and engine logs down to the crash block, and how trace frames fold
 * into a stack hash.
 */
using DeterministicCore;
using Xunit;

namespace NetDumper.Tests;

public class CrashLogTests
{
	[Fact]
	public void ShortenCrashKeepsLastBlockWithCrashMarker()
	{
		// Three separator lines split this into four blocks; only the one holding the crash line
		// is expected back, with its lines rejoined by CRLF though the input used LF.
		var log = "start\n=====\nProgram crashed with signal 11\nframe 1\n=====\nlater output\n=====\nend";
		Assert.Equal("Program crashed with signal 11\r\nframe 1", Program.ShortenCrash(log));
	}

	[Fact]
	public void ShortenCrashReturnsInputWithFewerThanTwoSeparators()
	{
		var log = "start\n=====\nProgram crashed\nend";
		Assert.Equal(log, Program.ShortenCrash(log));
	}

	[Fact]
	public void ShortenLogKeepsHeaderUpToUsingDeviceThenCrashBlock()
	{
		// Four '=' characters here, unlike the five in the ShortenCrash tests.
		var crash = "\n====\nDumping the backtrace\n[1] frame\n====\n";
		Assert.Equal("Godot Engine v4\nUsing Device: GPU\n\nDumping the backtrace\r\n[1] frame",
			Program.ShortenLog("Godot Engine v4\nUsing Device: GPU\nother lines" + crash));
		// Without a "Using Device" line the header is expected to become just "Godot Engine".
		Assert.Equal("Godot Engine\n\nDumping the backtrace\r\n[1] frame",
			Program.ShortenLog("some header\nother lines" + crash));
	}

	// Folds frames into a hash the way Program.Main does for each matched trace line.
	private static int HashFrames(params (string module, long offset)[] frames)
	{
		// Seed 17, then each module hash and offset are folded in turn.
		int hash = 17;
		foreach (var (module, offset) in frames)
		{
			hash = HashHelper.Combine(hash, (int)Program.NameToHash(module));
			hash = HashHelper.Combine(hash, (int)offset);
		}
		return hash;
	}

	[Fact]
	public void StackHashDependsOnFramesAndTheirOrder()
	{
		var first = ("UnrailedGodot.dll", 0x1020L);
		var second = ("Unrailed2.exe", 0x40L);
		Assert.Equal(HashFrames(first, second), HashFrames(first, second));
		// Swapping the two frames must change the hash, so Combine has to depend on argument
		// order.
		Assert.NotEqual(HashFrames(first, second), HashFrames(second, first));
	}
}
