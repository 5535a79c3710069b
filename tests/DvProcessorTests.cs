/*
 * Builds three 2-second DV recordings stamped 10:00, 11:30 and 10:05, then concatenates them into
 * clip.avi. The jump forward and the step back should yield three fragments. Each test drives a
 * DvProcessor and polls its state until a target task is reached.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DllDv2Wmv;
using Xunit;

public class DvProcessorTests
{
	static readonly string Dir = Path.Combine(Path.GetTempPath(), "dv2wmv");
	const string Profile = "-s 640x480";

	static DvProcessorTests()
	{
		if (Directory.Exists(Dir))
		{
			Directory.Delete(Dir, true);
		}
		Directory.CreateDirectory(Dir);
		foreach (string s in new[] { "a 10:00", "b 11:30", "c 10:05" })
		{
			Tool("ffmpeg", "-f lavfi -i testsrc=d=2:s=720x576:r=25 -f lavfi -i sine=d=2 -ac 2 -target pal-dv -metadata creation_time=2001-02-03T" + s.Substring(2) + ":00 " + s[0] + ".dv");
		}
		Tool("ffmpeg", "-i concat:a.dv|b.dv|c.dv -c copy clip.avi");
	}

	static string Tool(string exe, string args)
	{
		// Runs with -v error in the shared temp folder and returns only stdout.
		Process p = Process.Start(new ProcessStartInfo(exe, "-v error " + args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true });
		return p.StandardOutput.ReadToEnd();
	}

	static string Probe(string wmv)
	{
		// Prints the video width, then the container duration, one per line, for example
		// "640\n2.0".
		return Tool("ffprobe", "-select_streams v -show_entries stream=width:format=duration -of csv=p=0 " + wmv);
	}

	static HashSet<string> Poll(DvProcessor d, TaskType until)
	{
		HashSet<string> seen = new HashSet<string>();
		// Records each distinct task, number and file snapshot. It fails after 100000 polls of
		// about 1 ms instead of hanging.
		for (int i = 0; d.TaskType() != until; i++)
		{
			Assert.True(i < 100000);
			seen.Add(d.TaskName() + " " + d.TaskNum() + " " + d.TaskFileName());
			Thread.Sleep(1);
		}
		return seen;
	}

	static string Start(DvProcessor d, string name)
	{
		string o = Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;
		d.Process(Path.Combine(Dir, "clip.avi"), o, Profile);
		// Appending n gives clip_001.wmv to clip_003.wmv.
		return Path.Combine(o, "clip_00");
	}

	[Theory]
	[InlineData("clip.avi", true)]
	[InlineData("none.avi", false)]
	public void DetectBreaks(string avi, bool complete)
	{
		using (DvProcessor d = new DvProcessor())
		{
			d.DetectBreaks(Path.Combine(Dir, avi));
			Poll(d, TaskType.Finished);
			Assert.Equal(complete, d.DetectComplete());
		}
	}

	[Fact]
	public void ProcessWritesOneWmvPerRecording()
	{
		using (DvProcessor d = new DvProcessor())
		{
			string f = Start(d, "process");
			HashSet<string> seen = Poll(d, TaskType.Finished);
			Assert.True(d.TaskProgress() > 90);
			for (int n = 1; n <= 3; n++)
			{
				Assert.Contains("Trimming DV AVI to WMV " + n + " " + f + n + ".wmv", seen);
				Assert.StartsWith("640\n2.0", Probe(f + n + ".wmv"));
			}
		}
	}

	[Fact]
	public void FullEncodeWritesTheWholeFile()
	{
		string f = Path.Combine(Dir, "clip.wmv");
		using (DvProcessor d = new DvProcessor())
		{
			d.FullEncode(Path.Combine(Dir, "clip.avi"), Dir, Profile);
			Assert.Contains("Full reencoding 1 " + f, Poll(d, TaskType.Finished));
		}
		Assert.StartsWith("640\n6.0", Probe(f));
	}

	[Fact]
	public void SkipStopsTheFileAndGoesOn()
	{
		using (DvProcessor d = new DvProcessor())
		{
			string f = Start(d, "skip");
			Poll(d, TaskType.Trimming);
			d.Skip();
			Poll(d, TaskType.Finished);
			// A skipped first file is cut short, so its probe must differ from the full-length
			// third.
			Assert.NotEqual(Probe(f + "1.wmv"), Probe(f + "3.wmv"));
		}
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void CancelOrDisposeWritesNoFurtherFile(bool cancel)
	{
		DvProcessor d = new DvProcessor();
		string f = Start(d, "end" + cancel);
		Poll(d, TaskType.Trimming);
		if (cancel)
		{
			d.Cancel();
			Assert.Equal(TaskType.Finished, d.TaskType());
		}
		d.Dispose();
		// Cancel and Dispose both end the run during the first file, so the second file is never
		// created.
		Assert.False(File.Exists(f + "2.wmv"));
	}
}
