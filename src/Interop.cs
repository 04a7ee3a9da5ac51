/*
 * Declares the COM interop surface for a component that has start and stop methods and raises two
 * callback events, WEvent and WEventHotkey. Clients create the object through the WMonitorX
 * interface, whose CoClass attribute maps it to WMonitorXClass. The ComEventInterface attribute
 * sends event subscriptions to _IWMonitorXEvents_EventProvider. The provider finds the component's
 * connection point for the events interface and advises one new sink helper per added handler,
 * keeping the cookie for a later unadvise. The sink helper then forwards the component's calls to
 * that handler. The connection point and the sink list are shared by all add and remove calls and
 * are guarded by lock(this).
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;

namespace WMonitorXLib {
	[ComVisible(false)]
	public delegate void _IWMonitorXEvents_WEventEventHandler([In] int hwnd, [In] int x1, [In] int y1, [In] int x2, [In] int y2);
	[ComVisible(false)]
	public delegate void _IWMonitorXEvents_WEventHotkeyEventHandler([In] int hwnd, [In] int x, [In] int y, [In] int id);

	// Defines the interface to call-back functions.
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class _IWMonitorXEvents_SinkHelper : _IWMonitorXEvents {
		/// <summary>
		/// Cookie returned by Advise; remove passes it to Unadvise to disconnect exactly this sink.
		/// </summary>
		public int m_dwCookie;
		public _IWMonitorXEvents_WEventEventHandler m_WEventDelegate;
		/// <summary>
		/// The provider sets only one of the two delegates on each sink, so a sink advised for one
		/// event may still be called for the other, and the null check drops that call.
		/// </summary>
		public void WEvent(int hwnd, int x1, int y1, int x2, int y2) {
			// Forward the call to the client sink.
			if (m_WEventDelegate != null) {
				m_WEventDelegate(hwnd,x1,y1,x2,y2);
				return;
			}
		}
		public _IWMonitorXEvents_WEventHotkeyEventHandler m_WEventHotkeyDelegate;
		public void WEventHotkey(int hwnd, int x, int y, int id) {
			// Forward the call to the client sink.
			if (m_WEventHotkeyDelegate != null) {
				m_WEventHotkeyDelegate(hwnd,x,y,id);
				return;
			}
		}
		internal _IWMonitorXEvents_SinkHelper() {
			m_dwCookie = 0;
			m_WEventDelegate = null;
			m_WEventHotkeyDelegate = null;
		}
	}

	// Helper class containing Add and Remove event methods.
	internal sealed partial class _IWMonitorXEvents_EventProvider : _IWMonitorXEvents_Event, IDisposable {
		private IConnectionPointContainer m_ConnectionPointContainer;
		private ArrayList m_aEventSinkHelpers;
		private IConnectionPoint m_ConnectionPoint;
		/// <summary>
		/// The IID is the Guid of _IWMonitorXEvents. The add methods call Init whenever no
		/// connection point exists, both on first use and after the last remove has released it.
		/// </summary>
		private void Init() {
			Guid eventsIid = new Guid("BB283CBF-EB78-4438-BC3A-7563ED7FEDBF");
			m_ConnectionPointContainer.FindConnectionPoint(ref eventsIid, out m_ConnectionPoint);
			m_aEventSinkHelpers = new ArrayList();
		}
		public void add_WEvent(_IWMonitorXEvents_WEventEventHandler handler) {
			// Serializes add and remove so the connection point and sink list are changed by one
			// thread at a time.
			lock (this) {
				if (m_ConnectionPoint == null) {
					Init();
				}
				_IWMonitorXEvents_SinkHelper sinkHelper = new _IWMonitorXEvents_SinkHelper();
				// Advise runs before the delegate is assigned, so an event arriving in between
				// reaches a sink with a null delegate and is ignored.
				m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
				sinkHelper.m_WEventDelegate = handler;
				m_aEventSinkHelpers.Add(sinkHelper);
			}
		}
		/// <summary>
		/// Removes only the first sink whose delegate equals the handler, so a handler added twice
		/// needs two removes. When that sink was the only entry, the connection point is also
		/// released and the list cleared.
		/// </summary>
		public void remove_WEvent(_IWMonitorXEvents_WEventEventHandler handler) {
			lock (this) {
				// Null before any add and after teardown, so removing then does nothing.
				if (m_aEventSinkHelpers != null) {
					int count = m_aEventSinkHelpers.Count;
					for (int i = 0; i < count; i++) {
						_IWMonitorXEvents_SinkHelper sinkHelper = (_IWMonitorXEvents_SinkHelper)m_aEventSinkHelpers[i];
						if (sinkHelper.m_WEventDelegate != null && sinkHelper.m_WEventDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
							// count was read before RemoveAt, so a value above 1 means other sinks
							// remain and the connection must stay open. For example, with two
							// sinks the first remove stops here, and the second, seeing count 1,
							// tears everything down.
							if (count > 1) {
								break;
							}
							Marshal.ReleaseComObject(m_ConnectionPoint);
							m_ConnectionPoint = null;
							m_aEventSinkHelpers = null;
							break;
						}
					}
				}
			}
		}
		public void add_WEventHotkey(_IWMonitorXEvents_WEventHotkeyEventHandler handler) {
			lock (this) {
				if (m_ConnectionPoint == null) {
					Init();
				}
				_IWMonitorXEvents_SinkHelper sinkHelper = new _IWMonitorXEvents_SinkHelper();
				m_ConnectionPoint.Advise(sinkHelper, out sinkHelper.m_dwCookie);
				sinkHelper.m_WEventHotkeyDelegate = handler;
				m_aEventSinkHelpers.Add(sinkHelper);
			}
		}
		/// <summary>
		/// Sinks for both events share one list, so teardown waits until no sink of either kind
		/// remains.
		/// </summary>
		public void remove_WEventHotkey(_IWMonitorXEvents_WEventHotkeyEventHandler handler) {
			lock (this) {
				if (m_aEventSinkHelpers != null) {
					int count = m_aEventSinkHelpers.Count;
					for (int i = 0; i < count; i++) {
						_IWMonitorXEvents_SinkHelper sinkHelper = (_IWMonitorXEvents_SinkHelper)m_aEventSinkHelpers[i];
						if (sinkHelper.m_WEventHotkeyDelegate != null && sinkHelper.m_WEventHotkeyDelegate.Equals(handler)) {
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
							if (count > 1) {
								break;
							}
							Marshal.ReleaseComObject(m_ConnectionPoint);
							m_ConnectionPoint = null;
							m_aEventSinkHelpers = null;
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Throws InvalidCastException if the object is not a connection point container. The
		/// connection point itself is looked up lazily on the first add.
		/// </summary>
		public _IWMonitorXEvents_EventProvider(object container) {
			m_ConnectionPointContainer = (IConnectionPointContainer)container;
		}
		public void Dispose() {
			// Runs this instance's finalizer through reflection so its cleanup happens now, then
			// stops the garbage collector from running it a second time.
			typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Dual interface whose methods are called by the DispIds shown; Start3 returns a value to the
	/// caller through pID.
	/// </summary>
	[ComImport, Guid("CDBEF6D7-0FFB-4330-AA62-14B0C11DDA3E"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
	public interface IWMonitorX {
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(1)]
		void Start([In] int key, [In] int mouse, [In] [MarshalAs(UnmanagedType.VariantBool)] bool allow_drag);
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(2)]
		void Stop();
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(5)]
		void Start2([In] int idle_time);
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(7)]
		void Start3([In] int keyModifier, [In] int key, out int pID);
	}

	// Event interface for source 'WMonitorX' defined on the CoClass 'WMonitorXClass'.
	[ComImport, Guid("BB283CBF-EB78-4438-BC3A-7563ED7FEDBF"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public interface _IWMonitorXEvents {
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(1)]
		void WEvent([In] int hwnd, [In] int x1, [In] int y1, [In] int x2, [In] int y2);
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(2)]
		void WEventHotkey([In] int hwnd, [In] int x, [In] int y, [In] int id);
	}

	/// <summary>
	/// Runtime-callable wrapper for the component. The runtime implements its extern members by
	/// forwarding them to the COM object, and ComSourceInterfaces names the events interface it
	/// raises.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None), Guid("C7E06D1D-4099-43D4-8C22-718E39713773"), TypeLibType(TypeLibTypeFlags.FCanCreate), ComImport, ComSourceInterfaces("WMonitorXLib._IWMonitorXEvents\0\0")]
	public class WMonitorXClass : IWMonitorX, WMonitorX, _IWMonitorXEvents_Event {
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(1)]
		public virtual extern void Start([In] int key, [In] int mouse, [In] [MarshalAs(UnmanagedType.VariantBool)] bool allow_drag);
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(2)]
		public virtual extern void Stop();
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(5)]
		public virtual extern void Start2([In] int idle_time);
		[MethodImplAttribute(MethodImplOptions.InternalCall), DispId(7)]
		public virtual extern void Start3([In] int keyModifier, [In] int key, out int pID);
		public virtual extern event _IWMonitorXEvents_WEventEventHandler WEvent;
		public virtual extern event _IWMonitorXEvents_WEventHotkeyEventHandler WEventHotkey;
	}

	/// <summary>
	/// Shares IWMonitorX's Guid, and the CoClass attribute lets new WMonitorX() create a
	/// WMonitorXClass.
	/// </summary>
	[ComImport, Guid("CDBEF6D7-0FFB-4330-AA62-14B0C11DDA3E"), CoClass(typeof(WMonitorXClass))]
	public interface WMonitorX : IWMonitorX, _IWMonitorXEvents_Event {
	}

	[ComEventInterface(typeof(_IWMonitorXEvents), typeof(_IWMonitorXEvents_EventProvider)), TypeLibType(TypeLibTypeFlags.FHidden), ComVisible(false)]
	public interface _IWMonitorXEvents_Event {
		event _IWMonitorXEvents_WEventEventHandler WEvent;
		event _IWMonitorXEvents_WEventHotkeyEventHandler WEventHotkey;
	}

	/// <summary>
	/// Values combine bit flags Alt 1, Ctrl 2, Shift 4 and Win 8; for example, wmKeyWinShiftCtrl is
	/// 8 + 4 + 2 = 14.
	/// </summary>
	public enum W_KEY {
		wmKeyNone = 0,
		wmKeyAlt = 1,
		wmKeyCtrl = 2,
		wmKeyAltCtrl = 3,
		wmKeyShift = 4,
		wmKeyShiftAlt = 5,
		wmKeyShiftCtrl = 6,
		wmKeyShiftAltCtrl = 7,
		wmKeyWin = 8,
		wmKeyWinAlt = 9,
		wmKeyWinCtrl = 10,
		wmKeyWinAltCtrl = 11,
		wmKeyWinShift = 12,
		wmKeyWinShiftAlt = 13,
		wmKeyWinShiftCtrl = 14,
		wmKeyWinShiftAltCtrl = 15
	}

	/// <summary>
	/// Values are sequential from 1 and are not bit flags.
	/// </summary>
	public enum W_LINE_STYLE {
		wmLineSolid = 1,
		wmLineDash = 2,
		wmLineDot = 3,
		wmLineDashDot = 4,
		wmLineDashDotDot = 5
	}

	/// <summary>
	/// Each button has its own bit: 1, 2 or 4.
	/// </summary>
	public enum W_MOUSE {
		wmMouseLeft = 1,
		wmMouseRight = 2,
		wmMouseMiddle = 4
	}
}
