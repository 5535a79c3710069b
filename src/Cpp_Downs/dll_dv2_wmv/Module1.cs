/*
 * Splits a DV AVI into one WMV per continuous recording, or re-encodes it whole, on a worker
 * thread whose state lives in a native MediatorDv block that callers poll. Run resets the block
 * and starts the job. Breaks walks the AVI frame chunks and cuts a new fragment wherever the
 * embedded recording clock jumps. Encode then runs ffmpeg per fragment and turns its progress
 * output into a percentage. The worker and the cancelling thread share m_nTask: Finished stops
 * every loop, and SetTask never overwrites it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DllDv2Wmv;

/// <summary>
/// The fixed size matches the last field: m_szFile starts at offset 96 and holds 1312 two-byte
/// chars, and 96 + 2624 = 2720.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 2720)]
internal unsafe struct MediatorDv
{
	[FieldOffset(8)]
	public IntPtr m_hThread;

	[FieldOffset(16)]
	public byte m_bDetectComplete;

	[FieldOffset(40)]
	public TrimmerDv * m_pTrimmer;

	[FieldOffset(64)]
	public int m_nFile;

	[FieldOffset(68)]
	public int m_nTask;

	[FieldOffset(72)]
	public int m_nProgress;

	[FieldOffset(96)]
	public fixed char m_szFile[1312];
}

internal struct TrimmerDv
{
	public IntPtr m_hProcess;
}

internal static unsafe class Module1
{
	/// <summary>
	/// Memory comes from the unmanaged heap, so it must be released with delete, not left to the
	/// garbage collector.
	/// </summary>
	public static void * @new(int size)
	{
		return (void *)Marshal.AllocHGlobal(size);
	}

	public static void delete(void * p)
	{
		Marshal.FreeHGlobal((IntPtr)p);
	}

	/// <summary>
	/// Counts the chars before the first NUL, so the buffer must contain a terminator.
	/// </summary>
	public static int lstrlenW(char * s)
	{
		int n = 0;
		while (s[n] != '\0')
		{
			n = n + 1;
		}
		return n;
	}

	public static void AssignNativeHandleA(std.NativeHandleA * p, std.NativeHandleA * s)
	{
		*p = *s;
	}

	public static MediatorDv * MediatorDv__MediatorDv(MediatorDv * p)
	{
		*p = default(MediatorDv);
		p->m_nTask = (int)TaskType.None;
		return p;
	}

	/// <summary>
	/// The order matters. Marking the task Finished stops the worker's loops, and killing ffmpeg
	/// ends Encode's blocking ReadLine. Only after both does the Join return promptly.
	/// </summary>
	public static void MediatorDv_cleanup(MediatorDv * p)
	{
		p->m_nTask = (int)TaskType.Finished;
		TrimmerDv * t = p->m_pTrimmer;
		if (t != null)
		{
			StopTrimmer(t);
			TrimmerDv_cleanup(t);
			delete(t);
			p->m_pTrimmer = null;
		}
		if (p->m_hThread != IntPtr.Zero)
		{
			// The thread is kept as a GCHandle so the native struct can hold it as an IntPtr, and
			// freeing the handle releases it.
			GCHandle h = GCHandle.FromIntPtr(p->m_hThread);
			((Thread)h.Target).Join();
			h.Free();
			p->m_hThread = IntPtr.Zero;
		}
	}

	public static void MediatorDv__Detect_Breaks(MediatorDv * p, string str)
	{
		// m_bDetectComplete is set only when the detection ran to the end without a cancel. A
		// missing file throws IOException inside Run and leaves it 0.
		Run(p, TaskType.PrepareBreaksDetection, () =>
		{
			Breaks(p, str);
			if (p->m_nTask != (int)TaskType.Finished)
			{
				p->m_bDetectComplete = 1;
			}
		});
	}

	public static void MediatorDv__Process(MediatorDv * p, string str, string str2, string strProfile)
	{
		Run(p, TaskType.PrepareBreaksDetection, () =>
		{
			List<CTrimFrag> l = Breaks(p, str);
			SetTask(p, TaskType.PrepareNextStage);
			for (int i = 0; i < l.Count && p->m_nTask != (int)TaskType.Finished; i++)
			{
				p->m_nFile = i;
				// i = 0 gives "<name>_001.wmv" in the output folder.
				SetFile(p, Path.Combine(str2, Path.GetFileNameWithoutExtension(str) + "_" + (i + 1).ToString("000") + ".wmv"));
				SetTask(p, TaskType.PrepareNextFile);
				Encode(p, str, l[i], strProfile, TaskType.Trimming);
			}
		});
	}

	public static void MediatorDv__Full_Encode(MediatorDv * p, string str, string str2, string strProfile)
	{
		Run(p, TaskType.PrepareFullReencoding, () =>
		{
			CTrimFrag c = new CTrimFrag();
			using (FileStream f = File.OpenRead(str))
			{
				// Duration is frame count over frame rate, for example 150 frames at 25 fps gives
				// 6.0 seconds.
				c.Stop = Frames(f, out double fps).Count / fps;
			}
			SetFile(p, Path.Combine(str2, Path.GetFileNameWithoutExtension(str) + ".wmv"));
			Encode(p, str, c, strProfile, TaskType.FullReencoding);
		});
	}

	public static void StopTrimmer(TrimmerDv * p)
	{
		Process pr = (Process)GCHandle.FromIntPtr(p->m_hProcess).Target;
		if (!pr.HasExited)
		{
			pr.Kill();
		}
	}

	public static void TrimmerDv_cleanup(TrimmerDv * p)
	{
		GCHandle.FromIntPtr(p->m_hProcess).Free();
	}

	private static void Run(MediatorDv * p, TaskType nTask, Action job)
	{
		// Cleanup first ends any previous job, so only one worker and one ffmpeg exist per
		// mediator.
		MediatorDv_cleanup(p);
		p->m_bDetectComplete = 0;
		p->m_nFile = 0;
		p->m_nProgress = 0;
		p->m_szFile[0] = '\0';
		p->m_nTask = (int)nTask;
		Thread th = new Thread(() =>
		{
			try
			{
				job();
			}
			catch (IOException)
			{
			}
			p->m_nTask = (int)TaskType.Finished;
		});
		p->m_hThread = GCHandle.ToIntPtr(GCHandle.Alloc(th));
		th.Start();
	}

	private static void SetTask(MediatorDv * p, TaskType nTask)
	{
		int o;
		// The compare-exchange retries until it either swaps the value or sees Finished. This
		// keeps a cancel from being undone by the worker.
		do
		{
			o = p->m_nTask;
		}
		while (o != (int)TaskType.Finished && Interlocked.CompareExchange(ref p->m_nTask, (int)nTask, o) != o);
		p->m_nProgress = 0;
	}

	private static void SetFile(MediatorDv * p, string s)
	{
		// Copies the terminator too, at index s.Length.
		for (int i = 0; i <= s.Length; i++)
		{
			p->m_szFile[i] = i < s.Length ? s[i] : '\0';
		}
	}

	private static List<long> Frames(FileStream f, out double fps)
	{
		List<long> l = new List<long>();
		BinaryReader r = new BinaryReader(f);
		fps = 30000 / 1001.0;
		// Walks RIFF chunks. RIFF and LIST headers are entered by skipping only their 4-byte form
		// type. A chunk ending in dc or db records the offset of its data. Every other chunk is
		// skipped with its size padded to even, so n = 5 skips 6 bytes.
		while (f.Position + 8 <= f.Length)
		{
			string id = Encoding.ASCII.GetString(r.ReadBytes(4));
			long n = r.ReadUInt32();
			if (id == "RIFF" || id == "LIST")
			{
				f.Seek(4, SeekOrigin.Current);
				continue;
			}
			if (id.EndsWith("dc") || id.EndsWith("db"))
			{
				l.Add(f.Position);
				// A 144000-byte frame chunk selects 25 fps, and any other size selects 30000/1001.
				fps = n == 144000 ? 25 : 30000 / 1001.0;
			}
			f.Seek(n + (n & 1), SeekOrigin.Current);
		}
		return l;
	}

	private static List<CTrimFrag> Breaks(MediatorDv * p, string str)
	{
		List<CTrimFrag> l = new List<CTrimFrag>();
		using (FileStream f = File.OpenRead(str))
		{
			List<long> fr = Frames(f, out double fps);
			SetTask(p, TaskType.BreaksDetection);
			byte[] b = new byte[480];
			DateTime t = DateTime.MinValue, o, n;
			CTrimFrag c = null;
			for (int i = 0; i < fr.Count && p->m_nTask != (int)TaskType.Finished; i++)
			{
				f.Position = fr[i];
				f.Read(b, 0, 480);
				int d = 0, h = 0;
				// VAUX packs: 0x62 date, 0x63 time, in BCD
				for (int k = 243; k < 480; k += 80)
				{
					for (int j = k; j < k + 75; j += 5)
					{
						if (b[j] == 0x62)
						{
							d = j;
						}
						else if (b[j] == 0x63)
						{
							h = j;
						}
					}
				}
				o = t;
				// The masked BCD bytes print as decimal digits when formatted as hex, for example
				// 0x23 gives "23". If the parse fails, t keeps its previous value, so no break is
				// detected.
				if (d > 0 && h > 0 && DateTime.TryParseExact(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", b[d + 4], b[d + 3] & 0x1F, b[d + 2] & 0x3F, b[h + 4] & 0x3F, b[h + 3] & 0x7F, b[h + 2] & 0x7F), "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out n))
				{
					t = n;
				}
				// A new fragment starts at the first frame, or when the clock goes backwards or
				// jumps by more than a second. At 25 fps a break at frame 50 gives Start = 2.0.
				if (c == null || t < o || t > o.AddSeconds(1))
				{
					c = new CTrimFrag();
					c.Start = i / fps;
					l.Add(c);
				}
				c.Stop = (i + 1) / fps;
				p->m_nProgress = (i + 1) * 100 / fr.Count;
			}
		}
		return l;
	}

	private static void Encode(MediatorDv * p, string str, CTrimFrag c, string strProfile, TaskType nTask)
	{
		if (p->m_nTask == (int)TaskType.Finished)
		{
			return;
		}
		Process pr = Process.Start(new ProcessStartInfo("ffmpeg", string.Format(CultureInfo.InvariantCulture, "-y -v error -nostats -progress pipe:1 -ss {0} -i \"{1}\" -t {2} -c:v wmv2 -c:a wmav2 {3} \"{4}\"", c.Start, str, c.Stop - c.Start, strProfile, new string(p->m_szFile))) { UseShellExecute = false, RedirectStandardOutput = true });
		TrimmerDv * t = (TrimmerDv *)@new(sizeof(TrimmerDv));
		t->m_hProcess = GCHandle.ToIntPtr(GCHandle.Alloc(pr));
		p->m_pTrimmer = t;
		SetTask(p, nTask);
		string s;
		while ((s = pr.StandardOutput.ReadLine()) != null)
		{
			if (s.StartsWith("out_time_us=") && long.TryParse(s.Substring(12), out long us))
			{
				// out_time_us over the duration times 1e4 gives a percentage. For a 2 s fragment,
				// 1000000 µs gives 50.
				p->m_nProgress = (int)(us / ((c.Stop - c.Start) * 1e4));
			}
		}
		pr.WaitForExit();
		// else Skip, Cancel or cleanup freed it
		if (p->m_nTask == (int)nTask && p->m_pTrimmer == t)
		{
			TrimmerDv_cleanup(t);
			delete(t);
			p->m_pTrimmer = null;
		}
	}
}
