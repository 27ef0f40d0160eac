/*
 * Imports a customer's tablet setup from a registration server and applies it to the FaceLog
 * fragment. CallServerFunctionRetry posts the customer code, takes the first ";;;"-delimited block
 * of the reply and passes it to HandleReturn. HandleReturn splits that block with GetReturnedRows
 * and hands the first row to ForceSettings, which updates the fragment fields, the screen and the
 * shared preferences. When face recognition is on, HandleReturn then asks Comms for the biometric
 * API keys, and HandleApiReturn stores them and registers and trains a person group for the
 * customer. All status text goes to the TextView kept in m_tw, so HandleReturn or HandleFail must
 * run before the API callbacks that append to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Android.OS;
using Android.Content;
using Android.Content.Res;
using Android.Net;
using Android.Preferences;
using Android.Widget;
using Android.Graphics;
using Microsoft.Azure.CognitiveServices.Vision.Face;
using Microsoft.Azure.CognitiveServices.Vision.Face.Models;

namespace FaceLog
{
public class CommsImport
{
	/// <summary>
	/// Fragment whose fields, views and preferences every import step updates; it is set once in
	/// the constructor.
	/// </summary>
	private FaceLogFragment m_cbf;
	/// <summary>
	/// TextView from the most recent HandleFail, HandleReturn or CallServerFunctionRetry call;
	/// HandleApiReturn and HandleApiFail append to it, so they depend on one of those calls having
	/// run first.
	/// </summary>
	private TextView m_tw;

    public CommsImport(FaceLogFragment cbf)
    {
        m_cbf = cbf;
    }

		/// <summary>
		/// Returns 0 for any input Int32.Parse rejects (null, empty, non-numeric or out of range),
		/// so "abc" and "0" give the same result.
		/// </summary>
		public int Int32Parse(string szIn)
		{
			int nRet = 0;
			try
			{
				nRet = Int32.Parse(szIn);
			}
			catch
			{
				nRet = 0;
			}
			return nRet;
		}


		/// <summary>
		/// Each setting is written both to a fragment field and to the preferences editor, and the
		/// preferences are committed only by the Apply at the end.
		/// </summary>
		public async Task ForceSettings(string szIP, string szProject, string szPIN, string szImage, string szFace, string szVoice, string szSpeech, string szColour)
		{
			m_cbf.m_szServer = szIP;
			// The project is kept as an int on the fragment, but the raw string is what goes into
			// the preferences.
			m_cbf.m_nProject = Int32Parse(szProject);
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(m_cbf.Activity.ApplicationContext);
            ISharedPreferencesEditor editor = prefs.Edit();
            editor.PutString("IPAddress", m_cbf.m_szServer);
            editor.PutString("Project", szProject);
            editor.PutString("PIN", szPIN);
            editor.PutString("Image", szImage);
            editor.PutString("FaceRecognition", szFace);
            editor.PutString("VoiceRecognition", szVoice);
            editor.PutString("SpeechInterpretation", szSpeech);
            editor.PutString("Colour", szColour);
            m_cbf.m_szPIN = szPIN;
            m_cbf.m_szImage = szImage;
            m_cbf.m_szFace = szFace;
            m_cbf.m_szVoice = szVoice;
            m_cbf.m_szSpeech = szSpeech;
            m_cbf.m_szColour = szColour;

            // An empty colour falls back to a fixed default; a non-empty string that
            // Color.ParseColor cannot read throws before the preferences are applied.
            if (szColour != "")
            {
                m_cbf.ll.SetBackgroundColor(Color.ParseColor(szColour));
            }
            else
            {
                m_cbf.ll.SetBackgroundColor(Color.ParseColor("#FFF200"));
            }
            // The image arrives as base64 and is decoded, then scaled to 100 by 50 pixels; an
            // empty string restores the bundled drawable.
            if (szImage != "")
            {
                byte[] imageAsBytes = System.Convert.FromBase64String(szImage);
                Bitmap bmp = BitmapFactory.DecodeByteArray(imageAsBytes, 0, imageAsBytes.Length);
                bmp = Bitmap.CreateScaledBitmap(bmp, 100, 50, true);
                m_cbf.imf.SetImageBitmap(bmp);
            }
            else
            {
                m_cbf.imf.SetImageResource(Resource.Drawable.facelogpuzzle50);
            }
            // Only "1" enables speech: ims is destroyed, given one second and then created again,
            // while any other value leaves it destroyed.
            if (szSpeech == "1")
            {
                m_cbf.ims.Destroy();
                await Task.Delay(1000);
                m_cbf.ims.Create();
            }
            else
            {
                m_cbf.ims.Destroy();
            }
            // Apply runs after the speech restart delay, so the stored preferences change only
            // once every earlier step has completed without throwing.
            editor.Apply();
        }

		/// <summary>
		/// Always shows the same red message and remembers tw, so later API callbacks write to the
		/// same view.
		/// </summary>
		public bool HandleFail(TextView tw)
		{
			m_tw = tw;
            tw.SetTextColor(Android.Graphics.Color.Red);
            tw.Text = "Customer server not found. ";
            return true;
		}

		/// <summary>
		/// The caller awaits it, so a row it cannot apply is reported as a failed import.
		/// </summary>
		public async Task HandleReturn(string szIn, TextView tw)
		{
			m_tw = tw;
            if (szIn != null)
            {
                // The trailing ";;;" makes the last row terminated, because GetReturnedRows counts
                // only rows followed by ";;;".
                string szAdd = szIn + ";;;";
                string[][] szCustomer = GetReturnedRows(szAdd);
                // An empty reply still yields one row (";;;" gives a single empty cell), so the
                // szIn != "" test is what sends it to the not-recognised branch.
                if (szCustomer.Length > 0 && szIn != "")
                {
                    // The server row is read by position: 0 address, 1 project, 5 colour, 6 image,
                    // 7 face, 8 voice, 9 speech, 10 PIN; a shorter row throws to the caller.
                    await ForceSettings(szCustomer[0][0], szCustomer[0][1], szCustomer[0][10], szCustomer[0][6], szCustomer[0][7], szCustomer[0][8], szCustomer[0][9], szCustomer[0][5]);
                    tw.SetTextColor(Android.Graphics.Color.Black);
                    tw.Text = "Customer settings imported successfully - Web address: " + szCustomer[0][0] + " - Product ID: " + szCustomer[0][1] + ". ";
                    // The face flag checked here is the value ForceSettings has just stored.
                    if (m_cbf.m_szFace == "1")
                    {
                        Comms docall = new Comms(FaceLogFragment.flf);
                        docall.CallServerFunctionRetry("GetBiometricApis", false, HandleApiReturn, HandleApiFail, true);
                    }
                }
                else
                {
                    tw.SetTextColor(Android.Graphics.Color.Red);
                    tw.Text = "This customer ID is not recognised.";
                }
            }
        }

		/// <summary>
		/// Runs as the Comms success callback; rows 1 to 3, first cell, are taken as face key,
		/// voice key and face endpoint, and a missing row lands in the outer catch as "Api keys not
		/// found".
		/// </summary>
		public async Task HandleApiReturn(string szIn)
		{
			ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(m_cbf.Activity.ApplicationContext);
            ISharedPreferencesEditor editor = prefs.Edit();
            if (szIn != null)
            {
                string[][] szAPI = Comms.getReturnedRows(szIn);
                try
                {
                    FaceLogFragment.m_szFaceApi = szAPI[1][0];
                    FaceLogFragment.m_szVoiceApi = szAPI[2][0];
                    FaceLogFragment.m_szFaceEndpoint = szAPI[3][0];
                    editor.PutString("FaceApi", FaceLogFragment.m_szFaceApi);
                    editor.PutString("VoiceApi", FaceLogFragment.m_szVoiceApi);
                    editor.PutString("FaceEndpoint", FaceLogFragment.m_szFaceEndpoint);
                    editor.Apply();
                    m_tw.SetTextColor(Android.Graphics.Color.Black);
                    m_tw.Text += "Api keys found.";
                    try
                    {
                        var credentials = new ApiKeyServiceClientCredentials(FaceLogFragment.m_szFaceApi);
                        using (var client = new FaceClient(credentials))
                        {
                            client.Endpoint = FaceLogFragment.m_szFaceEndpoint;
                            try
                            {
                                // The customer ID serves as both the person group ID and its name;
                                // the one-second pause separates creation from the training
                                // request.
                                await client.PersonGroup.CreateAsync(FaceLogFragment.m_szCustomer, FaceLogFragment.m_szCustomer);
                                await Task.Delay(1000);
                                await client.PersonGroup.TrainAsync(FaceLogFragment.m_szCustomer);
                                // Polls once a second until training is no longer Running; there
                                // is no upper limit on how long it waits. Only Succeeded registers
                                // the customer; any other status is shown as an error.
                                for (;;)
                                { 
                                    var ts = await client.PersonGroup.GetTrainingStatusAsync(FaceLogFragment.m_szCustomer);
                                    if (ts.Status != TrainingStatusType.Running)
                                    {
                                        m_tw.SetTextColor(ts.Status == TrainingStatusType.Succeeded ? Android.Graphics.Color.Black : Android.Graphics.Color.Red);
                                        m_tw.Text += ts.Status == TrainingStatusType.Succeeded ? "New customer registered." : "Error - training " + ts.Status + ".";
                                        break;
                                    }
                                    await Task.Delay(1000);
                                }
                            }
                            catch (APIErrorException ex)
                            {
                                // A create error whose message contains "already exists" is
                                // treated as success, so repeating an import for a registered
                                // customer shows black text rather than an error.
                                if (ex.Body.Error.Message.IndexOf("already exists") == -1)
                                {
                                    m_tw.SetTextColor(Android.Graphics.Color.Red);
                                    m_tw.Text += ex.Body.Error.Message;
                                }
                                else
                                {
                                    m_tw.SetTextColor(Android.Graphics.Color.Black);
                                    m_tw.Text += "Customer already registered.";
                                }
                            }
                        }
                    }
                    catch (APIErrorException ex)
                    {
                        m_tw.SetTextColor(Android.Graphics.Color.Red);
                        m_tw.Text += "Error - " + ex.Body.Error.Message + ".";
                    }
                }
                catch
                {
                    m_tw.SetTextColor(Android.Graphics.Color.Red);
                    m_tw.Text += "Api keys not found";
                }
            }
        }

		/// <summary>
		/// Comms failure callback; it appends to m_tw, so HandleReturn must have set m_tw
		/// beforehand.
		/// </summary>
		public bool HandleApiFail(FailData fd)
		{
            m_tw.SetTextColor(Android.Graphics.Color.Red);
            m_tw.Text += "Api keys not found";
            return true;
        }

		/// <summary>
		/// Splits a reply into rows ended by ";;;" and cells separated by ":::". The first pass
		/// counts rows and takes the column count from the first row only, and the second pass
		/// fills arrays of that width. For example, "a:::1;;;b:::2;;;" gives two rows, ["a","1"]
		/// and ["b","2"]. Text after the last ";;;" is dropped, and a row with fewer cells than the
		/// first leaves its trailing entries null.
		/// </summary>
		public string[][] GetReturnedRows(string szResponse)
		{
			int index1 = 0, index2 = 0;
			int nRows = 0;
			int nCols = 1;

			// index2 marks the start of the current row and index1 the next ";;;" at or after it.
			while ((index1 = szResponse.IndexOf(";;;", index2)) != -1)
			{
				string szRow = szResponse.Substring(index2, index1 - index2);
				// The column count is nCols starting at 1 plus the number of ":::" separators in
				// the first row.
				if (nRows == 0)
				{
					int IndexColA, IndexColB;
					IndexColA = IndexColB = 0;
					while ((IndexColA = szRow.IndexOf(":::", IndexColB)) != -1)
					{
						IndexColB = IndexColA + 3;
						nCols++;
					}
				}

				index2 = index1 + 3;

				nRows++;
			}

			// The array length equals the number of ";;;" terminators found.
			string[][] szOut = new string[nRows][];

			index1 = index2 = 0;
			nRows = 0;

			while ((index1 = szResponse.IndexOf(";;;", index2)) != -1)
			{
				string szRow = szResponse.Substring(index2, index1 - index2);
				int IndexColA, IndexColB;
				int nRowCount = 0;
				IndexColA = IndexColB = 0;
				// Each row gets a fresh array sized from the first row, whatever its own cell
				// count is.
				string[] szCells = new string[nCols];
				while ((IndexColA = szRow.IndexOf(":::", IndexColB)) != -1)
				{
					string szCol = szRow.Substring(IndexColB, IndexColA - IndexColB);
					szCells[nRowCount] = szCol;
					IndexColB = IndexColA + 3;
					nRowCount++;
				}
				// The text after the last ":::" is the final cell; for "b:::2" it is "2".
				string szTail = szRow.Substring(IndexColB, szRow.Length - IndexColB);
				if(nRowCount < szCells.Length)
				{
					szCells[nRowCount] = szTail;
				}
				if (nRows < szOut.Length)
				{
				    szOut[nRows] = szCells;
				}
				index2 = index1 + 3;

				nRows++;
			}
			return szOut;
		}

		/// <summary>
		/// Produces one byte per char, replacing any char above 0x7F with '?', so "né" becomes the
		/// bytes for "n?".
		/// </summary>
		public byte[] StringToAscii(string s)
		{
			byte[] retval = new byte[s.Length];
			for (int ix = 0; ix < s.Length; ++ix)
			{
				char ch = s[ix];
				if (ch <= 0x7f) 
					retval[ix] = (byte)ch;
				else
					retval[ix] = (byte)'?';
			}
			return retval;
		}

		/// <summary>
		/// async void, so callers cannot await it; it disables btnOK, and every exit path,
		/// including the catch, resets flf.m_nState to 0, calls StateOfControls and enables btnOK
		/// again.
		/// </summary>
		public async void CallServerFunctionRetry(string szCode, TextView tw, Button btnOK, FaceLogFragment flf)
		{
            m_tw = tw;
            btnOK.Enabled = false;
			WebResponse response = null;
			Stream dataStream = null;
			StreamReader reader = null;
			try
			{
				// The server base comes from the "RegistrationServer" preference, with a built-in
				// default when none is stored.
				string url1 = PreferenceManager.GetDefaultSharedPreferences(m_cbf.Activity.ApplicationContext).GetString("RegistrationServer", "https://ftp1.registration.example") + "/RegistrationService/Customer.asmx/GetTabletSetupEx?ID=" + szCode;

				// Create a new 'WebRequest' Object to the mentioned URL.
				int index = url1.IndexOf('?');
				// The query string is moved into the POST body: everything before '?' becomes the
				// URL and "ID=" plus the code becomes the form data.
				string url = url1;
                string postData = "";
				if (index != -1)
				{
					url = url1.Substring(0, index);
					postData = url1.Substring(index + 1, url1.Length - index - 1);
				}

				WebRequest request = WebRequest.Create(url);
                // Set the ContentType property of the WebRequest.
                request.ContentType = "application/x-www-form-urlencoded";
				// Set the Method property of the request to POST.
				request.Method = "POST";
				// Encode the data to POST
				byte[] bytes = StringToAscii(postData);
                Stream os = null;
                // A WebException while opening or writing the request stream is reported as an
                // unreachable server, and the method returns without reading a response.
                try
                { // send the Post
                    os = await request.GetRequestStreamAsync();
                    if (bytes.Length > 0)
                    {
                        os.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (WebException)
                { // No connection!
                    HandleFail(tw);
                    flf.m_nState = 0;
                    flf.StateOfControls();
                    btnOK.Enabled = true;
                    return;
                }
                finally
                {
                    // The request stream is disposed whether or not the write succeeded.
                    if (os != null)
                        os.Dispose();
                }

                // Get the response.
                response = await request.GetResponseAsync();
				// Get the stream containing content returned by the server.
				dataStream = response.GetResponseStream();
				// Open the stream using a StreamReader for easy access.
				reader = new StreamReader(dataStream);
				// Read the content.
				string responseFromServer = reader.ReadToEnd();
                // Only the text between the first and second ";;;" is used; for
                // "hdr;;;addr:::5;;;" result1 is "addr:::5".
                string result1 = "";
                int index1 = responseFromServer.IndexOf(";;;", 0);
                if (index1 != -1)
                {
                    int index2 = responseFromServer.IndexOf(";;;", index1 + 3);
                    if (index2 != -1)
                        result1 = responseFromServer.Substring(index1 + 3, index2 - index1 - 3);
                    else
                    {
                        // With an opening ";;;" but no closing one, result1 is still empty, so
                        // HandleReturn shows the customer as not recognised.
                        await HandleReturn(result1, tw);
                        // Clean up the streams.
                        if (dataStream != null)
                            dataStream.Dispose();
                        if (reader != null)
                            reader.Dispose();
                        if (response != null)
                            response.Dispose();
                        flf.m_nState = 0;
                        flf.StateOfControls();
                        btnOK.Enabled = true;
                        return;
                    }
                }
                else
                {
                    
                    // Clean up the streams.
                    if (dataStream != null)
                        dataStream.Dispose();
                    if (reader != null)
                        reader.Dispose();
                    if (response != null)
                        response.Dispose();
                    // A reply with no ";;;" at all is reported as a server failure instead of an
                    // unknown customer.
                    HandleFail(tw);
                    flf.m_nState = 0;
                    flf.StateOfControls();
                    btnOK.Enabled = true;
                    return;
                }
                // HandleReturn is awaited before the streams are disposed and the controls
                // restored, so a throw inside it reaches the catch below and is reported by
                // HandleFail.
                await HandleReturn(result1, tw);
				// Clean up the streams.
				if (dataStream != null)
					dataStream.Dispose();
				if (reader != null)
					reader.Dispose();
				if(response != null)
					response.Dispose();
                flf.m_nState = 0;
                flf.StateOfControls();
                btnOK.Enabled = true;
            }
			catch (Exception)
			{
				// Show failure
				if (dataStream != null)
					dataStream.Dispose();
				if (reader != null)
					reader.Dispose();
				if (response != null)
					response.Dispose();
				// Any other exception, including one from reading the response or from
				// HandleReturn, ends with the same failure message and control reset.
				HandleFail(tw);
                flf.m_nState = 0;
                flf.StateOfControls();
                btnOK.Enabled = true;
            }
		}
	}
}
