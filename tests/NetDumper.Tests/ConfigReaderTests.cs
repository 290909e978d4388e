/*
 * Checks ConfigReader.PatchDriver by writing a config to a temp file, patching the Windows driver
 * key and reading the patched text back through ConfigReader.CreateOverride, so results compare as
 * section, key and value lines.
 */
using Xunit;

namespace NetDumper.Tests;

public class ConfigReaderTests
{
	private const string DriverKey = "rendering_device/driver.windows";

	private static List<ConfigReader.ConfigLine> PatchFile(string content, string driver)
	{
		var path = Path.GetTempFileName();
		try
		{
			File.WriteAllText(path, content);
			ConfigReader.PatchDriver(path, driver);
			return ConfigReader.CreateOverride(File.ReadAllText(path));
		}
		finally
		{
			// The temp file is deleted in finally, so a throwing patch still leaves no file
			// behind.
			File.Delete(path);
		}
	}

	[Fact]
	public void PatchDriverReplacesExistingKeyAndDropsPairsBeforeFirstSection()
	{
		// The pair before the first section header should vanish, and Assert.Equal on lists is
		// order-sensitive, so application must come before rendering.
		var lines = PatchFile("stray=1\n[rendering]\n" + DriverKey + "=\"d3d12\"\n[application]\nrun/name=\"Game\"\n", "vulkan");
		Assert.Equal(
			[
				new ConfigReader.ConfigLine("application", "run/name", "\"Game\""),
				new ConfigReader.ConfigLine("rendering", DriverKey, "\"vulkan\""),
			],
			lines);
	}

	[Fact]
	public void PatchDriverAddsMissingKeyUnderRendering()
	{
		var lines = PatchFile("[application]\nrun/name=\"Game\"\n", "opengl3_angle");
		Assert.Contains(new ConfigReader.ConfigLine("rendering", DriverKey, "\"opengl3_angle\""), lines);
	}
}
