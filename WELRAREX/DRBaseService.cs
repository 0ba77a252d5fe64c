/*
 * Runs the program as a Windows service that talks to clients through a fixed array of named-pipe
 * slots. OnStart schedules the abstract DoStart on a one-shot timer. StartPipes keeps the slot
 * array filled by rerunning setup on a repeating timer, and a mutex keeps setup and OnStop apart.
 * Incoming pipe text goes to AppContext.MessageHandler.OnMessage with its slot index, and
 * SendMessage writes JSON to one slot or to all of them. Console mode runs OnStart, blocks for
 * Enter and then runs OnStop, and CloseApp ends it by posting that keystroke.
 */
#region Libraries

using DotNetUtils.Interfaces;
using WELRAREX.DAL;
using WELRAREX.Interfaces;
using WELRAREX.Models;
using WELRAREX.PipeModels;
using DotNetUtils;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using DRCommon;
using DRCommon.DAL;
using DRCommon.Models;
using DRCommon.Pipes;
using LormeVio;
using LormeVio.Models;
using WELRAREX.DAL.Abs;
using WELRAREX.Models.FolderSelector;
using DRCommon.Models.Results;
using System.Diagnostics;
using RestSharp;
using System.Collections.Generic;
using DotNetUtils.Extensions;
using WELRAREX.DAL.AESThrottleAttempt;
using WELRAREX.Models.OpSys;

#endregion

namespace WELRAREX {
	public abstract class DRBaseService : ServiceBase, INotifyAPI, IServiceControlAPI {
		/// <summary>
		/// A slot's index is the pipeIndex passed to OnMessage and accepted by SendMessage. A null
		/// entry marks a slot for SetupPipes to refill.
		/// </summary>
		protected ServerPipe[] _serverPipes;
		protected System.Timers.Timer _pipesTimer = null;
		protected System.Timers.Timer _startTimer = new System.Timers.Timer();
		/// <summary>
		/// OnSetupPipes and OnStop both take this, so pipe creation and shutdown never run at the
		/// same time.
		/// </summary>
		private readonly Mutex _pipesSyncMutex = new Mutex(false);
		public IAppContext AppContext { get; set; }
		public IServiceComponent ServiceComponent { get; set; }
		private const int VK_RETURN = 0x0D;
		private const int WM_KEYDOWN = 0x100;

		/// <summary>
		/// Sets the size of _serverPipes and the instance count passed to each ServerPipe. It is
		/// read in the base constructor, before any subclass constructor body has run.
		/// </summary>
		protected virtual int MaxPipes {
			get { return 20; }
		}

		#region Native methods

		[DllImport("User32.Dll", EntryPoint = "PostMessageW")]
		private static extern bool PostMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

