/*
 * Sends requests to a web service and keeps a queue of requests that failed so they can be sent
 * again. CallServerFunctionRetry builds a form POST from a function string and takes the reply
 * section between the first two ";;;" markers. It can decrypt that section from hex with AES, then
 * hands it to a success or a failure callback. The failure queue fds is static and shared by all
 * instances. It is saved to and loaded from shared preferences as one delimited string, and
 * SendFailData drains it one entry at a time through HandleClock. getReturnedRows splits a reply
 * into rows and fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Android.Content;
using Android.App;
using Android.Hardware;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace FaceLog
{
    /// <summary>
    /// One queued request: the function string passed to CallServerFunctionRetry and the error text
    /// from its last attempt. Only function is persisted by SaveFailData.
    /// </summary>
    public class FailData
    {
        public string function = "";
        public string error = "";
    }
    public class Comms
    {
        
        /// <summary>
        /// Fragment that supplies the activity context for preferences and receives the server
        /// address and project read on each call.
        /// </summary>
        FaceLogFragment m_cbf;
        /// <summary>
        /// Static, so queued failures are shared by every Comms instance. Index 0 is the entry
        /// being sent or next to be sent.
        /// </summary>
        public static List<FailData> fds = new List<FailData>();
        /// <summary>
        /// Set by CreateUniqueIdentifier, which also stores it under the Unique preference.
        /// </summary>
        public static string m_szUnique = "";
        public Comms(FaceLogFragment cbf)
        {
            m_cbf = cbf;
        }

        /// <summary>
        /// Returns 0 for any text Int32.Parse rejects, including null, empty or overflowing input,
        /// so a missing Project preference becomes project 0.
        /// </summary>
        public int Int32Parse(string szIn)
        {
            try
            {
                return Int32.Parse(szIn);
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Success callback for the resend chain. It ignores the reply, treats the head entry as
        /// the one just sent and removes it, saves the shortened queue, then sends the next head
        /// with the same pair of callbacks. The chain runs until the queue is empty or a send
        /// fails. It expects at least one queued entry, since RemoveAt(0) throws on an empty list.
        /// </summary>
        public async Task HandleClock(string szIn)
        {
            fds.RemoveAt(0);
            SaveFailData();

            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                // Not awaited. CallServerFunctionRetry is async void, so this method returns
                // before the next send completes.
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail, true);
            }
        }
        /// <summary>
        /// Failure callback for the resend chain. It changes nothing, so the failed entry stays at
        /// the head and the chain stops until SendFailData is called again.
        /// </summary>
        public bool HandleClockFail(FailData fd)
        {
            return true;
        }
        /// <summary>
        /// Starts the resend chain with the head entry only; later entries follow through
        /// HandleClock. With an empty queue nothing is sent, and the true result does not reflect
        /// whether sending worked.
        /// </summary>
        public bool SendFailData()
        {
            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail, true);
            }
            return true;
        }
        /// <summary>
        /// Stores each function followed by "+++", so entries A and B give "A+++B+++". Error texts
        /// are not saved. Apply updates the preference in memory at once and writes it to disk in
        /// the background.
        /// </summary>
        public void SaveFailData()
        {
            string szFails = "";
            foreach (FailData fd in fds)
            {
                szFails += fd.function + "+++";
            }
            var prefEditor = PreferenceManager.GetDefaultSharedPreferences(m_cbf.Activity.ApplicationContext).Edit();
            prefEditor.PutString("FailData", szFails);
            prefEditor.Apply();
        }
        /// <summary>
        /// Uses the current local time in ticks as a decimal string.
        /// </summary>
        public void CreateUniqueIdentifier()
        {
            m_szUnique = System.DateTime.Now.Ticks.ToString();
            var prefEditor = PreferenceManager.GetDefaultSharedPreferences(m_cbf.Activity.ApplicationContext).Edit();
            prefEditor.PutString("Unique", m_szUnique);
            prefEditor.Apply();
        }
        /// <summary>
        /// Rebuilds the static queue from the saved string and replaces whatever it held.
        /// "A+++B+++" yields entries A and B with empty error text. Text after the last "+++" is
        /// dropped, and an absent preference yields an empty queue.
        /// </summary>
        public void LoadFailData()
        {
            string szFails = PreferenceManager.GetDefaultSharedPreferences(m_cbf.Activity.ApplicationContext).GetString("FailData", "");
            int nStart = 0, n = 0;
            fds.Clear();
            while ((n = szFails.IndexOf("+++", nStart)) != -1)
            {
                string szFunction = szFails.Substring(nStart, n - nStart);
                FailData fd = new FailData();
                fd.function = szFunction;
                fds.Add(fd);
                nStart = n + 3;
            }
        }
        /// <summary>
        /// Returns null if any crypto step throws, and Decrypt turns that into an empty string.
        /// </summary>
        static byte[] decryptDataBuffer(byte[] derivedKeyBuffer, byte[] bufferToDecrypt, PCLCrypto.SymmetricAlgorithm symmetricAlgorithm, int keysize, byte[] ivBuffer)
        {
            byte[] b = null;
            try
            {
                var decryptBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.CreateFromByteArray(bufferToDecrypt);
                var algorithm = PCLCrypto.WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(symmetricAlgorithm);
                var key = algorithm.CreateSymmetricKey(derivedKeyBuffer);
                b = PCLCrypto.WinRTCrypto.CryptographicEngine.Decrypt(key, decryptBuffer, null);
            }
            catch (Exception ex)
            {
            }
            return b;
        }
        /// <summary>
        /// Reverses Encrypt. The input is read as pairs of hex digits, each pair becoming one byte
        /// ("4F" gives 0x4F = 79). The bytes are decrypted with the same key and algorithm, and the
        /// result is read as UTF-8. An odd trailing character is left out by the integer division.
        /// </summary>
        public string Decrypt(string szInput)
        {
            PCLCrypto.SymmetricAlgorithm algorithm = PCLCrypto.SymmetricAlgorithm.AesEcb;
            string szKey = "12345678123456781234567812345678";
            int i;
            byte[] output = new byte[szInput.Length / 2];
            for (i = 0; i < szInput.Length / 2; i++)
            {
                uint nHigh = szInput[i * 2];
                uint nLow = szInput[i * 2 + 1];
                uint Out = 0;
                // Upper nibble: 'A'..'F' (65..70) map to 10..15 and '0'..'9' (48..57) map to 0..9,
                // then multiply by 16. Any other character gives 0.
                if (nHigh >= 65 && nHigh <= 70) Out = (nHigh - 65 + 10) * 16;
                else if (nHigh >= 48 && nHigh <= 57) Out = (nHigh - 48) * 16;
                else Out = 0;
                // The lower nibble is added the same way. A character outside both ranges sets the
                // whole byte to 0.
                if (nLow >= 65 && nLow <= 70) Out += nLow - 65 + 10;
                else if (nLow >= 48 && nLow <= 57) Out += nLow - 48;
                else Out = 0;
                output[i] = (byte)Out;
            }
            // The key string converts to 32 UTF-8 bytes, which gives a 256-bit AES key.
            var keyBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(szKey, System.Text.Encoding.UTF8);
            var iv = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary("", System.Text.Encoding.UTF8);
            byte[] ret = decryptDataBuffer(keyBuffer, output, algorithm, keyBuffer.Length, iv);
            if (ret == null)
                return "";
            return PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertBinaryToString(System.Text.Encoding.UTF8, ret);
        }

        /// <summary>
        /// Returns null if any crypto step throws. Encrypt then throws on ret.Length, catches that,
        /// and returns an empty string.
        /// </summary>
        static byte[] encryptDataBuffer(byte[] derivedKeyBuffer, byte[] bufferToEncrypt, PCLCrypto.SymmetricAlgorithm symmetricAlgorithm, int keysize, byte[] ivBuffer)
        {
            byte[] outputBuffer = null;
            try
            {
                var key = PCLCrypto.WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(symmetricAlgorithm).CreateSymmetricKey(derivedKeyBuffer);
                var dataToEncrypt = PCLCrypto.WinRTCrypto.CryptographicBuffer.CreateFromByteArray(bufferToEncrypt);
                var encryptedBuffer = PCLCrypto.WinRTCrypto.CryptographicEngine.Encrypt(key, dataToEncrypt, null);
                PCLCrypto.WinRTCrypto.CryptographicBuffer.CopyToByteArray(encryptedBuffer, out outputBuffer);
            }
            catch (Exception ex)
            {
            }
            return outputBuffer;
        }
        /// <summary>
        /// Turns text into an uppercase hex string of AES output. Each char is cut to its low byte,
        /// and the input is zero-padded past its length to a multiple of 32: length 10 gives 32,
        /// and length 32 gives 64. Any exception, including a null Data, yields an empty string.
        /// </summary>
        public static string Encrypt(string Data)
        {
            string retVal = "";
            try
            {
                int len = Data.Length / 32 * 32 + 32;
                int i;
                byte[] input = new byte[len];
                for (i = 0; i < Data.Length; i++)
                {
                    input[i] = (byte)Data[i];
                }
                for (i = Data.Length; i < len; i++)
                {
                    input[i] = 0;
                }
                // Same algorithm and key as Decrypt, so a string from Encrypt decrypts back to the
                // text followed by its zero bytes.
                PCLCrypto.SymmetricAlgorithm algorithm = PCLCrypto.SymmetricAlgorithm.AesEcb;
                string szKey = "12345678123456781234567812345678";
                var keyBuffer = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(szKey, System.Text.Encoding.UTF8);
                var iv = PCLCrypto.WinRTCrypto.CryptographicBuffer.ConvertStringToBinary("", System.Text.Encoding.UTF8);
                byte[] ret = encryptDataBuffer(keyBuffer, input, algorithm, keyBuffer.Length, iv);
                // Each ciphertext byte becomes two uppercase hex characters, so 0x0A becomes "0A"
                // and the length doubles. This is the format Decrypt reads.
                byte[] output = new byte[ret.Length * 2];
                for (i = 0; i < ret.Length; i++)
                {
                    string sz2 = ret[i].ToString("X2");
                    output[i * 2] = (byte)sz2[0];
                    output[i * 2 + 1] = (byte)sz2[1];
                }
                retVal = System.Text.ASCIIEncoding.ASCII.GetString(output);
            }
            catch (Exception e)
            {
            }
            return retVal;
        }
        /// <summary>
        /// One byte per char, so the length is kept. Chars above 0x7F become '?'. Used for the POST
        /// body.
        /// </summary>
        public byte[] StringToAscii(String s)
        {
            byte[] retval = new byte[s.Length];
            for (int ix = 0; ix < s.Length; ++ix)
            {
                char ch = s[ix];
                if (ch <= 0x7f) retval[ix] = (byte)ch;
                else retval[ix] = (byte)'?';
            }
            return retval;
        }
         /// <summary>
         /// Parses text in which each row ends with ";;;" and fields are separated by ":::". The
         /// first pass counts rows and takes the field count from the first row only; the second
         /// pass fills the arrays. For example, "a:::b;;;c:::d;;;x" gives [["a","b"],["c","d"]],
         /// and "x" is dropped because it has no terminator. A row with fewer fields than the first
         /// leaves the rest null, and text with no ";;;" gives an empty array.
         /// </summary>
         public static string[][] getReturnedRows(string szResponse)
        {
            int n, nStart = 0, nFieldSeparators = 1, nRowsTotal = 0;
            string[][] aRows;
            while ((n = szResponse.IndexOf(";;;", nStart)) != -1)
            {
                string szRow = szResponse.Substring(nStart, n - nStart);
                if (nRowsTotal == 0)
                {
                    int nIndex = 0;
                    int nIndexStart = 0;
                    while ((nIndex = szRow.IndexOf(":::", nIndexStart)) != -1)
                    {
                        nIndexStart = nIndex + 3;
                        nFieldSeparators++;
                    }
                }
                nStart = n + 3;
                nRowsTotal++;
            }
            aRows = new string[nRowsTotal][];
            nStart = 0;
            nRowsTotal = 0;
            while ((n = szResponse.IndexOf(";;;", nStart)) != -1)
            {
                string szRow = szResponse.Substring(nStart, n - nStart);
                int nIndex = 0;
                int nIndexStart = 0;
                int nFieldCurrent = 0;
                string[] aRow = new string[nFieldSeparators];
                while ((nIndex = szRow.IndexOf(":::", nIndexStart)) != -1)
                {
                    string szResult = szRow.Substring(nIndexStart, nIndex - nIndexStart);
                    aRow[nFieldCurrent] = szResult;
                    nIndexStart = nIndex + 3;
                    nFieldCurrent++;
                }
                // The text after the last ":::" in a row, or the whole row when it has none, is
                // the row's final field.
                string szLast = szRow.Substring(nIndexStart, szRow.Length - nIndexStart);
                if (nFieldCurrent < aRow.Length)
                    aRow[nFieldCurrent] = szLast;
                if(nRowsTotal <aRows.Length)
                    aRows[nRowsTotal] = aRow;
                nStart = n + 3;
                nRowsTotal++;
            }
            return aRows;

        }
        /// <summary>
        /// Makes one POST to the service and reports only through callbacks: HandleOutput gets the
        /// reply payload, and HandleFail gets the function and an error text. Because it is async
        /// void, it returns to the caller at the first await and cannot be awaited.
        /// </summary>
        public async void CallServerFunctionRetry(string szFunction, bool bSend, Func<string, Task> HandleOutput, Func<FailData, bool> HandleFail, bool bDecrypt)
        {
            WebResponse response = null;
            System.IO.Stream dataStream = null;
            System.IO.StreamReader reader = null;
            try
            {
                // Server address and project are read again from preferences on every call and
                // copied onto the fragment, so changed settings apply to the next request.
                var prefs = PreferenceManager.GetDefaultSharedPreferences(m_cbf.Activity.ApplicationContext);
                m_cbf.m_szServer = prefs.GetString("IPAddress", "");
                m_cbf.m_nProject = Int32Parse(prefs.GetString("Project", ""));
                string szSend = "";
                string szURL = "http://" + m_cbf.m_szServer + "/GPSService/Service1.asmx/" + szFunction;
                int nPos = szURL.IndexOf('?');
                string szURL2 = szURL;
                string szEncodedData = "";
                // A '?' splits the function: the part before it names the method with
                // "IncludeProject" appended, and the query becomes the form body with the project
                // added. For example, "Clock?nId=7" with project 5 posts "nId=7&nProject=5" to
                // .../Service1.asmx/ClockIncludeProject. "Ping" posts "nProject=5" to
                // .../PingIncludeProject.
                if (nPos != -1)
                {
                    szURL2 = szURL.Substring(0, nPos) + "IncludeProject";
                    szEncodedData = szURL.Substring(nPos + 1, szURL.Length - nPos - 1) + "&nProject=" + m_cbf.m_nProject.ToString();
                }
                else
                {
                    szURL2 = szURL + "IncludeProject";
                    szEncodedData = "nProject=" + m_cbf.m_nProject.ToString();
                }

                WebRequest webRequest = WebRequest.Create(szURL2);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.Method = "POST";
                byte[] bytes = StringToAscii(szEncodedData);

                // Closing the request stream finishes the body before the response is requested.
                using (Stream os = await webRequest.GetRequestStreamAsync())
                {
                    if(bytes.Length !=0)
                        os.Write(bytes, 0, bytes.Length);
                }

                response = await webRequest.GetResponseAsync();
                dataStream = response.GetResponseStream();
                reader = new System.IO.StreamReader(dataStream);
                string szReturn = reader.ReadToEnd();
                string szDecrypt = "";
                int n = 0, nStart = 0;
                // The payload is the text between the first and second ";;;". With fewer than two
                // markers, the call is reported to HandleFail as "No return data" and HandleOutput
                // is not called.
                if ((n = szReturn.IndexOf(";;;", nStart)) != -1)
                {
                    int n2 = szReturn.IndexOf(";;;", n + 3);
                    if (n2 != -1)
                    {
                        szDecrypt = szReturn.Substring(n + 3, n2 - n - 3);
                    }
                    else
                    {
                        dataStream?.Dispose();
                        reader?.Dispose();
                        response?.Dispose();
                        FailData fd2 = new FailData();

                        fd2.function = szFunction;
                        fd2.error = "No return data";
                        HandleFail(fd2);
                        return;
                    }
                }
                else
                {
                    dataStream?.Dispose();
                    reader?.Dispose();
                    response?.Dispose();

                    FailData fd2 = new FailData();
                    fd2.function = szFunction;
                    fd2.error = "No return data";
                    HandleFail(fd2);
                    return;
                }
                string szNew = szDecrypt;
                if (bDecrypt)
                    szNew = Decrypt(szDecrypt);
                // Awaited inside the try, so an exception thrown by HandleOutput is also reported
                // through HandleFail.
                await HandleOutput(szNew);
                dataStream?.Dispose();
                reader?.Dispose();
                response?.Dispose();
            }
            catch (Exception e)
            {
                // Any exception while building, sending, reading, decrypting or handling the reply
                // ends here. HandleFail receives the exception message, and its return value is
                // ignored.
                dataStream?.Dispose();
                reader?.Dispose();
                response?.Dispose();
                FailData fd = new FailData();
                fd.function = szFunction;
                fd.error = e.Message;
                HandleFail(fd);
            }

        }
    }
}
