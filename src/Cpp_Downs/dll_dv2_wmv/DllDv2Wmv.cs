/*
 * Wraps a native mediator object that drives DV AVI to WMV work, so managed callers can start it
 * and poll its status. DvProcessor allocates the mediator in its constructor and keeps it behind
 * one pointer. It forwards detection, processing and encoding calls to native functions, and reads
 * the mediator's task, progress, file index and file name fields for polling. Skip and Cancel stop
 * and free the mediator's trimmer before switching its task. Dispose cleans up and frees the
 * mediator and then nulls the pointer.
 */
using System.Runtime.CompilerServices;
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace DllDv2Wmv
{
	public class CTrimFrag
	{
		public double Start;

		public double Stop;

		/// <summary>
		/// Copies both bounds from fr, which must not be null.
		/// </summary>
		public CTrimFrag(CTrimFrag fr)
		{
			Start = fr.Start;
			Stop = fr.Stop;
		}

		public CTrimFrag()
		{
			Start = 0.0;
			Stop = 0.0;
		}
	}

	public class DvProcessor
		: IDisposable
	{
		/// <summary>
		/// Native memory is released only when disposing is true. Nulling the pointer afterwards
		/// makes a second Dispose a no-op through the null check.
		/// </summary>
		protected unsafe virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				MediatorDv * s = m_pMediatorDv;
				if (s != null)
				{
					Module1.MediatorDv_cleanup(s);
					Module1.delete(s);
				}
				m_pMediatorDv = null;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public unsafe void DetectBreaks(string str)
		{
			Module1.MediatorDv__Detect_Breaks(m_pMediatorDv, str);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool DetectComplete()
		{
			// Like the other status getters, this dereferences m_pMediatorDv directly, so it needs
			// a live mediator and must be called before Dispose.
			return m_pMediatorDv->m_bDetectComplete != 0;
		}

		public unsafe DvProcessor()
		{
			// If the native constructor throws, t stays false and the finally block frees the raw
			// allocation. On success the constructed object is owned by m_pMediatorDv.
			MediatorDv * p = (MediatorDv *)Module1.@new(sizeof(MediatorDv));
			bool t = false;
			MediatorDv * s;
			try
			{
				if (p != null)
				{
					s = Module1.MediatorDv__MediatorDv(p);
					t = true;
				}
				else
				{
					s = null;
					t = true;
				}
			}
			finally
			{
				if (!t)
				{
					Module1.delete(p);
				}
			}
			m_pMediatorDv = s;
		}

		private unsafe void Destroy()
		{
			MediatorDv * p = null;
			MediatorDv * p_1 = m_pMediatorDv;
			if (p_1 != null)
			{
				Module1.MediatorDv_cleanup(p_1);
				p = p_1;
			}
			Module1.delete(p);
			m_pMediatorDv = null;
		}

		public unsafe void Process(string str, string str2, string strProfile)
		{
			Module1.MediatorDv__Process(m_pMediatorDv, str, str2, strProfile);
		}

		public unsafe void FullEncode(string str, string str2, string strProfile)
		{
			Module1.MediatorDv__Full_Encode(m_pMediatorDv, str, str2, strProfile);
		}

		public unsafe void Skip()
		{
			MediatorDv * p = m_pMediatorDv;
			if (p != null)
			{
				// The trimmer is stopped, cleaned up and freed, then nulled so later Skip or
				// Cancel calls pass over it.
				TrimmerDv * s = p->m_pTrimmer;
				if (s != null)
				{
					Module1.StopTrimmer(s);
					Module1.TrimmerDv_cleanup(s);
					Module1.delete(s);
					p->m_pTrimmer = null;
				}
				// Skip sets the task to PrepareNextFile, whereas Cancel sets it to Finished.
				p->m_nTask = (int)DllDv2Wmv.TaskType.PrepareNextFile;
			}
		}

		public unsafe void Cancel()
		{
			MediatorDv * p = m_pMediatorDv;
			if (p != null)
			{
				TrimmerDv * s = p->m_pTrimmer;
				if (s != null)
				{
					Module1.StopTrimmer(s);
					Module1.TrimmerDv_cleanup(s);
					Module1.delete(s);
					p->m_pTrimmer = null;
				}
				p->m_nTask = (int)DllDv2Wmv.TaskType.Finished;
			}
		}

		public unsafe int TaskProgress()
		{
			// The value is clamped to 0..100. For example, 130 becomes 100 and -5 becomes 0.
			int p = m_pMediatorDv->m_nProgress;
			if (p < 0)
			{
				p = 0;
			}
			else if (p > 100)
			{
				p = 100;
			}
			return p;
		}

		public unsafe string TaskName()
		{
			int p = m_pMediatorDv->m_nTask;
			// Codes 0 to 7 each map to a fixed label, and any other code yields an empty string.
			if (p != 0)
			{
				if (p != 1)
				{
					if (p != 2)
					{
						if (p != 3)
						{
							if (p != 4)
							{
								if (p != 5)
								{
									if (p != 6)
									{
										if (p != 7)
										{
											if (p != 8)
											{
												return "";
											}
											return "";
										}
										return "Preparing for next stage";
									}
									return "Finished";
								}
								return "Full reencoding";
							}
							return "Preparing for full reencoding";
						}
						return "Trimming DV AVI to WMV";
					}
					return "Preparing for next file";
				}
				return "Breaks detection";
			}
			return "Preparing for breaks detection";
		}

		public unsafe int TaskNum()
		{
			MediatorDv * p = m_pMediatorDv;
			// None and Finished report 0. Any other task reports the one-based file number, so
			// m_nFile 2 gives 3.
			switch (p->m_nTask)
			{
				case (int)DllDv2Wmv.TaskType.None:
				case (int)DllDv2Wmv.TaskType.Finished:
				{
					return 0;
				}
			}
			return p->m_nFile + 1;
		}

		public unsafe string TaskFileName()
		{
			string s = null;
			char * sz = m_pMediatorDv->m_szFile;
			// lstrlenW counts UTF-16 characters up to the terminating null. The string is built
			// one character at a time, so "ab" becomes "a" and then "ab". A zero length returns
			// null rather than "".
			int t = Module1.lstrlenW(sz);
			int p = 0;
			if (0 < t)
			{
				do
				{
					s = string.Concat(s, sz[p]);
					p = p + 1;
				}
				while (p < t);
			}
			return s;
		}

		public unsafe TaskType TaskType()
		{
			// Codes 0 to 7 map in order to the enum members listed, and anything else maps to
			// None.
			switch (m_pMediatorDv->m_nTask)
			{
				case 0:
				{
					return DllDv2Wmv.TaskType.PrepareBreaksDetection;
				}
				case 1:
				{
					return DllDv2Wmv.TaskType.BreaksDetection;
				}
				case 2:
				{
					return DllDv2Wmv.TaskType.PrepareNextFile;
				}
				case 3:
				{
					return DllDv2Wmv.TaskType.Trimming;
				}
				case 4:
				{
					return DllDv2Wmv.TaskType.PrepareFullReencoding;
				}
				case 5:
				{
					return DllDv2Wmv.TaskType.FullReencoding;
				}
				case 6:
				{
					return DllDv2Wmv.TaskType.Finished;
				}
				case 7:
				{
					return DllDv2Wmv.TaskType.PrepareNextStage;
				}
				default:
				{
					return DllDv2Wmv.TaskType.None;
				}
			}
		}

		/// <summary>
		/// Owned native mediator, set by the constructor and cleared by Dispose.
		/// </summary>
		private unsafe MediatorDv * m_pMediatorDv;
	}
}

namespace std
{
	[MiscellaneousBits(64)]
	[DebugInfoInPDB]
	[NativeCppClass]
	internal struct NativeHandleA
	{
		[SpecialName]
		public static unsafe void Assign(NativeHandleA * p, NativeHandleA * s)
		{
			// Assignment is forwarded to the native routine, with s as the source and p as the
			// target.
			Module1.AssignNativeHandleA(p, s);
		}
	}

	[DebugInfoInPDB]
	[NativeCppClass]
	[MiscellaneousBits(64)]
	internal struct NativeHandleB
	{
		[SpecialName]
		public static unsafe void Assign(NativeHandleB * p, NativeHandleB * s)
		{
		}
	}

	[NativeCppClass]
	[MiscellaneousBits(64)]
	[DebugInfoInPDB]
	internal struct NativeHandleC
	{
		[SpecialName]
		public static unsafe void Assign(NativeHandleC * p, NativeHandleC * s)
		{
		}
	}

	[MiscellaneousBits(64)]
	[DebugInfoInPDB]
	[NativeCppClass]
	internal struct NativeHandleD
	{
		[SpecialName]
		public static unsafe void Assign(NativeHandleD * p, NativeHandleD * s)
		{
		}
	}
}
