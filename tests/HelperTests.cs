/*
 * Tests for the helpers' window, dialog and key-check paths. Each modal message box is answered
 * from a timer or a DialogCloser on another thread while the call under test blocks. The maximize
 * rule is checked by passing window messages straight to the message handler with a hand-filled
 * MINMAXINFO block. The key check ends its process, so it is compiled into a separate program and
 * run as a child process; the test reads that program's output and exit code.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.CSharp;
using VelviDor.Common;
using VelviDor.Common.DataManipulation;
using VelviDor.Common.Helpers;
using VelviDor.Common.Properties;
using Xunit;

namespace VelviDor.Tests
{
    /// <summary>The helpers' rules and error paths: the main window's size, the stop question, the confirmation, the key check.</summary>
    [Collection("Serial")]
    public class HelperTests
    {
        [Fact]
        public void MaximizedMainWindowIsKeptToTheWorkArea()
        {
            const int WM_GETMINMAXINFO = 0x0024, WM_SIZE = 0x0005;
            // MINMAXINFO is five POINTs (40 bytes); the maximized size is the POINT at offset 8.
            var info = Marshal.AllocHGlobal(40);
            try
            {
                // Every field is set to -1 so that any write by the handler shows.
                for (var i = 0; i < 40; i += 4) Marshal.WriteInt32(info, i, -1);
                var handled = false;
                // WM_SIZE must be passed over: handled stays false and the block is untouched.
                NativeMethods.ProcessWindowMessages(IntPtr.Zero, WM_SIZE, IntPtr.Zero, info, ref handled);
                Assert.False(handled);
                Assert.Equal(-1, Marshal.ReadInt32(info, 8));

                NativeMethods.ProcessWindowMessages(IntPtr.Zero, WM_GETMINMAXINFO, IntPtr.Zero, info, ref handled);
                var area = Screen.FromHandle(IntPtr.Zero).WorkingArea;
                Assert.True(handled);
                // WM_GETMINMAXINFO must set the maximized width and height to the screen's work
                // area.
                Assert.Equal(new[] { area.Width, area.Height }, new[] { Marshal.ReadInt32(info, 8), Marshal.ReadInt32(info, 12) });
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }

        [Theory]
        [InlineData("Yes", 2)]
        [InlineData("No", 1)]
        [InlineData(null, 0)]
        public void StopQuestionSetsTheStopAction(string button, int action)
        {
            try
            {
                // Preset to 5 so that each answer is seen to overwrite it: Yes gives 2, No gives
                // 1, and closing the box gives 0.
                DataFrontEnd.StopAcquAction = 5;
                // The timer answers every 200 ms until the modal question returns.
                using (new System.Threading.Timer(_ => Answer(button), null, 200, 200))
                {
                    UIHelper.ShowStopAcquMessage();
                }
                Assert.Equal(action, DataFrontEnd.StopAcquAction);
            }
            finally
            {
                DataFrontEnd.StopAcquAction = 0;
            }
        }

        [Fact]
        public void ConfirmationIsTrueOnlyForYes()
        {
            using (new System.Threading.Timer(_ => Answer("Yes"), null, 200, 200))
            {
                Assert.True(UIHelper.UserConfirmed("Close?"));
            }
            // Closing the box without an answer must give false, and exactly one box with the
            // confirmation caption must have been shown.
            using (var closer = new DialogCloser())
            {
                Assert.False(UIHelper.UserConfirmed("Close?"));
                Assert.Equal(new[] { Resources.CaptionConfirmationDialog }, closer.Captions);
            }
        }

        /// <summary>Presses the named button of the open message box, or closes it when null.</summary>
        private static void Answer(string button)
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                form.BeginInvoke((Action)(() =>
                {
                    // '&' is removed because message box buttons mark their access key with it. A
                    // null or unmatched name closes the form instead.
                    var pressed = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
                    if (pressed != null)
                        pressed.PerformClick();
                    else
                        form.Close();
                }));
            }
        }

        [Fact]
        public void WithoutTheKeyTheProgramShowsTheKeyMessageAndEnds()
        {
            // Run in a process of its own, since the check ends the program.
            const string source = @"
class KeyCheck
{
    static void Main()
    {
        var closer = new VelviDor.Tests.DialogCloser();
        System.AppDomain.CurrentDomain.ProcessExit += (s, e) => System.Console.Write(string.Join(""|"", closer.Captions));
        VelviDor.Common.Helpers.Helper.GetHardwareStatus();
        System.Console.Write(""passed:"" + VelviDor.Common.Helpers.Protected.id_value);
    }
}";
            // A unique name per run, placed next to the tested assemblies so that their references
            // resolve.
            var exe = PathHelper.PathToExe + "KeyCheck" + Guid.NewGuid().ToString("N") + ".exe";
            var options = new CompilerParameters(new[] { "System.dll", PathHelper.PathToExe + "VelviDor.Common.dll",
                                                         PathHelper.PathToExe + "VelviDor.Tests.dll" }, exe) { GenerateExecutable = true };
            try
            {
                var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
                Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Errors.Cast<CompilerError>()));

                var onMono = Type.GetType("Mono.Runtime") != null;
                // Under Mono the program is started through the mono runtime with the quoted path.
                var start = new ProcessStartInfo(onMono ? "mono" : exe, onMono ? "\"" + exe + "\"" : "")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = PathHelper.PathToExe
                };
                using (var process = Process.Start(start))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    Assert.True(process.WaitForExit(60000));
                    // Expected: exit code 1, and output of exactly the key caption, so the line
                    // after the check never ran.
                    Assert.Equal(1, process.ExitCode);
                    Assert.Equal(Resources.CaptionKeyCheck, output);
                }
                // The check ran only in the child process, so this process's id_value stays null.
                Assert.Null(Protected.id_value);
            }
            finally
            {
                File.Delete(exe);
                File.Delete(exe + ".config");
            }
        }
    }
}
