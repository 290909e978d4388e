/*
 * Handles a crash of another process: it checks the arguments, collects that process's log and
 * version, and shortens the log. It also turns the log's stack frames into a repeatable hash,
 * writes a minidump, kills the process and uploads the report with attached files. On Windows the
 * frame hash comes from NameToHash and DeterministicCore.HashHelper.Combine, applied to each frame
 * left in the ShortenLog output, and the dump is written by Dumper.CollectDump. DumperUploader
 * gets the initial report first, and the attachments are sent under the id it returns. For some
 * graphics strings in the log, ConfigReader.PatchDriver rewrites the renderer setting and the
 * application is relaunched. On other platforms only the runtime's createdump tool runs, twice.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using NetDumper;
#pragma warning disable CA1416

internal class Program
{
	private static unsafe void Main(string[] args)
	{

        // Windows needs four arguments (pid, exception pointer, thread id, dump path base) plus an
        // optional user id; other platforms take the pid, the path and an optional user id.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
            Console.WriteLine(args.Length);
            if (args.Length < 4)
            {
                // Each early exit waits for a key so the message stays visible in the console.
                Console.WriteLine("usage: [PID] [EXCEPTION_PTR] [THREADID] [PATH] [PRODUCT_USER_ID]?");
                Console.ReadKey();
                return;
            }

            try
            {
				int argIdx = 0;
				if (!int.TryParse(args[argIdx++], out int pid))
				{
					Console.WriteLine("Invalid pid format");
                    Console.ReadKey();
				  	return;
				}
				// IntPtr.TryParse reads a decimal number here, not hex; zero means the dump gets
				// no exception record.
				if (!IntPtr.TryParse(args[argIdx++], out IntPtr exceptionPtr))
				{
					Console.WriteLine("Invalid exception ptr format");
                    Console.ReadKey();
					return;
				}
				if (!uint.TryParse(args[argIdx++], out uint threadId))
				{
					Console.WriteLine("Invalid threadId format");
                    Console.ReadKey();
					return;
				}
				string path = args[argIdx++];
				// path is a base name, not a file: "_mini.dmp", ".txt" and ".bin" are appended to
				// it later, so only its directory has to exist.
				if (!Directory.Exists(Path.GetDirectoryName(path)))
				{
					Console.WriteLine("Invalid thead given: " + path);
                    Console.ReadKey();
					return;
				}
				string userId = args.Length > argIdx ? args[argIdx++] : string.Empty;
				
				Console.WriteLine("Unrailed crash detected! Creating memory dump..");
				Console.WriteLine("(Don't close to ensure a valid crash report)");
				Console.WriteLine("called with: ");
				Console.WriteLine("Pid: " + pid);
				Console.WriteLine("Exception ptr: {0:X}", exceptionPtr);
				Console.WriteLine("Path: " + path);
				Console.WriteLine("ThreadId: " + threadId);
				string version = string.Empty;
				// version is everything from the last "v-" to the end of path, e.g.
				// "C:\crash\v-12-ab\dump" gives "v-12-ab\dump"; it stays empty when there is no
				// "v-".
				if (path.LastIndexOf("v-") >= 0)
				{
					version = path.Substring(path.LastIndexOf("v-"));
				}
				string log = string.Empty;
				// The application's log folder under the user profile; the same base folder holds
				// the settings and last user id files used further down.
				string userLogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "godot", "app_userdata", "Unrailed2", "logs");
				var logPath = Path.Combine(userLogDir, "godot.log");
				var logCopyPath = Path.Combine(userLogDir, "godotCopy.log");
				// logDir is the full directory of the dump path and is compared below to
				// userLogDir as a plain string.
				var logDir = Path.GetDirectoryName(Path.GetFullPath(path));
				// The live log is copied with overwrite, so the parsing and the later attachment
				// both use the snapshot taken here.
				if (File.Exists(logPath))
				{
					File.Copy(logPath, logCopyPath, true);
				}
				int hash = 0;

				// The copied log is used when the dump sits in the user log folder or when the
				// version is unknown ("" or "v-999"), and a "v-<digits>-<word>" match in it then
				// replaces the version. Otherwise the log is the path's ".txt" file if one exists,
				// and it stays empty if not.
				if ((File.Exists(logCopyPath) && logDir == userLogDir) || (version == string.Empty) || version == "v-999")
				{
					try
					{
						log = File.ReadAllText(logCopyPath);
						var versionRegex = new Regex(@"v-\d+-\w+");
						var match = versionRegex.Match(log);
						if (match != null && match.Success)
						{
							version = match.Value;
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine($"Error reading file {ex}");
					}
				}
				else
				{
					var crashLogFile = path + ".txt";
					if (File.Exists(crashLogFile))
					{
						try
						{
							log = File.ReadAllText(crashLogFile);
						}
						catch (Exception ex)
						{
							Console.WriteLine($"Error reading file {ex}");
						}
					}
				}

				// Gets one "module!function+offset" line per matched frame; this text is put ahead
				// of the log in the uploaded report.
				StringBuilder hashTrace = new StringBuilder();
                try
				{
					// A user id from the command line wins; otherwise the product user id line is
					// searched in the full log, which is why this runs before ShortenLog cuts the
					// log.
					if (string.IsNullOrEmpty(userId))
					{
						var userIdRegex = new Regex(@"EOS User Product ID\:(.+)");
						var match = userIdRegex.Match(log);
						if (match.Success && match.Groups.Count >= 2)
						{
							userId = match.Groups[1].Value;
						}
					}
					// Only frames that survive ShortenLog are matched and hashed.
					log = ShortenLog(log);
					// Groups: 1 is the first token of the line, 3 the module before "!", 4 the
					// symbol (or the module when there is no "!"), 5 the hex digits after "+0x".
					// Multiline makes ^ match at each line start.
					var traceRegex = new Regex(@"^([^\s]+)\s+((.*)\!)?(.*)\+\W?0x([0-9a-fA-F]+)",
						RegexOptions.Multiline);
					var dir = AppContext.BaseDirectory;
					// The two modules are loaded only to read export addresses; a failed load
					// leaves the handle zero, and frames in that module are then hashed by name
					// with offset 0.
					NativeLibrary.TryLoad(dir + "\\..\\Unrailed2.exe", out IntPtr unrailed2);
					NativeLibrary.TryLoad(dir + "\\UnrailedGodot.dll", out IntPtr unrailedGodot);

					// Starts the hash with the same seed as Combine, so a log with no matched
					// frames hashes to 17; if an exception is thrown before this line, hash stays
					// 0.
					hash = 17;

					// Frames are rewritten and folded into hash in log order, so the same frames
					// in the same order give the same hash.
					log = traceRegex.Replace(log, match =>
					{
						var val = match.Value;
						if (match is { Success: true, Groups.Count: 6 })
						{
							var offsetGroup = match.Groups[5];
							if (offsetGroup is { Success: true } &&
							    long.TryParse(offsetGroup.ValueSpan,
								    System.Globalization.NumberStyles.AllowHexSpecifier,
								    System.Globalization.CultureInfo.InvariantCulture, out var offset))
							{
								var funcName = "";
								string modName;
								var modNameGroup = match.Groups[3];
								if (modNameGroup.Success)
								{
									modName = modNameGroup.Value;
									var sym = match.Groups[4].Value;
									// For the two loaded modules, the offset becomes relative to
									// the module: symbol offset plus export address minus module
									// base. Example: an export at base+0x2000 and "+0x1a" gives
									// 0x201a, and the frame text loses "!symbol" and shows the new
									// hex. If the export isn't found, the frame keeps its
									// symbol-relative offset and an empty function name.
									if (unrailedGodot != IntPtr.Zero && modName == "UnrailedGodot.dll")
									{
										if (NativeLibrary.TryGetExport(unrailedGodot, sym, out IntPtr unrailedGodotSym))
										{
											offset += unrailedGodotSym - unrailedGodot;
											val = val.Replace("!" + sym, "");
											val = val.Replace(offsetGroup.Value,
												offset.ToString("x",
													System.Globalization.CultureInfo.InvariantCulture));
										}
									}
									else if (unrailed2 != IntPtr.Zero && modName == "Unrailed2.exe")
									{
										if (NativeLibrary.TryGetExport(unrailed2, sym, out IntPtr unrailed2Sym))
										{
											offset += unrailed2Sym - unrailed2;
											val = val.Replace("!" + sym, "");
											val = val.Replace(offsetGroup.Value,
												offset.ToString("x",
													System.Globalization.CultureInfo.InvariantCulture));
										}
									}
									else
									{
										// In any other module the symbol name is hashed and the
										// offset is set to 0, so only the module and symbol names
										// change the hash.
										funcName = sym;
										offset = 0;
									}
								}
								else
								{
									// Without "!", group 4 holds the module name and the raw
									// offset is kept.
									modName = match.Groups[4].Value;
								}
                                // The trace line shows the offset in decimal, while the rewritten
                                // log shows it in hex.
                                hashTrace.AppendLine($"{modName}!{funcName}+{offset}");
                                if (!string.IsNullOrEmpty(funcName))
								{
									// The uint hash is reinterpreted as an int in the default
									// unchecked context, e.g. 2166136261 becomes -2128831035;
									// Combine's multiplications also wrap.
									hash = DeterministicCore.HashHelper.Combine(hash, (int)NameToHash(funcName));
								}
								if (!string.IsNullOrEmpty(modName))
								{
									hash = DeterministicCore.HashHelper.Combine(hash, (int)NameToHash(modName));
								}
								// The long offset is cut to its low 32 bits before it is combined.
								hash = DeterministicCore.HashHelper.Combine(hash, (int)offset);
							}
						}

						return val;
					});
					log += "\r\nHash:" + hash;
				}
				catch (Exception ex)
				{
					Console.WriteLine($"Error hashing log {ex}");
				}
				// Stays zero when no exception pointer was given, so the dump is then written
				// without an exception record.
				IntPtr exceptionInfo = IntPtr.Zero;
				if (exceptionPtr != IntPtr.Zero)
				{
					MiniDumpExceptionInformation miniDumpInfo = new MiniDumpExceptionInformation()
					{
						ClientPointers = true,
						ExceptionPointers = exceptionPtr,
						ThreadId = threadId,
					};
					// ClientPointers = true tells the dump writer that ExceptionPointers is an
					// address inside the crashed process, not inside this helper.
					exceptionInfo = (IntPtr)(&miniDumpInfo);
				}

				try
				{
					Console.WriteLine("Create mini dump...");
					// The target is killed only after the dump call returns, because a throwing
					// CollectDump skips Kill.
					Dumper.CollectDump(pid, exceptionInfo, path + "_mini.dmp", DumpTypeOption.CustomMini);
					Process.GetProcessById(pid).Kill();
				}
				catch (Exception err)
				{
					Console.WriteLine("Mini dump failed: " + err);
				}

				// Last source for the user id: a file under the user-data folder, read whole,
				// including any trailing newline.
				if (string.IsNullOrEmpty(userId))
				{
					string lastPeerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
						"godot", "app_userdata", "Unrailed2", "lastPeerId.txt");
					if (File.Exists(lastPeerPath))
					{
						try
						{
							userId = File.ReadAllText(lastPeerPath);
						}
						catch (Exception ex)
						{
							Console.WriteLine("Error reading: " + ex);
						}
					}
				}
				

				// The uploaded text is the trace lines, then a "Hash=" line, then the shortened
				// log.
				hashTrace.AppendLine("Hash=" + hash);
				hashTrace.Append(log);
				log = hashTrace.ToString();
				Console.WriteLine(hash);
				Console.WriteLine("--------------");
				Console.WriteLine("Version: " + version);
				Console.WriteLine("User: " + userId);
				Console.WriteLine("--------------");
				Console.WriteLine(log);
				Console.WriteLine("--------------");
				var uploader = new DumperUploader();
				string? id = null;
				try
				{
					// .Result blocks until the initial upload ends; on failure id stays null, and
					// the attachments that check id are skipped.
					id = uploader.UploadInitial(userId, version, log, hash).Result;
					Console.WriteLine($"Uploaded base data as {id}...");
				}
				catch (Exception ex)
				{
					Console.WriteLine("Initial upload failed: " + ex);
				}

				// Attachments start as they are added and keep running while the prompt below is
				// shown; they are awaited together at the end.
				List<Task> tasks = new List<Task>();
                if (id != null && File.Exists(logCopyPath))
					tasks.Add(uploader.AttachFile(id, logCopyPath));
				if (File.Exists(path + ".bin"))
					tasks.Add(uploader.AttachFile(id, path + ".bin"));

				// Any exception here, including one from rewriting the settings, is ignored and
				// the uploads continue.
				try
				{
					// A log without "OpenGL" that has one of the listed GPU strings is offered
					// opengl3_angle. Because of that, a log with the string shared by both lists
					// and no "OpenGL" always takes this branch. A log with "D3D12 " and one of the
					// other listed strings is offered vulkan. Answering Yes rewrites the settings,
					// starts the launch URI and returns, which skips the dump attachment and the
					// wait on uploads already started.
					if (!log.Contains("OpenGL") &&
					    ((log.Contains("HD Graphics") || log.Contains("UHD") || log.Contains("AMD Radeon") ||
					      log.Contains("igd12um64xel")) || log.Contains("Iris(R)")))
					{
						if (Dumper.MsgBox("Unrailed 2 Crashed!\r\nRetry with lower graphics?", "?"))
						{
							string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
								"godot", "app_userdata", "Unrailed2", "godot_settings.godot");
							ConfigReader.PatchDriver(configPath, "opengl3_angle");
							var proc = new Process();
							proc.StartInfo = new ProcessStartInfo("steam://run/STEAM_APP_ID")
							{
								UseShellExecute = true
							};
							proc.Start();
							return;
						}
					}
					else if ((log.Contains("NVIDIA ") || log.Contains("AMD Radeon") || log.Contains("D3D12Core.dll")) && log.Contains("D3D12 "))
					{
						if(Dumper.MsgBox("Unrailed 2 Crashed with DirectX!\r\nRetry with Vulkan?", "?"))
						{
							string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "godot", "app_userdata", "Unrailed2", "godot_settings.godot");
							ConfigReader.PatchDriver(configPath, "vulkan");
							var proc = new Process();
							proc.StartInfo = new ProcessStartInfo("steam://run/STEAM_APP_ID")
							{
								UseShellExecute = true
							};
							proc.Start();
							return;
						}
					}
				}
				catch (Exception)
				{
				}

				try
				{
					if(id != null && File.Exists(path + "_mini.dmp")) 
						tasks.Add(uploader.AttachFile(id, path + "_mini.dmp", true));
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.ToString());
				}
				try
				{
					// The symbols file next to this helper is attached when present; its path is
					// printed either way.
					string sdb = Path.Combine(AppContext.BaseDirectory, "UnrailedGodot.sdb");
					Console.WriteLine("SDB path: " + sdb);
					if (id != null && File.Exists(sdb))
					{
						tasks.Add(uploader.AttachFile(id, sdb));
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.ToString());
				}

				Console.WriteLine("Waiting for tasks...");
				// Blocks until every attachment task ends; a faulted task makes WaitAll throw, and
				// the outer catch reports it.
				Task.WaitAll(tasks.ToArray());
				Console.WriteLine("All tasks finished!");
            } 
            catch (Exception ex)
            {
                Console.WriteLine("Error");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }

            Console.ReadKey();
        }
		else
		{
			Console.WriteLine(args.Length);
			if (args.Length < 2)
			{
				Console.WriteLine("usage: [PID] [PATH] [PRODUCT_USER_ID]?");
				Console.ReadKey();
				return;
			}

			try
			{
				int argIdx = 0;
				if (!int.TryParse(args[argIdx++], out int pid))
				{
					Console.WriteLine("Invalid pid format");
					Console.ReadKey();
					return;
				}
				string path = args[argIdx++];
				if (!Directory.Exists(Path.GetDirectoryName(path)))
				{
					Console.WriteLine("Invalid path given: " + path);
					Console.ReadKey();
					return;
				}
				string userId = args.Length > argIdx ? args[argIdx++] : string.Empty;

				Console.WriteLine("Unrailed crash detected! Creating memory dump..");
				Console.WriteLine("(Don't close to ensure a valid crash report)");
				Console.WriteLine("called with: ");
				Console.WriteLine("Pid: " + pid);
				Console.WriteLine("Path: " + path);
				// createdump is taken from the running runtime's directory, with ".exe" added when
				// the bare name doesn't exist.
				var runtimeDir = RuntimeEnvironment.GetRuntimeDirectory();
				string executable = runtimeDir + "createdump";
				if (!File.Exists(executable))
				{
					executable += ".exe";
				}

				// First a normal dump (-n) is written to "_mini.dmp", then a dump with heap (-h)
				// to "_full.dmp"; each run is waited for before the next one starts. Process.Start
				// can return null, hence the null-conditional wait.
				ProcessStartInfo startInfo = new ProcessStartInfo
				{
					FileName = executable,
					ArgumentList = { "-f", $"{path}_mini.dmp", "-n", pid.ToString() }
				};

				var proc = Process.Start(startInfo);
				proc?.WaitForExit();
				startInfo = new ProcessStartInfo
				{
					FileName = executable,
					ArgumentList = { "-f", $"{path}_full.dmp", "-h", pid.ToString() }
				};

				proc = Process.Start(startInfo);
				proc?.WaitForExit();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error");
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}

			Console.ReadKey();
        }
	}

	/// <summary>
	/// 32-bit FNV-1: for each UTF-16 unit, multiply by the FNV prime, then XOR in the unit, with
	/// uint wraparound; an empty string returns the offset basis 2166136261.
	/// </summary>
	internal static uint NameToHash(string name)
	{
		uint hash = 2166136261;
		for (int i = 0; i < name.Length; i++)
		{
			uint c = name[i];
			hash *= 16777619;
			hash ^= c;
		}
		return hash;
	}
	
	/// <summary>
	/// Keeps the log up to the end of the first line containing "Using Device", or a fixed header
	/// when there is no such line or no newline after it, then two newlines and the block from
	/// ShortenCrash. The head/tail fallback runs only if that throws: the first 10 lines, "...",
	/// then the last 40 lines only when there are more than 50, so 30 lines keep just the first 10.
	/// If both steps throw, the text is returned unchanged.
	/// </summary>
	internal static string ShortenLog(string text)
	{
		string ret;
		try
		{
			ret = "Godot Engine";
			int idx = text.IndexOf("Using Device");
			if (idx >= 0)
			{
				int endLineIdx = text.IndexOf("\n", idx);
				if (endLineIdx >= 0)
				{
					ret = text.Substring(0, endLineIdx);
				}
			}

			string shortCrash = ShortenCrash(text);
			ret += "\n\n";
			ret += shortCrash;
			return ret;
		}
		catch (Exception ex)
		{
			Console.WriteLine($"Error shortening log {ex}");
		}

		try
		{
			var lines = text.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
			int keepFirst = 10;
			int keepLast = 40;
			var headLines = lines.Length > keepFirst ? lines[..keepFirst] : lines;
			var endLines = (lines.Length > (keepLast + keepFirst) ? lines[^keepLast..] : [""]);
			return string.Join("\r\n", headLines) + "\r\n...\r\n" + string.Join("\r\n", endLines);
		}
		catch (Exception ex)
		{
			Console.WriteLine($"Error shortening log (2) {ex}");
		}

		return text;
	}

	internal static string ShortenCrash(string input)
	{
		string[] lines = input.Split(new string[] { "\n" }, StringSplitOptions.None);

		// Find all lines that are only = (any number)
		List<int> equalLineIdx = new List<int>();
		for (int i = 0; i < lines.Length; i++)
		{
			// Splitting on "\n" leaves any "\r" at the end of a line, and a line with that "\r"
			// doesn't match this pattern.
			if (Regex.IsMatch(lines[i], @"^=+$"))
			{
				equalLineIdx.Add(i);
			}
		}
		if (equalLineIdx.Count >= 2)
		{
			int end = equalLineIdx[^1];
			int start = equalLineIdx[^2];
            string[] crashMarkers = [
                "-- END OF C++ BACKTRACE --",
                "Dumping the backtrace",
                "Program crashed"
            ];
            bool done = false;
            for (int i = equalLineIdx.Count - 1; i >= 1 && !done; i--)
			{
				for (int j = equalLineIdx[i-1] + 1; j < equalLineIdx[i]; j++)
				{
					if (crashMarkers.Any(m => lines[j].Contains(m)))
					{
						start = equalLineIdx[i-1];
						end = equalLineIdx[i];
						done = true;
						break;
					}
				}
			}

            List<string> lineList = [];
            for (int i = start + 1; i < end; i++)
            {
                lineList.Add(lines[i]);
            }

            return string.Join("\r\n", lineList);
		}

		return input;
	}

	/// <summary>
	/// Laid out in sequence with 4-byte packing; Main passes the address of a local instance
	/// straight to the dump call as its exception parameter.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct MiniDumpExceptionInformation
	{
		public uint ThreadId;
		public IntPtr ExceptionPointers;

		[MarshalAs(UnmanagedType.Bool)] public bool ClientPointers;
	}

	/// <summary>
	/// Picks the flag set that CollectDump builds; Main passes only CustomMini.
	/// </summary>
	public enum DumpTypeOption : int
	{
		Full,
		Heap,
		Mini,
		Triage,
		CustomMini
	}
}


namespace NetDumper
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.IO;

	internal class ConfigReader
	{
		// Parses the configuration into a list of section/key/value lines
		internal static List<ConfigLine> CreateOverride(string rawConfig)
		{
			var overrides = new List<ConfigLine>();

			// Current section being processed
			string currentSection = null;

			// Split raw config into lines and process each line
			var configLines = rawConfig.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

			// Key lines are tested before headers, so once a section exists, any line with "="
			// after its first character is a key. Lines before the first header, blank lines and
			// other lines are dropped. The value is everything after the first "=", e.g. "a=b=c"
			// gives key "a" and value "b=c", and duplicate keys are all kept.
			foreach (var line in configLines)
			{
				var trimmedLine = line.Trim(); // Remove extra spaces

				// Check for key-value pairs (e.g., key=value)
				var separatorIndex = trimmedLine.IndexOf('=');
				if (separatorIndex > 0 && currentSection != null)
				{
					var key = trimmedLine[..separatorIndex].Trim(); // Key
					var value = trimmedLine[(separatorIndex + 1)..]; // Value

					overrides.Add(new ConfigLine(currentSection, key, value));
				}
				// Check for section headers (e.g., [Section])
				else if (trimmedLine.StartsWith('[') && trimmedLine.EndsWith(']'))
				{
					currentSection = trimmedLine[1..^1]; // Extract section name
				}
			}

			return overrides;
		}
		
		/// <summary>
		/// OrderBy is a stable sort, so sections come out in alphabetical order while keys keep
		/// their order inside a section. The file is overwritten, and each section is written as a
		/// blank line, its header and another blank line, so only the lines CreateOverride kept
		/// survive.
		/// </summary>
		public static void WriteFile(List<ConfigLine> lines, string path)
		{
			var sortedLines = lines.OrderBy(x => x.section);

			using (StreamWriter writer = new StreamWriter(path, false))
			{
				string lastSection = "";

				foreach (var (section, key, value) in sortedLines)
				{
					if (section != lastSection)
					{
						writer.WriteLine();
						writer.WriteLine("[" + section + "]");
						writer.WriteLine();
						lastSection = section;
					}

					writer.WriteLine(key + "=" + value);
				}
			}
		}
		
		/// <summary>
		/// The driver is written in double quotes. The first line keyed
		/// rendering_device/driver.windows is changed, whatever its section; if there is none, the
		/// line is added to the rendering section, and a missing file ends up holding only that
		/// line.
		/// </summary>
		public static void PatchDriver(string path, string driver)
		{
			driver = "\"" + driver + "\"";
			var lines = new List<ConfigLine>();
			if (File.Exists(path))
				lines = CreateOverride(File.ReadAllText(path));
			bool found = false;
			// The span gives ref access to the structs stored in the list, so the assignment
			// changes the stored line and not a copy; the list must not change size during this
			// loop.
			foreach (ref var line in CollectionsMarshal.AsSpan(lines))
			{
				if (line.key == "rendering_device/driver.windows")
				{
					line.value = driver;
					found = true;
					break;
				}
			}
			if (!found)
			{
				lines.Add(new ConfigLine("rendering", "rendering_device/driver.windows", driver));
			}
			WriteFile(lines, path);
		}
		
		/// <summary>
		/// section and key are redeclared get-only, while value keeps the settable property the
		/// positional record struct generates, which PatchDriver assigns through a ref.
		/// </summary>
		internal record struct ConfigLine(
			string section,
			string key,
			string value
			)
		{
			public string section { get; } = section;
			public string key { get; } = key;
		}
	}

	/// <summary>
	/// Windows-only calls of the crash helper: the minidump through dbghelp and the Yes/No box
	/// through user32.
	/// </summary>
	internal static class Dumper
	{
		/// <summary>
		/// The values are the dbghelp minidump type flags and are combined bitwise.
		/// </summary>
		[Flags]
		private enum MiniDumpType : uint
		{
			WithDataSegs = 0x1,
			WithFullMemory = 0x2,
			WithHandleData = 0x4,
			FilterMemory = 0x8,
			ScanMemory = 0x10,
			WithUnloadedModules = 0x20,
			WithIndirectlyReferencedMemory = 0x40,
			FilterModulePaths = 0x80,
			WithProcessThreadData = 0x100,
			WithPrivateReadWriteMemory = 0x200,
			WithoutOptionalData = 0x400,
			WithFullMemoryInfo = 0x800,
			WithThreadInfo = 0x1000,
			IgnoreInaccessibleMemory = 0x20000,
			WithTokenInformation = 0x40000,
			FilterTriage = 0x100000,
		}

		[DllImport("dbghelp.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeHandle hFile,
			MiniDumpType dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

		/// <summary>
		/// Writes a minidump of process pid to a file created at path. exceptionInfo points to a
		/// Program.MiniDumpExceptionInformation or is IntPtr.Zero. Throws when the dump fails.
		/// </summary>
		internal static void CollectDump(int pid, IntPtr exceptionInfo, string path, Program.DumpTypeOption type)
		{
			// Base flag set shared by Mini, Full, Heap and CustomMini; Triage builds its own set,
			// and CustomMini adds indirectly referenced memory, memory scanning and process thread
			// data.
			const MiniDumpType mini = MiniDumpType.WithDataSegs | MiniDumpType.WithHandleData |
				MiniDumpType.WithUnloadedModules | MiniDumpType.WithFullMemoryInfo | MiniDumpType.WithThreadInfo |
				MiniDumpType.WithTokenInformation;
			MiniDumpType dumpType = type switch
			{
				Program.DumpTypeOption.Mini => mini,
				Program.DumpTypeOption.Full => mini | MiniDumpType.WithFullMemory,
				Program.DumpTypeOption.Heap => mini | MiniDumpType.WithPrivateReadWriteMemory,
				Program.DumpTypeOption.Triage => MiniDumpType.FilterTriage | MiniDumpType.IgnoreInaccessibleMemory |
					MiniDumpType.WithoutOptionalData | MiniDumpType.WithProcessThreadData |
					MiniDumpType.FilterModulePaths | MiniDumpType.WithUnloadedModules | MiniDumpType.FilterMemory |
					MiniDumpType.WithHandleData,
				Program.DumpTypeOption.CustomMini => mini | MiniDumpType.WithIndirectlyReferencedMemory |
					MiniDumpType.ScanMemory | MiniDumpType.WithProcessThreadData,
				_ => throw new ArgumentOutOfRangeException(nameof(type)),
			};
			using Process process = Process.GetProcessById(pid);
			using FileStream file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
			// The error code is available because the import sets SetLastError. The file is
			// created, truncating any earlier one, before the call, and a failed call leaves it on
			// disk.
			if (!MiniDumpWriteDump(process.Handle, (uint)pid, file.SafeFileHandle, dumpType, exceptionInfo,
				    IntPtr.Zero, IntPtr.Zero))
			{
				throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
			}
		}

		/// <summary>
		/// Shows a Yes/No box (MB_YESNO) and returns true when the answer is Yes (IDYES).
		/// </summary>
		internal static bool MsgBox(string text, string caption)
		{
			return MessageBox(IntPtr.Zero, text, caption, 0x4) == 6;
		}
	}
}
