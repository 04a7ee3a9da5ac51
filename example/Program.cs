/*
 * Creates a monitor and connects console handlers for both of its events through the provider that
 * the event interface's attribute names. It starts click, idle and hotkey watching and waits for
 * Enter. It then disposes the provider, which detaches the handlers, before stopping the monitor.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using WMonitorXLib;

static class Program {
	static void Main() {
		WMonitorX monitor = new WMonitorX();
		// Connects the events through the provider that the interface names, as the .NET runtime does.
		ComEventInterfaceAttribute events = typeof(_IWMonitorXEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>();
		// NonPublic lets CreateInstance find a constructor that isn't public; the monitor is
		// passed as its one argument.
		_IWMonitorXEvents_Event provider = (_IWMonitorXEvents_Event)Activator.CreateInstance(events.EventProvider,
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { monitor }, null);
		provider.WEvent += (hwnd, x1, y1, x2, y2) => Console.WriteLine($"WEvent hwnd={hwnd} from {x1},{y1} to {x2},{y2}");
		provider.WEventHotkey += (hwnd, x, y, hotkey) => Console.WriteLine($"WEventHotkey hwnd={hwnd} at {x},{y} id={hotkey}");
		monitor.Start((int)W_KEY.wmKeyCtrl, (int)W_MOUSE.wmMouseRight, true);
		monitor.Start2(1000);
		monitor.Start3((int)W_KEY.wmKeyCtrl, 'K', out int id);
		Console.WriteLine($"Watching: Ctrl+right click or drag, 1000 ms idle, Ctrl+K (hotkey id {id}). Press Enter to stop.");
		Console.ReadLine();
		((IDisposable)provider).Dispose();
		monitor.Stop();
	}
}
