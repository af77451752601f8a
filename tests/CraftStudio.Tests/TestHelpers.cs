using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using CraftStudioCommon.ProjectData;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Xunit;
using Forms = System.Windows.Forms;

namespace CraftStudio.Tests
{
    // What several test files share: the stand-in programs, running a game and acting from its frames, finding what it shows
    static class TestHelpers
    {
        /// <summary>
        /// The asset's bytes as Serialize writes them.
        /// </summary>
        public static byte[] ToBytes(Asset _asset)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream);
                _asset.Serialize(writer);
                // Flushed before ToArray so bytes held by the writer are included.
                writer.Flush();
                return stream.ToArray();
            }
        }

        // A message as _write writes it, ready to read
        public static NetBuffer Echo(Action<NetBuffer> _write)
        {
            NetBuffer msg = new NetBuffer();
            _write(msg);
            // Rewound so reading starts at the first written bit.
            msg.Position = 0;
            return msg;
        }

        // A user's data folder in _strAppData, holding the credentials the launcher stores and settings that start no local server
        public static string CreateDataFolder(string _strAppData, string _strUsername, string _strPassword = "")
        {
            string strDataPath = Path.Combine(_strAppData, "CraftStudio");
            Directory.CreateDirectory(strDataPath);
            // The credentials file holds two lines, the username then the password.
            File.WriteAllLines(Path.Combine(strDataPath, Authentication.FileName), new[] { _strUsername, _strPassword });
            new Settings { AutoStartLocalServer = false }.WriteToFile(Path.Combine(strDataPath, "Settings.cfg"));
            return strDataPath;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port. The listener is stopped so the
            // caller can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        // Starts a stand-in program of the test folder and waits for it to listen (its output is read all along)
        public static Process StartStandIn(string _strExe, string _strArgs = "")
        {
            string strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _strExe);
            // The path is quoted for spaces and run under mono.
            Process process = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + strExe + "\" " + _strArgs) };
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            ManualResetEvent listening = new ManualResetEvent(false);
            process.OutputDataReceived += (_sender, _args) =>
            {
                if (_args.Data != null && _args.Data.Contains("listening")) listening.Set();
            };
            process.Start();
            // Output must be redirected and read asynchronously to see the "listening" line;
            // BeginOutputReadLine only works after Start.
            process.BeginOutputReadLine();
            Assert.True(listening.WaitOne(10000), _strExe + " did not start");
            return process;
        }

        public static void Stop(Process _process)
        {
            // Null or exited processes are accepted so cleanup can call this unconditionally.
            if (_process == null || _process.HasExited) return;
            _process.Kill();
            _process.WaitForExit(5000);
        }

        // Runs _game as the program does; _test runs from its first frame (waiting with Until), then the game exits
        public static void Run(Microsoft.Xna.Framework.Game _game, Action _test)
        {
            ExceptionDispatchInfo failure = null;
            // A Forms timer ticks on the thread running the game's loop, so the test starts once
            // Run is pumping messages. Stopping it on the first tick runs the test once.
            Forms.Timer timer = new Forms.Timer { Interval = 1 };
            timer.Tick += (_sender, _args) =>
            {
                timer.Stop();
                try { _test(); }
                catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
                _game.Exit();
            };
            timer.Start();
            _game.Run();
            timer.Dispose();
            if (failure != null) failure.Throw();
        }

        // Lets the game run its frames until _condition holds
        public static void Until(Func<bool> _condition)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!_condition())
            {
                Assert.True(stopwatch.ElapsedMilliseconds < 15000, "timed out");
                // DoEvents lets the game run its frames while the test sits inside a timer tick.
                // Waiting fails after 15 s.
                Forms.Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        // The widgets of _layer that a click can reach, as the mouse finds them
        public static IEnumerable<T> Widgets<T>(Widget _layer) where T : Widget
        {
            Rectangle viewport = _layer.Screen.Game.GraphicsDevice.Viewport.Bounds;
            HashSet<Widget> found = new HashSet<Widget>();
            // Every third pixel is probed, so a widget is found only if it covers a probed point.
            // Each is yielded once, top to bottom.
            for (int iY = viewport.Top; iY < viewport.Bottom; iY += 3)
            {
                for (int iX = viewport.Left; iX < viewport.Right; iX += 3)
                {
                    Widget widget = _layer.HitTest(new Point(iX, iY));
                    if (widget is T && found.Add(widget)) yield return (T)widget;
                }
            }
        }

        public static void Click(Button _button)
        {
            // This calls the handler directly, without mouse input.
            _button.ClickHandler(_button);
        }

        public static void Pick(RadioButtonSet _buttonSet, string _strText)
        {
            // An unknown text gives index -1.
            _buttonSet.SelectedButtonIndex = _buttonSet.Buttons.FindIndex(x => x.Text == _strText);
            _buttonSet.ClickHandler(_buttonSet, _buttonSet.SelectedButtonIndex);
        }

        // Types _strText at _iOffset, as the edit box does with the keys it gets
        public static void Type(EditBox _editBox, int _iOffset, string _strText)
        {
            // The handler sees the text before the insertion.
            if (_editBox.TextInsertedHandler != null) _editBox.TextInsertedHandler(_editBox, _iOffset, _strText);
            _editBox.Text = _editBox.Text.Insert(_iOffset, _strText);
        }

        // Answers the next dialog of the coming 20 s (a message box, or a file dialog given _strFileName) by clicking its _strButton
        public static void Answer(string _strButton, string _strFileName = null)
        {
            Forms.Timer timer = new Forms.Timer { Interval = 20 };
            Stopwatch stopwatch = Stopwatch.StartNew();
            timer.Tick += (_sender, _args) =>
            {
                // The timer polls every 20 ms and gives up after 20 s.
                if (stopwatch.ElapsedMilliseconds > 20000) timer.Dispose();
                foreach (Forms.Form form in Forms.Application.OpenForms)
                {
                    List<Forms.Control> lControls = Controls(form).ToList();
                    // '&' mnemonic markers are dropped before comparing button texts.
                    Forms.Button button = lControls.OfType<Forms.Button>().FirstOrDefault(x => x.Text.Replace("&", "") == _strButton);
                    if (button == null) continue;
                    // The timer is disposed before clicking so the dialog is answered only once.
                    timer.Dispose();
                    // Only a plain ComboBox with DropDown style takes the file name.
                    if (_strFileName != null) lControls.OfType<Forms.ComboBox>().First(x => x.GetType() == typeof(Forms.ComboBox) && x.DropDownStyle == Forms.ComboBoxStyle.DropDown).Text = _strFileName;
                    button.PerformClick();
                    return;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Every descendant of _control, each parent before its own descendants.
        /// </summary>
        static IEnumerable<Forms.Control> Controls(Forms.Control _control)
        {
            foreach (Forms.Control child in _control.Controls)
            {
                yield return child;
                foreach (Forms.Control descendant in Controls(child)) yield return descendant;
            }
        }
    }
}
