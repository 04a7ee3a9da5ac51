/*
 * Exercises the monitor's three Start methods, Stop, and adding, removing and disposing event
 * handlers. Each test gets a fresh temp input file, monitor and event provider. Handlers record
 * formatted strings in a blocking collection, which Next reads with a timeout. Dispose detaches
 * the provider before stopping the monitor and deleting the file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using WMonitorXLib;
using Xunit;

// Each test drives its own monitor through the stand-in (stubs/), which reads the lines appended to
// its own input file; a line to be ignored is shown by a later line's event arriving first.
public class MonitorTests : IDisposable {
	readonly string input = Path.GetTempFileName();
	readonly WMonitorX monitor;
	_IWMonitorXEvents_Event events;
	readonly BlockingCollection<string> raised = new BlockingCollection<string>();

	public MonitorTests() {
		// xUnit creates a new class instance for each test, so each test sets the variable to its
		// own file before its monitor exists.
		Environment.SetEnvironmentVariable("WMONITORX_INPUT", input);
		monitor = new WMonitorX();
		events = Connect();
	}

	public void Dispose() {
		((IDisposable)events).Dispose();
		monitor.Stop();
		File.Delete(input);
	}

	// Connects as the example does: the provider that the ComEventInterface attribute names.
	_IWMonitorXEvents_Event Connect() {
		Type provider = typeof(_IWMonitorXEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>().EventProvider;
		return (_IWMonitorXEvents_Event)Activator.CreateInstance(provider,
			BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { monitor }, null);
	}

	_IWMonitorXEvents_WEventEventHandler Handler(string name) {
		return (hwnd, x1, y1, x2, y2) => raised.Add($"{name} {hwnd} {x1} {y1} {x2} {y2}");
	}

	void Send(params string[] lines) {
		File.AppendAllText(input, string.Join("\n", lines) + "\n");
	}

	string Next() {
		Assert.True(raised.TryTake(out string next, 5000), "no event");
		return next;
	}

	[Fact]
	public void StartRaisesWEventForItsKeyAndButtonAndDragsOnlyWhenAllowed() {
		events.WEvent += Handler("w");
		monitor.Start((int)W_KEY.wmKeyCtrl, (int)W_MOUSE.wmMouseRight, false);
		// Only the last line should raise an event. The first and second lines differ from it in
		// their second or third field, and the third moves from 1 1 to 5 5, a drag refused while
		// the flag is false.
		Send("click 1 2 7 1 1 1 1", "click 2 1 7 1 1 1 1", "click 2 2 7 1 1 5 5", "click 2 2 7 3 4 3 4");
		Assert.Equal("w 7 3 4 3 4", Next());
		monitor.Start((int)W_KEY.wmKeyCtrl, (int)W_MOUSE.wmMouseRight, true);
		Send("click 2 2 7 1 1 5 5");
		Assert.Equal("w 7 1 1 5 5", Next());
	}

	[Fact]
	public void Start2RaisesWEventForAnIdleOfAtLeastItsTime() {
		events.WEvent += Handler("w");
		monitor.Start2(500);
		// 499 falls short of 500 and is ignored, while 500 raises, so the bound is inclusive; both
		// point pairs repeat the idle point, 2 3.
		Send("idle 7 1 1 499", "idle 7 2 3 500");
		Assert.Equal("w 7 2 3 2 3", Next());
	}

	[Fact]
	public void Start3GivesEachHotkeyAnIdThatOnlyWEventHotkeyReceives() {
		monitor.Start3((int)W_KEY.wmKeyCtrl, 'A', out int first);
		monitor.Start3((int)W_KEY.wmKeyCtrl, 'B', out int second);
		Assert.NotEqual(first, second);
		events.WEvent += Handler("w");
		events.WEventHotkey += (hwnd, x, y, id) => raised.Add($"h {hwnd} {x} {y} {id}");
		// Only the third line matches the second registration, 'B' being 66; the first line
		// differs in its first field and the second carries 67.
		Send("hotkey 1 66 7 1 1", "hotkey 2 67 7 1 1", "hotkey 2 66 7 4 5");
		Assert.Equal($"h 7 4 5 {second}", Next());
	}

	[Fact]
	public void StopEndsWhatWasStarted() {
		events.WEvent += Handler("w");
		events.WEventHotkey += (hwnd, x, y, id) => raised.Add("h");
		monitor.Start((int)W_KEY.wmKeyNone, (int)W_MOUSE.wmMouseLeft, true);
		monitor.Start3((int)W_KEY.wmKeyNone, 'A', out _);
		monitor.Stop();
		monitor.Start2(0);
		// Stop ended the click and hotkey watching, so only the idle line raises, through the
		// Start2 made after Stop.
		Send("click 0 1 7 1 1 1 1", "hotkey 0 65 7 1 1", "idle 7 9 9 0");
		Assert.Equal("w 7 9 9 9 9", Next());
	}

	[Fact]
	public void RemovingAHandlerDetachesOnlyThatOne() {
		_IWMonitorXEvents_WEventEventHandler first = Handler("first"), second = Handler("second");
		events.WEvent += first;
		events.WEvent += second;
		monitor.Start2(0);
		events.WEvent -= first;
		// Removing a delegate that was never added must leave the second handler attached.
		events.WEvent -= Handler("never added");
		Send("idle 7 1 1 0");
		Assert.Equal("second 7 1 1 1 1", Next());
		events.WEvent -= second;
		events.WEvent += first;
		Send("idle 7 2 2 0");
		Assert.Equal("first 7 2 2 2 2", Next());
	}

	[Fact]
	public void DisposeDetachesEveryHandler() {
		events.WEvent += Handler("old");
		events.WEventHotkey += (hwnd, x, y, id) => raised.Add("old hotkey");
		monitor.Start2(0);
		((IDisposable)events).Dispose();
		events = Connect();
		events.WEvent += Handler("new");
		Send("idle 7 1 1 0");
		Assert.Equal("new 7 1 1 1 1", Next());
	}
}
