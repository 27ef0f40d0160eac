/*
 * Drives the app against the stub registration and customer servers on a free loopback port. The
 * tests check customer import, the settings it applies and keeps, the failure messages, clocking
 * in and out, queued offline clockings, and the encryption and row parsing the protocol uses.
 * Where StubServers and a RunningApp share nested using blocks, the app is stopped before the
 * listener closes. Starting again on the same Data directory checks what the app keeps on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FaceLog;
using Server;
using Xunit;

namespace UnitTests
{
    /// <summary>
    /// Sharing the FaceLog collection keeps these tests from running alongside the screen tests,
    /// since both read static app state such as Comms.fds and FaceLogFragment fields.
    /// </summary>
    [Collection("FaceLog")]
    public class FaceLogServerTests
    {
        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is released again so
        /// StubServers can bind it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }

        /// <summary>Starts the app as the device runner does, pointed at the stub servers on nPort.</summary>
        private static RunningApp Start(int nPort, string szData = null)
        {
            return new RunningApp(szData).StartAllowed(("RegistrationServer", "http://127.0.0.1:" + nPort));
        }

        /// <summary>Imports the customer through the settings state; returns the status line once it holds szEnd.</summary>
        private static string Import(RunningApp app, string szCustomer, string szEnd, string szPin = "")
        {
            // The PIN and OK open the settings state when the PIN matches, or with any text when
            // no PIN is set; the customer ID and a second OK start the import, which finishes in
            // the background, so its result is polled with Until.
            app.Do("type txtNumber " + szPin, "tap btnOK", "type txtNumber " + szCustomer, "tap btnOK");
            app.Until(szEnd);
            return app.Line("txtStatus");
        }

        [Fact]
        public void ImportingAKnownCustomerAppliesAndKeepsItsSettings()
        {
            int nPort = FreePort();
            string szData;
            using (var servers = new StubServers(nPort, Path.GetTempFileName()))
            using (var app = Start(nPort))
            {
                szData = app.Data;
                // The web address is the stub's own host:port, which Answer puts in for {this} in
                // the customer row; the status joins the import, key and registration messages
                // without spaces.
                Assert.Equal("txtStatus TextView \"Customer settings imported successfully - Web address: 127.0.0.1:" + nPort + " - Product ID: 1001. Api keys found.New customer registered.\" visible enabled text #FF000000", Import(app, "ACME", "registered."));
                // The imported colour and logo replace the default yellow background and puzzle
                // drawable seen in the PLAIN test.
                Assert.StartsWith("ll LinearLayout visible enabled background #FF3366CC", app.Line("ll"));
                Assert.EndsWith("image bitmap 100x50", app.Line("imf"));
                // The Face key and endpoint are the project's cells from the GetBiometricApis
                // reply.
                Assert.Equal("face-key-acme", FaceLogFragment.m_szFaceApi);
                Assert.Equal("https://face.acme.example/", FaceLogFragment.m_szFaceEndpoint);

                // The import set the PIN, so 2468 is now needed to reach the settings; this second
                // import reports the registration as already done.
                Assert.EndsWith("Api keys found.Customer already registered.\" visible enabled text #FF000000", Import(app, "ACME", "registered.", "2468"));
            }
            // A new app on the same data directory shows the imported colour and logo without
            // importing again.
            using (var again = Start(nPort, szData))
            {
                Assert.StartsWith("ll LinearLayout visible enabled background #FF3366CC", again.Line("ll"));
                Assert.EndsWith("image bitmap 100x50", again.Line("imf"));
                // After the restart the imported PIN still guards the settings, so 1 is rejected.
                again.Do("type txtNumber 1", "tap btnOK");
                Assert.Contains("\"Wrong PIN.\"", again.Line("txtStatus"));
            }
        }

        [Fact]
        public void ACustomerWithEverythingOffKeepsThePlainScreen()
        {
            int nPort = FreePort();
            using (var servers = new StubServers(nPort, Path.GetTempFileName()))
            using (var app = Start(nPort))
            {
                // Nothing follows the product ID in the status, so no key or registration message
                // was added, and the screen keeps its default colour and drawable.
                Assert.EndsWith("Product ID: 1002. \" visible enabled text #FF000000", Import(app, "PLAIN", "Product ID"));
                Assert.StartsWith("ll LinearLayout visible enabled background #FFFFF200", app.Line("ll"));
                Assert.EndsWith("image drawable facelogpuzzle50", app.Line("imf"));
                // Speech stays off for this customer: no recognizer listens even after 1.2 s.
                Assert.Contains("Nobody is listening.", app.Do("wait 1.2", "say one"));
                // An unknown ID gets the stub's empty reply, ;;;;;;, which is shown in red.
                Assert.Contains("\"This customer ID is not recognised.\" visible enabled text #FFFF0000", Import(app, "NOBODY", "recognised."));
                Assert.Contains("\"Customer server not found. \" visible enabled text #FFFF0000", Import(app, "SHORT", "not found"));
            }
        }

        [Fact]
        public void AnUnreachableRegistrationServerIsReported()
        {
            // No StubServers is started, so nothing answers on the free port.
            using (var app = Start(FreePort()))
            {
                Assert.Contains("\"Customer server not found. \" visible enabled text #FFFF0000", Import(app, "ACME", "not found"));
                // After the failure btnOK is left visible and enabled.
                Assert.StartsWith("btnOK Button \"OK\" visible enabled", app.Line("btnOK"));
            }
        }

        [Fact]
        public void ClockingInAndOutIsRecordedAndConfirmed()
        {
            int nPort = FreePort();
            // GetTempFileName creates an empty file, so only the clockings the stub appends are
            // read back.
            string szClockings = Path.GetTempFileName();
            using (var servers = new StubServers(nPort, szClockings))
            using (var app = Start(nPort))
            {
                Import(app, "PLAIN", "Product ID");
                app.Do("type txtNumber 42", "tap btnIn");
                // The confirmation is the decrypted reply the stub builds from the form's number
                // and szTime.
                string szIn = app.Until("Dialog:");
                Assert.Matches(@"Dialog: Number 42 clocked in at \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.", szIn);
                // The number field is cleared once the clocking is confirmed.
                Assert.Contains("txtNumber EditText \"\"", szIn);
                // Tapping positive closes the dialog, which would otherwise refuse the next taps.
                app.Do("tap positive", "type txtNumber 7", "tap btnOut");
                Assert.Matches(@"Dialog: Number 7 clocked out at ", app.Until("Dialog:"));

                string[] lines = File.ReadAllLines(szClockings);
                Assert.Equal(2, lines.Length);
                // Each stub line holds szTime, project, function, number and device,
                // tab-separated; project 1002 is PLAIN's.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\tproject 1002\tClockIn\tnumber 42\tdevice \d+$", lines[0]);
                Assert.Contains("\tClockOut\tnumber 7\t", lines[1]);
            }
        }

        [Fact]
        public void OfflineClockingsAreKeptAndSentOldestFirst()
        {
            int nPort = FreePort();
            string szClockings = Path.GetTempFileName();
            string szData;
            using (var servers = new StubServers(nPort, szClockings))
            using (var app = Start(nPort))
            {
                // The data directory is kept so the next runs start on the imported customer.
                szData = app.Data;
                Import(app, "PLAIN", "Product ID");
            }
            // With no StubServers both clockings fail to send and are queued in Comms.fds in the
            // order they were tapped.
            using (var offline = Start(nPort, szData))
            {
                offline.Do("type txtNumber 7", "tap btnIn");
                offline.Until("Dialog: The server could not be reached. The clocking is saved and will be sent later.");
                offline.Do("tap positive", "type txtNumber 8", "tap btnOut");
                offline.Until("Dialog:");
                Assert.Equal(2, Comms.fds.Count);
                Assert.StartsWith("ClockIn?szNumber=7&", Comms.fds[0].function);
                // Nothing reached the clockings file while offline.
                Assert.Empty(File.ReadAllText(szClockings));
            }
            using (var servers = new StubServers(nPort, szClockings))
            using (var online = Start(nPort, szData))
            {
                // Waits up to 20 s, one 0.1 s wait per command, for the app to send the queue once
                // the stub answers again on the same port and file.
                for (var start = DateTime.Now; Comms.fds.Count > 0 && DateTime.Now - start < TimeSpan.FromSeconds(20); )
                    online.Do("wait 0.1");
                string[] lines = File.ReadAllLines(szClockings);
                // The file order shows the older clocking in was sent first.
                Assert.Contains("\tClockIn\tnumber 7\t", lines[0]);
                Assert.Contains("\tClockOut\tnumber 8\t", lines[1]);
                Assert.Empty(Comms.fds);
            }
            // A restart after sending finds no queued clockings left.
            using (var later = Start(nPort, szData))
            {
                Assert.Empty(Comms.fds);
            }
        }

        [Fact]
        public void EncryptAndDecryptAsTheServerAndAppUseThem()
        {
            // A 16-character text encrypts to 64 upper-case hex digits, and a different text gives
            // a different result.
            string szSecret = Comms.Encrypt("Number 1:::in;;;");
            Assert.Matches("^[0-9A-F]{64}$", szSecret);
            Assert.NotEqual(szSecret, Comms.Encrypt("Number 2:::in;;;"));
            // Decrypt returns the text followed by 16 NUL characters.
            Assert.Equal("Number 1:::in;;;" + new string('\0', 16), new Comms(null).Decrypt(szSecret));
            // A 32-character text gives 128 hex digits.
            Assert.Equal(128, Comms.Encrypt(new string('x', 32)).Length);
            // Input that is not a valid ciphertext, such as ABC, decrypts to an empty string.
            Assert.Equal("", new Comms(null).Decrypt("ABC"));
        }

        [Fact]
        public void RowsTakeTheirCellCountFromTheFirstRow()
        {
            // The first row has two cells, so c is padded with null, d:::e:::f is cut to two
            // cells, and the tail without a closing ;;; is dropped.
            string[][] rows = Comms.getReturnedRows("a:::b;;;c;;;d:::e:::f;;;tail");
            Assert.Equal(new[] { "a", "b" }, rows[0]);
            Assert.Equal(new[] { "c", null }, rows[1]);
            Assert.Equal(new[] { "d", "e" }, rows[2]);
            Assert.Equal(3, rows.Length);

            var import = new CommsImport(null);
            // CommsImport keeps empty cells: six colons in a row give an empty middle cell, and
            // ;;; alone gives one empty cell.
            Assert.Equal(new[] { "x", "", "z" }, import.GetReturnedRows("x::::::z;;;").Single());
            Assert.Equal(new[] { "" }, import.GetReturnedRows(";;;").Single());
            // Unlike Comms, a row with more cells than the first row throws instead of being cut.
            Assert.Throws<IndexOutOfRangeException>(() => import.GetReturnedRows("a;;;b:::c:::d;;;"));
        }
    }
}
