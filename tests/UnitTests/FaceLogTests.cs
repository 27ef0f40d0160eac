/*
 * Drives FaceLog through its Phone as the device runner does: RunningApp sends text commands such
 * as show, tap, type, say and wait, and returns only what the phone printed since the last call.
 * The screen tests check the first-start permission dialog, the PIN-guarded settings state, speech
 * input, the error dialog's buttons and the size comparer. Tests that start again on the same Data
 * directory check what the app keeps between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Util;
using Device;
using FaceLog;
using Xunit;

namespace UnitTests
{
    /// <summary>
    /// Both test classes join this collection, and disabling parallelization keeps them from
    /// running at once while they read static app state such as ActivityThread and
    /// FaceLogFragment.flf.
    /// </summary>
    [CollectionDefinition("FaceLog", DisableParallelization = true)]
    public class FaceLogCollection
    {
    }

    /// <summary>FaceLog on the phone, started and driven as the device runner does.</summary>
    public sealed class RunningApp : IDisposable
    {
        /// <summary>
        /// Collects everything the phone prints; Do hands it out in slices.
        /// </summary>
        private readonly StringWriter m_output = new StringWriter();
        /// <summary>
        /// The length of output already returned by Do, so each call yields only new text.
        /// </summary>
        private int m_nRead;

        public RunningApp(string szData = null)
        {
            // Without a directory each app gets a new temp folder named with a Guid, so it makes a
            // first start.
            Data = szData ?? Path.Combine(Path.GetTempPath(), "facelog-test-" + Guid.NewGuid());
            Phone = new Phone(Data, m_output);
        }

        public string Data { get; }
        public Phone Phone { get; }

        public RunningApp Start(params (string, string)[] preferences)
        {
            Phone.Start(preferences);
            return this;
        }

        /// <summary>Starts the app and allows the permissions it asks for.</summary>
        public RunningApp StartAllowed(params (string, string)[] preferences)
        {
            // A first start opens the permission dialog, and tapping positive grants the camera
            // and the microphone.
            Start(preferences).Do("tap positive");
            return this;
        }

        /// <summary>Carries out the commands; returns what the phone printed meanwhile.</summary>
        public string Do(params string[] commands)
        {
            foreach (string szCommand in commands)
                Phone.Execute(szCommand);
            // Reading the output and advancing m_nRead under one lock keeps a slice from being
            // returned twice.
            lock (m_output)
            {
                string szText = m_output.ToString().Substring(m_nRead);
                m_nRead += szText.Length;
                return szText;
            }
        }

        /// <summary>Shows the screen until it holds the text (background work has run); returns that screen.</summary>
        public string Until(string szExpected)
        {
            string szScreen = "";
            // Polls show every 100 ms for up to 20 s; each poll consumes the output, so the text
            // must appear within a single screen dump.
            for (var start = DateTime.Now; DateTime.Now - start < TimeSpan.FromSeconds(20); System.Threading.Thread.Sleep(100))
            {
                szScreen = Do("show");
                if (szScreen.Contains(szExpected))
                    return szScreen;
            }
            // On time-out the failure message carries the last screen shown.
            throw new Xunit.Sdk.XunitException("Not shown: " + szExpected + "\n" + szScreen);
        }

        /// <summary>Waits until the speech recognizer listens; saying nothing only makes it listen again.</summary>
        public void UntilListening()
        {
            // An empty say prints Nobody is listening until the recognizer starts; the assert
            // fails if it has not started within 20 s.
            for (var start = DateTime.Now; Do("say").Contains("Nobody is listening."); System.Threading.Thread.Sleep(100))
                Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(20), "Speech never started.");
        }

        public string Line(string szId)
        {
            // Single throws unless exactly one line starts with the id and a space.
            return Do("show").Split('\n').Single(line => line.StartsWith(szId + " ")).Trim();
        }

        public void Dispose()
        {
            // Stopping leaves Data on disk, where a later RunningApp can start on it.
            Phone.Stop();
        }
    }

    [Collection("FaceLog")]
    public class FaceLogScreenTests
    {
        [Fact]
        public void FirstStartShowsTheClockingScreenAndAsksForPermissions()
        {
            string szData;
            using (var app = new RunningApp().Start())
            {
                szData = app.Data;
                // The first show also returns the start message printed before it.
                string szScreen = app.Do("show");
                Assert.StartsWith("FaceLog started.", szScreen);
                Assert.Contains("ll LinearLayout visible enabled background #FFFFF200", szScreen);
                Assert.Contains("imf ImageView visible enabled image drawable facelogpuzzle50", szScreen);
                Assert.Contains("btnIn Button \"Clock In\" visible", szScreen);
                Assert.Contains("btnOut Button \"Clock Out\" visible", szScreen);
                Assert.Contains("btnCancel Button \"\" gone", szScreen);
                Assert.Contains("Dialog: FaceLog needs the camera and the microphone", szScreen);
                // While the permission dialog is open, taps on the screen are refused.
                Assert.Contains("A dialog is open.", app.Do("tap btnIn"));

                // Both permissions are granted in one request, numbered 1.
                string szRequests = app.Do("tap positive");
                Assert.Contains("Permission request 1: android.permission.CAMERA granted", szRequests);
                Assert.Contains("Permission request 1: android.permission.RECORD_AUDIO granted", szRequests);
                Assert.DoesNotContain("cancelled", szRequests);
                // With the dialog gone btnIn responds, and with an empty number it sets a red
                // prompt instead of clocking.
                Assert.Contains("btnIn Button \"Clock In\" visible enabled text #FF000000", app.Do("tap btnIn", "show"));
                Assert.Contains("txtStatus TextView \"Enter your number first.\" visible enabled text #FFFF0000", app.Do("show"));
            }
            using (var again = new RunningApp(szData).Start())
            {
                // Permissions were answered on the first run, so a start on the same data opens no
                // dialog.
                Assert.DoesNotContain("Dialog:", again.Do("show"));
            }
        }

        [Fact]
        public void DecliningPermissionsFinishesTheApp()
        {
            using (var app = new RunningApp().Start())
            {
                // Declining the permission dialog finishes the activity.
                Assert.Contains("Activity finished.", app.Do("tap negative"));
                Assert.True(ActivityThread.Activity.IsFinishing);
            }
        }

        [Fact]
        public void SettingsStateIsBehindThePin()
        {
            // The Colour #102030 is shown as #FF102030, with an opaque alpha added.
            using (var app = new RunningApp().StartAllowed(("PIN", "4321"), ("Colour", "#102030")))
            {
                Assert.Contains("ll LinearLayout visible enabled background #FF102030", app.Do("show"));
                // Joining Do's output with the status line checks that typing and tapping printed
                // nothing themselves.
                Assert.Equal("txtStatus TextView \"Wrong PIN.\" visible enabled text #FFFF0000", app.Do("type txtNumber 1234", "tap btnOK") + app.Line("txtStatus"));

                // The right PIN switches to the settings state: the clock buttons are hidden,
                // Cancel shows and the number field is cleared for the customer ID.
                app.Do("type txtNumber 4321", "tap btnOK");
                string szSettings = app.Do("show");
                Assert.Contains("txtStatus TextView \"Enter the customer ID\" visible enabled text #FF000000", szSettings);
                Assert.Contains("txtNumber EditText \"\" visible", szSettings);
                Assert.Contains("btnIn Button \"Clock In\" gone", szSettings);
                Assert.Contains("btnCancel Button \"Cancel\" visible", szSettings);

                app.Do("tap btnCancel");
                Assert.StartsWith("btnIn Button \"Clock In\" visible", app.Line("btnIn"));
                Assert.StartsWith("btnCancel Button \"Cancel\" gone", app.Line("btnCancel"));
            }
        }

        [Fact]
        public void WithoutAPinAnyTextOpensTheSettings()
        {
            using (var app = new RunningApp().StartAllowed())
            {
                // With no PIN preference, OK on the empty field opens the settings.
                app.Do("tap btnOK");
                Assert.Contains("\"Enter the customer ID\"", app.Line("txtStatus"));
            }
        }

        [Fact]
        public void SpokenWordsTypeEditAndPress()
        {
            using (var app = new RunningApp().StartAllowed(("SpeechInterpretation", "1"), ("PIN", "123")))
            {
                // Nothing listens straight after start, so UntilListening waits for the
                // recognizer.
                Assert.Contains("Nobody is listening.", app.Do("say one"));
                app.UntilListening();
                // Each recognized phrase is echoed in a toast, and number words type digits into
                // the field.
                Assert.Contains("Toast: one two three", app.Do("say one two three"));
                Assert.Contains("\"123\"", app.Line("txtNumber"));
                app.Do("say delete");
                Assert.Contains("\"12\"", app.Line("txtNumber"));
                app.Do("say clear");
                Assert.Contains("\"\"", app.Line("txtNumber"));
                // The words append to the field: two one gives 21, four four today gives 44 with
                // today adding nothing, and the spoken 321 appends as is, making 2144321.
                app.Do("say two one", "say four four today", "say 321");
                Assert.Contains("\"2144321\"", app.Line("txtNumber"));
                app.Do("say clear");

                // Saying ok presses OK with 123, the PIN, so the settings open; cancel returns,
                // and clock in presses btnIn with the number still empty.
                app.Do("say one two three", "say ok");
                Assert.Contains("\"Enter the customer ID\"", app.Line("txtStatus"));
                app.Do("say cancel");
                Assert.StartsWith("btnIn Button \"Clock In\" visible", app.Line("btnIn"));
                Assert.Contains("Toast: clock in", app.Do("say clock in"));
                Assert.Contains("\"Enter your number first.\"", app.Line("txtStatus"));

                // An empty utterance only makes the recognizer listen again, so seven is still
                // heard.
                app.Do("say");
                Assert.Contains("Toast: seven", app.Do("say seven"));
            }
        }

        [Fact]
        public void SpeechOffLeavesNobodyListening()
        {
            using (var app = new RunningApp().StartAllowed(("SpeechInterpretation", "0")))
            {
                // With SpeechInterpretation 0 nothing is listening even after 1.2 s.
                Assert.Contains("Nobody is listening.", app.Do("wait 1.2", "say one"));
            }
        }

        [Theory]
        [InlineData(1, "positive", new[] { "positive \"Yes\"" })]
        [InlineData(2, "negative", new[] { "positive \"Yes\"", "negative \"No\"" })]
        [InlineData(3, "neutral", new[] { "positive \"Yes\"", "negative \"No\"", "neutral \"Later\"" })]
        public void ErrorDialogShowsItsButtonsAndRunsTheTappedOne(int nButtons, string szTap, string[] buttons)
        {
            using (var app = new RunningApp().StartAllowed())
            {
                var tapped = new List<string>();
                // The dialog is shown through ActivityThread.Run on the fragment's child manager;
                // nButtons picks how many of the positive, negative and neutral buttons appear.
                ActivityThread.Run(() => ErrorDialog.NewInstance("Sure?", "Yes", "No", "Later", nButtons,
                    s => { tapped.Add("positive"); return 0; }, s => { tapped.Add("negative"); return 0; }, s => { tapped.Add("neutral"); return 0; })
                    .Show(FaceLogFragment.flf.ChildFragmentManager, "dialog"));

                // The buttons are read from the non-empty lines after the dialog's message.
                string[] lines = app.Do("show").Split('\n').Select(l => l.Trim()).SkipWhile(l => l != "Dialog: Sure?").Skip(1).ToArray();
                Assert.Equal(buttons, lines.Where(l => l != ""));
                app.Do("tap " + szTap);
                // Only the tapped button's callback runs, and the dialog closes.
                Assert.Equal(new[] { szTap }, tapped);
                Assert.Null(ActivityThread.OpenDialog);
            }
        }

        [Fact]
        public void CompareSizesByAreaOrdersByArea()
        {
            var comparer = new CompareSizesByArea();
            // 640×480 and 320×960 both have the area 307200, and 65536×65536 is 4294967296, beyond
            // the int range, so the expected order holds only if areas are compared without 32-bit
            // overflow.
            var sizes = new List<Size> { new Size(640, 480), new Size(100, 100), new Size(65536, 65536), new Size(320, 960) };
            sizes.Sort((a, b) => comparer.Compare(a, b));
            Assert.Equal(new[] { 10000L, 307200, 307200, 4294967296 }, sizes.Select(s => (long)s.Width * s.Height));
            // 2×6 and 3×4 both have the area 12.
            Assert.Equal(0, comparer.Compare(new Size(2, 6), new Size(3, 4)));
            // 46341×46341 is 2147488281, above int.MaxValue 2147483647, and Compare still ranks it
            // larger than 1×1.
            Assert.Equal(-1, comparer.Compare(new Size(1, 1), new Size(46341, 46341)));
        }
    }
}
