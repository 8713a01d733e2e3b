/*
 * Finds the WTS machine and asks its service for the port of the web service engine belonging to
 * one company. GetWtsAddress resolves the configured host. GetEnginePort sends the company number
 * to the configured WTS port, reads the numeric reply and retries while WTS answers 0. ReadFully
 * reads until a buffer is full or the stream ends. A subclass such as FileService calls them in
 * order: address, then port, then its own connection to the engine.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace Pyramid
{
    /// <summary>
    /// Hämtar port för företagets webservice-motor hos WTS.
    /// </summary>
    internal class WtsClient
    {
        /// <summary>
        /// Sent to WTS as decimal ASCII text by GetEnginePort.
        /// </summary>
        protected int companyNumber;

        public WtsClient(int companyNumber)
        {
            this.companyNumber = companyNumber;
        }

        /// <summary>
        /// Returnerar IP-adress för WTS-dator.
        /// Använder i första hand IPV4-adress, men om ingen sådan finns används den första adressen i listan.
        /// </summary>
        protected IPAddress GetWtsAddress()
        {
            IPAddress[] wtsAddresses = Dns.GetHostAddresses(Properties.Settings.Default.WtsHostNameOrAddress);
            if(wtsAddresses.Length == 0)
                throw new Fault("Ingen giltig IP-address för WTS-dator: " + Properties.Settings.Default.WtsHostNameOrAddress + ". DNS returnerade en tom lista.", null);
            // The first address is kept as a fallback, for example when DNS returns only IPv6
            // addresses; otherwise the first IPv4 address found replaces it.
            IPAddress wtsAddress = wtsAddresses[0];
            foreach(IPAddress address in wtsAddresses)
                if(address.AddressFamily == AddressFamily.InterNetwork)
                {
                    wtsAddress = address;
                    break;
                }
            return wtsAddress;
        }

        /// <summary>
        /// Kontaktar WTS och frågar efter enginens aktuella portnummer.
        /// </summary>
        protected int GetEnginePort(IPAddress wtsAddress)
        {
            // The try counter lives in HttpContext.Items, so it counts per request and needs a
            // current HttpContext.
            HttpContext.Current.Items["WtsTries"] = 0;
            while (true) // Loopa tills nåbart WTS eller varning för icke-nåbart WTS.
            {
                HttpContext.Current.Items["WtsTries"] = (int)HttpContext.Current.Items["WtsTries"] + 1;
                int wtsReturnCode;
                string wtsAddressString = "WTS-dator: " + Properties.Settings.Default.WtsHostNameOrAddress + ", Port: " + Properties.Settings.Default.WtsPort;
                using (TcpClient toWts = new TcpClient(wtsAddress.AddressFamily))
                {
                    try
                    {
                        toWts.Connect(wtsAddress, Properties.Settings.Default.WtsPort);
                        using (NetworkStream streamToWts = toWts.GetStream())
                        {
                            // Skicka företagsnumret avslutat med '\0'
                            byte[] outBuff = Encoding.ASCII.GetBytes(companyNumber.ToString() + '\0');
                            streamToWts.Write(outBuff, 0, outBuff.Length);
                            streamToWts.Flush();
                            byte[] inBuff = new byte[100];
                            // A single Read is taken as the whole reply, at most 100 bytes.
                            int bytesRead = streamToWts.Read(inBuff, 0, inBuff.Length);
                            if (bytesRead == 0)
                                throw new Fault("Tomt svar från WTS-tjänsten när WTS-tjänsten skulle returnera portnr." , wtsAddressString);
                            if(!int.TryParse(Encoding.ASCII.GetString(inBuff, 0, bytesRead), out wtsReturnCode))
                                throw new Fault("WTS-tjänsten returnerade icke-numeriskt svar när WTS-tjänsten skulle returnera portnr: '" + Encoding.ASCII.GetString(inBuff, 0, bytesRead) + "' (" + bytesRead  + " bytes)", null);
                        }
                    }
                    catch (SocketException e)
                    {
                        // A refused connection becomes a Fault with the socket codes in its
                        // detail. Other socket errors are rethrown as a plain Exception that wraps
                        // the SocketException, so Fault's exception constructor would add the
                        // socket codes to its message.
                        if (e.SocketErrorCode == SocketError.ConnectionRefused)
                        {
                            string message = "Kan inte ansluta till WTS-tjänsten. Är WTS-tjänsten avstängd? WTS-dator: "
                                             + Properties.Settings.Default.WtsHostNameOrAddress + ", Adress: "
                                             + wtsAddress.ToString() + ", Port: " + Properties.Settings.Default.WtsPort
                                             + ", Socketfelkod: " + e.SocketErrorCode;
                            string helpString = e.Message + ", SocketErrorCode: " + e.SocketErrorCode
                                                + ", NativeErrorCode: " + e.NativeErrorCode;
                            throw new Fault(message, helpString);
                        }
                        throw new Exception("Kan inte ansluta till WTS-tjänsten. " + e.Message + " WTS-dator: " + Properties.Settings.Default.WtsHostNameOrAddress + ", Adress: " + wtsAddress.ToString() + ", Port: " + Properties.Settings.Default.WtsPort + ", SocketErrorCode: " + e.SocketErrorCode + ", NativeErrorCode: " + e.NativeErrorCode, e);
                    }
                }
                // wtsReturnCode is always set by this point, because every failure inside the try
                // block throws. A positive reply is the engine port, for example "8081" returns
                // 8081.
                if (wtsReturnCode > 0) // portnummer
                    return wtsReturnCode;
                switch (wtsReturnCode)
                {
                    // The first pass counts as try 1. If WTS answers 0 every time, the tenth
                    // answer throws, so there are at most ten requests and nine 300 ms pauses,
                    // about 2.7 seconds in all.
                    case 0: // WTS svarar inte. vänta och försök igen. Är det tillräckligt många av dem, ge upp.
                        if ((int)HttpContext.Current.Items["WtsTries"] >= 10)
                            throw new Fault("WTS-tjänsten är tillfälligt inte nåbar. Var vänlig försök igen. (WTS-felkod: 0. Se även ev. WTS-tjänstlogg i C:\\tmp.)", wtsAddressString);
                        break; // continue while loop
                    case -1:
                        throw new Fault("Felaktigt företagsnummer i URL:n. (WTS-felkod: -1) Företagsnummer: " + companyNumber + ".  Alternativa felorsaker: 1) Företaget har inga aktiverade webservice-motorer i WTS, se företagsinställningar i Pbsadmin. 2) WTS-modulen är inte installerad. Se även ev. WTS-tjänstlogg i C:\\tmp.", wtsAddressString);
                    default:
                        throw new Fault("WTS-tjänsten returnerade felkod " + wtsReturnCode + ". Se ev. WTS-tjänstlogg i C:\\tmp." + wtsAddressString, null);
                }
                // Reached only after a 0 reply with fewer than ten tries; each retry opens a new
                // connection.
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Läser tills bufferten är full eller strömmen tar slut. Returnerar antalet lästa bytes.
        /// </summary>
        protected static int ReadFully(Stream stream, byte[] buffer)
        {
            // The loop stops when the buffer is full or Read returns 0 at end of stream. A result
            // below buffer.Length means the stream ended early, for example 5 of 8 bytes.
            int bytesRead = 0, count;
            while (bytesRead < buffer.Length && (count = stream.Read(buffer, bytesRead, buffer.Length - bytesRead)) > 0) bytesRead += count;
            return bytesRead;
        }
    }
}
