using System.Runtime.InteropServices;

namespace WMonitorXLib {
	// The provider's events, handed to its add and remove methods, and its finalizer.
	internal sealed partial class _IWMonitorXEvents_EventProvider {
		event _IWMonitorXEvents_WEventEventHandler _IWMonitorXEvents_Event.WEvent {
			add { add_WEvent(value); }
			remove { remove_WEvent(value); }
		}
		event _IWMonitorXEvents_WEventHotkeyEventHandler _IWMonitorXEvents_Event.WEventHotkey {
			add { add_WEventHotkey(value); }
			remove { remove_WEventHotkey(value); }
		}
		~_IWMonitorXEvents_EventProvider() {
			lock (this) {
				// Detaches every sink still held, as removing the last handler does.
				if (m_ConnectionPoint != null) {
					foreach (_IWMonitorXEvents_SinkHelper sinkHelper in m_aEventSinkHelpers) {
						m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
					}
					Marshal.ReleaseComObject(m_ConnectionPoint);
					m_ConnectionPoint = null;
					m_aEventSinkHelpers = null;
				}
			}
		}
	}
}