		[DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
		private static extern IntPtr GetConsoleWindow();

		[DllImport("kernel32.dll", EntryPoint = "SetConsoleTitle")]
		private static extern bool SetConsoleTitle(string lpConsoleTitle);

		[DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
		private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		#endregion Native methods

		#region Methods

		public abstract bool DoStart(ConfigSettings configSettings);

		public abstract bool UpdateConfig(ConfigSettings configSettings);

		/// <summary>
		/// Allocates the slot array, then logs processor environment values with n/a for missing
		/// ones. A failure here only logs a warning, so construction continues.
		/// </summary>
		protected DRBaseService() {
			_serverPipes = new ServerPipe[MaxPipes];
			try {
				var environmentVariables = System.Environment.GetEnvironmentVariables();
				LogHelper.Info($"NUMBER_OF_PROCESSORS: {environmentVariables.GetValueOrDefault("NUMBER_OF_PROCESSORS", "n/a")}");
				LogHelper.Info($"PROCESSOR_ARCHITECTURE: {environmentVariables.GetValueOrDefault("PROCESSOR_ARCHITECTURE", "n/a")}");
				LogHelper.Info($"PROCESSOR_IDENTIFIER: {environmentVariables.GetValueOrDefault("PROCESSOR_IDENTIFIER", "n/a")}");
				LogHelper.Info($"PROCESSOR_LEVEL: {environmentVariables.GetValueOrDefault("PROCESSOR_LEVEL", "n/a")}");
				LogHelper.Info($"PROCESSOR_REVISION: {environmentVariables.GetValueOrDefault("PROCESSOR_REVISION", "n/a")}");
			}
			catch (Exception e) {
				LogHelper.Warn("Failed to read environment variables " + e.Message);
			}
		}

		/// <summary>
		/// Start the pipes
		/// </summary>
		public void StartPipes() {
			// Stops any earlier timer, so a second call does not leave two timers refilling slots.
			if (_pipesTimer != null) {
				_pipesTimer.Stop();
				_pipesTimer = null;
			}
			_pipesTimer = new System.Timers.Timer(DateUtils.Seconds10);
			_pipesTimer.Elapsed += OnSetupPipes;
			_pipesTimer.Enabled = true;
			_pipesTimer.Start();
			// Runs setup once right away instead of waiting for the first tick.
			OnSetupPipes(null, null);
		}

		/// <summary>
		/// Setup the pipes as a server
		/// </summary>
		/// <returns></returns>
		protected bool SetupPipes() {
			try {
				// Only null slots get a new pipe, so repeated passes leave existing pipes alone.
				// Each handler captures p and uses p.Idx, which ties messages and closes to that
				// slot.
				for (int i = 0; i < MaxPipes; i++) {
					// If the pipe does not exist, create a new one
					if (_serverPipes[i] == null) {
						LogHelper.Info("Creating Pipe at index {0} {1}", i, AppContext.PipeName);
						var p = new ServerPipe(AppContext.PipeName, MaxPipes, k => {
							k.StartStringReaderAsync();
						}) { Idx = i };
						_serverPipes[i] = p;
						p.DataReceived += (sndr, args) => {
							AppContext.MessageHandler.OnMessage(args.String, p.Idx);
						};
						p.Connected += (sndr, args) => {
							LogHelper.Info(@"Client connected to our pipe. {0}", p.Idx);
						};
						// Closing the pipe and nulling its slot lets the next setup pass create a
						// fresh pipe at the same index.
						p.PipeClosed += (sndr, args) => {
							LogHelper.Info(@"Pipe is closed {0}", p.Idx);
							p.Close();
							_serverPipes[p.Idx] = null;
						};
					}
				}
				return true;
			}
			catch (Exception e) {
				// A failure ends the loop; slots already filled keep their pipes, and the rest are
				// tried again on the next pass.
				LogHelper.Error("Failed to create pipe {0}", e.Message);
			}
			return false;
		}

		/// <summary>
		/// Log power events (suspend, resume, status change)
		/// </summary>
		/// <param name="s"></param>
		/// <param name="e"></param>
		private void OnPowerChange(object s, PowerModeChangedEventArgs e) {
			switch (e.Mode) {
				case PowerModes.Resume:
					LogHelper.Info($"{AppContext.ServiceName} Resume");
					break;
				case PowerModes.Suspend:
					LogHelper.Info($"{AppContext.ServiceName} Suspend");
					break;
				case PowerModes.StatusChange:
					LogHelper.Info($"{AppContext.ServiceName} StatusChange");
					break;
			}
		}


		#region ServiceBase Methods

		/// <summary>
		/// Called when a service starts
		/// </summary>
		/// <param name="args">Start arguments</param>
		protected override void OnStart(string[] args) {
			base.OnStart(args);
			LogHelper.Info("{0} OnStart", AppContext.ServiceName);
			try {
				SystemEvents.PowerModeChanged += OnPowerChange;
			}
			catch (Exception e) {
				LogHelper.Info("{0} OnStart->PowerModeChanged: {1}", AppContext.ServiceName, e.Message);
			}

			// start the service
			_startTimer.Interval = DateUtils.Seconds1;
			// With AutoReset off, DoStart(null) runs once on a timer thread, so OnStart returns
			// without waiting for it.
			_startTimer.AutoReset = false;
			_startTimer.Elapsed += (t, ar) => {
				DoStart(null);
			};
			_startTimer.Start();
		}

		protected void StopStartTimer() {
			if (_startTimer != null) {
				_startTimer.Stop();
				_startTimer = null;
			}
		}

		/// <summary>
		/// Call when the service is stopped
		/// </summary>
		protected override void OnStop() {
			LogHelper.Info("{0} OnStop", AppContext.ApplicationName);
			try {
				// Holding the mutex and nulling _pipesTimer makes any setup tick that runs later
				// return early. Pipes are closed here, but their slots are not nulled.
				_pipesSyncMutex.WaitOne();
				if (_pipesTimer != null) {
					_pipesTimer.Enabled = false;
					_pipesTimer.Stop();
					_pipesTimer = null;
				}
				for (int i = 0; i < MaxPipes; i++) {
					if (_serverPipes[i] != null) {
						try {
							_serverPipes[i].Close();
						}
						catch (Exception e) {
							LogHelper.Debug("OnStop->Close pipes exception {0}", e.Message);
						}
					}
				}
			}
			catch (Exception ex) {
				LogHelper.Error("OnStop -> Pipes exceptions {0}", ex.Message);
			}
			finally {
				_pipesSyncMutex.ReleaseMutex();
			}
			try {
				// Runs after the pipe shutdown and has its own catch, so a pipe failure does not
				// skip stopping the component.
				if (ServiceComponent != null) {
					ServiceComponent.Stop();
				}
			}
			catch (Exception ex) {
				LogHelper.Error("OnStop -> ServiceComponent Exception -> {0}", ex.Message);
			}

			try {
				SystemEvents.PowerModeChanged -= OnPowerChange;
			}
			catch (Exception ex) {
				LogHelper.Error("OnStop -> PowerModeChanged Exception -> {0}", ex.Message);
			}
		}

		#endregion ServiceBase Methods

		#endregion Methods

		#region Pipes management

		/// <summary>
		/// Turns the timer off while setup runs so a long pass cannot overlap the next tick. Each
		/// pass also broadcasts INITIALIZING to every connected client.
		/// </summary>
		private void OnSetupPipes(object source, ElapsedEventArgs e) {
			try {
				_pipesSyncMutex.WaitOne();
				if (_pipesTimer == null)
					return;
				_pipesTimer.Enabled = false;
				SetupPipes();
				SendMessage(new NotifyMessage() { MessageType = NotifyMessageType.INITIALIZING });
				_pipesTimer.Enabled = true;
			}
			finally {
				_pipesSyncMutex.ReleaseMutex();
			}
		}

		#endregion Pipes management

		#region INotifyAPI Members

		/// <summary>
		/// Send a notification to the client
		/// </summary>
		/// <param name="nm">Notofication message</param>
		/// <param name="pipeId">Pipe index (each client has its own pipe), if -1 then broadcast</param>
		/// <returns></returns>
		public bool SendMessage(NotifyMessage nm, int pipeId = -1) {
			// Any index outside 0 to MaxPipes-1 broadcasts; with the default MaxPipes of 20, a
			// pipeId of 25 reaches all clients just like -1. Null or unconnected slots are
			// skipped, write errors are only logged, and the result is always true.
			if (pipeId > -1 && pipeId < MaxPipes) {
				try {
					if (_serverPipes[pipeId] != null && _serverPipes[pipeId].IsConnected()) {
						// Send JSON to the client
						_serverPipes[pipeId].WriteString(Utils.SerializeJSON<NotifyMessage>(nm));
					}
				}
				catch (Exception e) {
					LogHelper.Warn($"Can not send notification {e.Message} to pipe {pipeId}");
				}
			}
			else {
				for (int i = 0; i < MaxPipes; i++) {
					if (_serverPipes[i] != null && _serverPipes[i].IsConnected()) {
						try {
							// Send JSON to the client
							_serverPipes[i].WriteString(Utils.SerializeJSON<NotifyMessage>(nm));
						}
						catch (Exception e) {
							LogHelper.Warn($"Can not send notification {e.Message}");
						}
					}
				}
			}
			return true;
		}

		#endregion INotifyAPI Members

		#region IServiceControlAPI

		public void StartConsoleAppMode(string[] args) {
			LogHelper.Info(
				$"{AppContext.ApplicationName}, version {Assembly.GetExecutingAssembly().GetName().Version}");
			if (args.Any())
				LogHelper.Info(string.Join(",", args));
			// OnStart is called directly here. Console.ReadLine blocks until Enter is pressed, and
			// then OnStop runs.
			OnStart(args);
			Console.ReadLine();
			LogHelper.Info("Before OnStop");
			OnStop();
		}

		/// <summary>
		/// Close the application by sending Enter to its window, or exit the process if no window is found
		/// </summary>
		public void CloseApp() {
			LogHelper.Info("Trying to close the app.");
			var process = Process.GetCurrentProcess();
			var handle = process.MainWindowHandle;
			LogHelper.Info("Process Main window handle is {0}, name is {1}", handle, process.ProcessName);
			// If the process has no main window handle, the console window is tried next.
			if (handle == IntPtr.Zero) {
				handle = GetConsoleWindow();
				LogHelper.Info("No main window, try console is {0}, name is {1}", handle, process.ProcessName);
			}
			if (handle == IntPtr.Zero) {
				// A new GUID title lets FindWindow find this console by name. The short sleep
				// comes before the lookup.
				var title = Guid.NewGuid().ToString();
				LogHelper.Info("Try setting Console to " + title);
				SetConsoleTitle(title);
				Thread.Sleep(40);
				handle = FindWindow(null, title);
				LogHelper.Info($"Window found from title={handle}");
			}
			if (handle != IntPtr.Zero) {
				PostMessage(handle, WM_KEYDOWN, VK_RETURN, 0);
				return;
			}
			// Reached only when none of the three lookups found a window handle.
			Environment.Exit(0);
		}

		#endregion
	}
}
