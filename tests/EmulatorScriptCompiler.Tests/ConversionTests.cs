/*
 * Drives the converter end to end through its main window. Each test writes a script into a fresh
 * temporary folder, fills both path boxes and clicks Convert. It then checks the status list
 * lines, the colour of the status label and the lines of the output file. xUnit builds a new
 * instance for each test, so the constructor and Dispose give every test its own folder and form.
 * Parallel runs are turned off for the assembly, so tests that share the clipboard never overlap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Emulator_Script_Compiler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmulatorScriptCompiler.Tests
{
    // Each test types the two paths into the main window and clicks Convert, as a user does.
    public class ConversionTests : IDisposable
    {
        /// <summary>
        /// A randomly named directory under the temp path, removed with all its files in Dispose.
        /// </summary>
        private readonly string folder;
        private readonly string scriptFile;
        private readonly string outputFile;
        private readonly frmMain form;

        public ConversionTests()
        {
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            scriptFile = Path.Combine(folder, "script.txt");
            outputFile = Path.Combine(folder, "out.hex");
            form = new frmMain();
            // Showing the form makes the button visible, which PerformClick needs: a button that
            // cannot be selected ignores PerformClick.
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
            // The recursive delete also removes any output file the test left behind.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Overwrites the same script file on each call and returns the status list as it stands
        /// right after the click.
        /// </summary>
        private string[] Convert(string script)
        {
            File.WriteAllText(scriptFile, script);
            form.txtScriptFile.Text = scriptFile;
            form.txtOutputFile.Text = outputFile;
            form.btnConvert.PerformClick();
            return Status();
        }

        private string[] Status()
        {
            // ListBox items are objects, so ToString gives the shown text, the same way the copy
            // handler reads them.
            return form.lstStatus.Items.Cast<object>().Select(item => item.ToString()).ToArray();
        }

        private string[] Output()
        {
            return File.ReadAllLines(outputFile);
        }

        [Fact]
        public void GoodScriptIsConverted()
        {
            string[] status = Convert(string.Join("\n",
                "// blink and answer", "uint8_t x = 5", "uint16_t y", "uint8_t buf[4] = 0x01020304",
                "y = x + 3 * 2", "if (x == 5)", "  tx(0xA1B2)", "else", "  txhost(buf)", "endif",
                "delay(0x64)", "blockend(1)", "setled(1)"));

            // On success the list holds the message, a blank line and the two totals; this script
            // has one blockend and two blocks are counted.
            Assert.Equal(new[] { "Conversion successful!", "", "Total opcodes: 19", "Total blocks: 2" }, status);
            Assert.Equal(Color.LimeGreen, form.lblStatus.BackColor);
            Assert.Equal(new[] { "0 0 1 4 01020304", "0 0 2 3 2a1b2", "17 5 0", "18 0 0 1", "16 0 1 0", "17 3 1",
                "1a 0 1", "17 2 1", "22 0 1", "18 0 2 1", "16 0 1 0", "17 5 1", "b 0 1", "e e", "5 2", "c f", "7 1",
                "13 64", "2 1 2", "25 1", "1" }, Output());
            // Only the script and out.hex may remain, so the conversion leaves no other file in
            // the folder.
            Assert.Equal(new[] { "out.hex", "script.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void ScriptErrorFailsAndKeepsTheOldOutput()
        {
            // The stale content lets the test see that a failed conversion does not overwrite the
            // output file.
            File.WriteAllText(outputFile, "old");

            Assert.Equal(new[] { "LINE 2 : ERROR: undeclared variable 'z'", "", "Conversion failed." },
                Convert("uint8_t x = 5\nz = 3"));
            Assert.Equal(Color.Red, form.lblStatus.BackColor);
            Assert.Equal(new[] { "old" }, Output());
        }

        [Fact]
        public void InfiniteLoopWithoutBreakWarns()
        {
            string[] status = Convert("for (;;)\ndelay(1)\nexitfor");

            // Only the first four lines are fixed: the warning comes first, and 'Warning(s)
            // found.' follows the success line.
            Assert.Equal(new[] { "LINE 3 : WARNING: no break statement found with infinite for loop", "",
                "Conversion successful!", "Warning(s) found." }, status.Take(4));
            Assert.Equal(Color.Yellow, form.lblStatus.BackColor);
            Assert.Equal(new[] { "13 1", "c 0", "1" }, Output());
        }

        [Fact]
        public void MissingScriptCannotBeOpened()
        {
            form.txtScriptFile.Text = Path.Combine(folder, "none.txt");
            form.txtOutputFile.Text = outputFile;
            form.btnConvert.PerformClick();

            // A missing input gives the open error and a red label.
            Assert.Equal(new[] { "Input file cannot be opened.", "", "Conversion failed." }, Status());
            Assert.Equal(Color.Red, form.lblStatus.BackColor);
        }

        [Fact]
        public void BothCopyItemsPutTheStatusOnTheClipboard()
        {
            // Both items start disabled, and PerformClick on a disabled ToolStripItem does
            // nothing, so the clipboard checks below also show that the conversion enabled them.
            Assert.False(form.mnuViewCopy.Enabled);
            Assert.False(form.mnuStatusContextCopy.Enabled);
            Convert("delay(1)");
            // Replace fits the expected text to the newline that AppendLine writes; the blank item
            // still gives its own line.
            string expected = "Conversion successful!\r\n\r\nTotal opcodes: 2\r\nTotal blocks: 1\r\n".Replace("\r\n", Environment.NewLine);

            foreach (ToolStripMenuItem item in new[] { form.mnuViewCopy, form.mnuStatusContextCopy })
            {
                // Resetting the clipboard before each click keeps the first item's copy from
                // satisfying the second check.
                Clipboard.SetText("other");
                item.PerformClick();
                Assert.Equal(expected, Clipboard.GetText());
            }
        }

        [Fact]
        public void RxConditionInForHeaderIsConverted()
        {
            // The for header's condition is an rx call rather than a comparison.
            string[] status = Convert("uint8_t i\nfor (i = 0; rx(0x1234, 100); i++)\n  delay(1)\nexitfor");

            Assert.Equal(new[] { "Conversion successful!", "", "Total opcodes: 10", "Total blocks: 1" }, status);
            Assert.Equal(new[] { "0 0 1 3 21234", "17 0 0", "18 0 0 1", "6 1 64 0 0", "e 9", "13 1", "16 0 1 0",
                "14 0", "18 0 0 1", "c 2", "1" }, Output());
        }

        [Fact]
        public void BreakOfOneLoopIsNotPatchedByTheNextLoop()
        {
            string[] status = Convert("uint8_t i\nfor (i = 0; i < 3; i++)\n  break\nexitfor\nfor (;;)\n  delay(1)\nexitfor");

            Assert.Equal(new[] { "LINE 7 : WARNING: no break statement found with infinite for loop", "",
                "Conversion successful!", "Warning(s) found." }, status.Take(4));
            Assert.Equal(new[] { "17 0 0", "18 0 0 1", "16 0 1 0", "17 3 1", "b 0 1", "12 b", "c b", "16 0 1 0",
                "14 0", "18 0 0 1", "c 2", "13 1", "c b", "1" }, Output());
        }

        [Fact]
        public void BreaksOfNestedLoopsJumpToTheirOwnExits()
        {
            Convert("uint8_t j\nfor (;;)\n  break\n  for (j = 0; j < 2; j++)\n    break\n  exitfor\nexitfor");

            Assert.Equal(new[] { "c d", "17 0 0", "18 0 0 1", "16 0 1 0", "17 2 1", "b 0 1", "12 c", "c c",
                "16 0 1 0", "14 0", "18 0 0 1", "c 3", "c 0", "1" }, Output());
        }

        /// <summary>
        /// Each case pairs a script of device calls with the full expected output file.
        /// </summary>
        [Theory]
        [InlineData("opmode(0x0C)\nopmode(0x03)", new[] { "3 c", "3 3", "1" })]
        [InlineData("rx(0x12XX, 100)\nrxhost(0xA1B2, 5)",
            new[] { "0 0 1 3 21200", "0 0 2 3 2ff00", "0 0 3 3 2a1b2", "6 1 64 2 0", "8 3 5 0 0", "1" })]
        [InlineData("uint8_t buf[4]\nfileopen(log.txt, 1)\nfilewrite(log.txt, buf, 0, 4)\nfileclose(log.txt)",
            new[] { "0 0 1 4 00", "0 1 log.txt", "26 0 1", "17 0 0", "17 4 1", "29 1 0 1 0", "2a 0", "1" })]
        public void DeviceCallsAreWritten(string script, string[] expected)
        {
            Assert.Equal("Conversion successful!", Convert(script)[0]);
            Assert.Equal(expected, Output());
        }

        [Fact]
        public void GetByteCountOfAnElementFreesItsRegister()
        {
            // Makes 21 calls on an element of the same array; every one must still give the same
            // two lines.
            string[] status = Convert("uint8_t buf[2]\n" + string.Concat(Enumerable.Repeat("getbytecount(buf[0])\n", 21)));

            Assert.Equal("Total opcodes: 43", status[2]);
            Assert.Equal(new[] { "0 0 1 2 00" }.Concat(Enumerable.Repeat(new[] { "17 0 0", "2b 6 1 0" }, 21).SelectMany(pair => pair)).Concat(new[] { "1" }), Output());
        }

        [Fact]
        public void BlockEndGivesBackTheLengthByteOfEachMessage()
        {
            // A tx of 500 'ab' pairs followed by blockend(0), repeated 25 times below.
            string pair = "tx(0x" + string.Concat(Enumerable.Repeat("ab", 500)) + ")\nblockend(0)\n";

            string[] status = Convert(string.Concat(Enumerable.Repeat(pair, 25)));

            Assert.Equal("Conversion successful!", status[0]);
            // In these tests blocks are one more than blockend calls: 25 calls give 26 here, one
            // call gives 2 in GoodScriptIsConverted and none gives 1.
            Assert.Equal("Total blocks: 26", status[3]);
        }

        /// <summary>
        /// opmode(0x0c) fails here, while opmode(0x0C) converts in DeviceCallsAreWritten; buf[2] on
        /// a two-element array is out of bounds.
        /// </summary>
        [Theory]
        [InlineData("fileopen(waytoolongname.txt, 0)", "LINE 1 : ERROR: file name must be in 8.3 short format")]
        [InlineData("uint8_t buf[2]\nuint8_t x\nx = x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[x+buf[0]]]]]]]]]]]]]]]]]]]]",
            "LINE 3 : ERROR: memory overflow")]
        [InlineData("opmode(0x0c)", "LINE 1 : ERROR: invalid mode value")]
        [InlineData("uint8_t x\nuint8_t x", "LINE 2 : ERROR: variable 'x' has already been declared")]
        [InlineData("int8_t buf[2]", "LINE 1 : ERROR: array must be of type UINT8")]
        [InlineData("uint8_t for", "LINE 1 : ERROR: 'for' is a reserved keyword or function name")]
        [InlineData("uint8_t buf[2]\nuint8_t x = buf[2]", "LINE 2 : ERROR: array index out of bounds")]
        [InlineData("endif", "LINE 1 : ERROR: endif without if")]
        [InlineData("for (;;)\ndelay(1)", "LINE 2 : ERROR: exitfor not found")]
        [InlineData("tx(0x123)", "LINE 1 : ERROR: message must contain an even number of characters")]
        [InlineData("uint8_t buf[2]\nfileread(log.txt, buf, 0, 1)", "LINE 2 : ERROR: file not open")]
        [InlineData("blockend(2)", "LINE 1 : ERROR: invalid reset value")]
        public void ScriptErrorsAreReported(string script, string error)
        {
            // A failing script gives exactly three lines: the error with its line number, a blank
            // line and 'Conversion failed.'.
            Assert.Equal(new[] { error, "", "Conversion failed." }, Convert(script));
            Assert.Equal(Color.Red, form.lblStatus.BackColor);
        }

        [Fact]
        public void TooManyOpcodesInOneBlockAreRefused()
        {
            string[] status = Convert(string.Concat(Enumerable.Repeat("delay(1)\n", 101)));

            Assert.Equal("LINE 101 : ERROR: too many opcodes in one block - use BlockEnd", status[0]);
        }
    }
}
