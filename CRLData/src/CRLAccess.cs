using Logger;
using System;
using System.Net;
using System.IO;
using System.Configuration;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace CRLData
{
    public class CRLAccess
    {
        #region Structures part
        public struct CERT_NAME_BLOB
        {
            public UInt32 cbData;
            public IntPtr pbData;
        }

        public struct CRL_CONTEXT
        {
            public UInt32 dwCertEncodingType;
            public IntPtr pbCrlEncoded;
            public UInt32 cbCrlEncoded;
            public IntPtr pCrlInfo;
            public IntPtr hCertStore;
        }

        public struct CRL_INFO
        {
            public UInt32 dwVersion;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CERT_NAME_BLOB Issuer;
            public System.Runtime.InteropServices.FILETIME ThisUpdate;
            public System.Runtime.InteropServices.FILETIME NextUpdate;
            public UInt32 cCRLEntry;
            public IntPtr rgCRLEntry;
            public UInt32 cExtension;
            public IntPtr rgExtension;
        }

        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            public string pszObjId;
            public CRYPT_OBJID_BLOB Parameters;
        }

        public struct CRYPT_INTEGER_BLOB
        {
            public UInt32 cbData;
            public IntPtr pbData;
        }

        public struct CRYPT_OBJID_BLOB
        {
            public UInt32 cbData;
            public IntPtr pbData;
        }

        public struct PCERT_EXTENSION
        {
            public string pszObjId;
            public bool fCritical;
            public CRYPT_OBJID_BLOB Value;
        }

        public struct PCRL_ENTRY
        {
            public CRYPT_INTEGER_BLOB SerialNumber;
            public System.Runtime.InteropServices.FILETIME RevocationDate;
            public UInt32 cExtension;
            public CRLAccess.PCERT_EXTENSION rgExtension;
        }


        #endregion

        #region CertOpenSystemStore
        // Opens a specific certificate store
        [DllImport("crypt32.dll",
            EntryPoint = "CertOpenSystemStore",
            CharSet = CharSet.Auto,
            SetLastError = true)]
        public static extern IntPtr CertOpenSystemStore(IntPtr hCryptProv, /*HCRYPTPROV = ULONG_PTR*/
            string storename); // The store name opened in a String format
        #endregion

        #region CertCloseStore
        //Closes the certificate store opened
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertCloseStore(
        IntPtr hCertStore, //Handle of the certificate store
        uint dwFlags //Indicates the type of the closing, set to zero
        );
        #endregion

        #region CertFindCertificateInStore
        //This part will return the certificate that is to be found
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(
        IntPtr hCertStore, /*HCRYPTPROV = ULONG_PTR*/     //The handle of the opened store
        uint dwCertEncodingType,   //The encoding and the message type, always pkcs_7_asn_encoding | 
        //x509_asn_encoding
        uint dwFindFlags,          //Not used set to zero
        uint dwFindType,           //Attriute set the type of the certificate is searched, here this is
        //a string, so {dwFlags = certfindissuerstr = 4}, this can be changed based on the option
        //chosen, other option is certfindsubjectstr
        [param: MarshalAs(UnmanagedType.LPWStr)]
        [In] String pszFindString,   //The name of the cert.
        IntPtr pPrevCertCntxt      //Do not use the pointer to the previous certificate store set it as null
        );
        #endregion

        #region CertGetCRLFromStore
        // This function returns the CRL object in the store based on certain requirements
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertGetCRLFromStore(
        IntPtr hCertStore,  // HCRYPTPROV = ULONG_PTR // The Certificate store
        IntPtr pIssuerContext, // Address of which the issuer is returned
        IntPtr pPrevCrlContext,  // Not used set it to null
        ref uint pdwFlags         // Flag for the return for error information
        );
        #endregion

        #region CertSerializeCRLStoreElement
        //Export the CRL to the ".crl" file format
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertSerializeCRLStoreElement(
        IntPtr pCrlContext, //Pointer to the CRL context that is returned from CertGetCRLFromStore
        uint dwFlags,         //Set to zero
        [Out]IntPtr pbElement,
        ref uint pcbElement
        );
        #endregion

        #region CertCreateCRLContext
        //Create the certificate revoke list CRL context
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern CRL_CONTEXT CertCreateCRLContext(
            uint dwCertEncodingType,   //Indicate the type of the encryption algorithms set
            //pkcs_7_asn_encoding | x509_asn_encoding
            byte[] pbCrlEncoded,       //pointer to the encoded context data
            uint cbCrlEncoded          //size of the encoded context
        );
        #endregion

        #region CertFreeCRLContext
        // When the context is no longer needed, free CertFreeCRLContext which was allocated by 
        // CertCreateCRLContext and CertGetCRLFromStore
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCRLContext(
        IntPtr pCrlContext // Pointer to the CRL context to be freed
        );
        #endregion

        #region Constants
        private static UInt32 PKCS_7_ASN_ENCODING = 0x00010000;
        private static UInt32 X509_ASN_ENCODING = 0x00000001;
        private static UInt32 MY_ENCODING_TYPE = (PKCS_7_ASN_ENCODING | X509_ASN_ENCODING);
        public const Int32 CERT_QUERY_OBJECT_FILE = 0x00000001;
        public const Int32 CERT_QUERY_CONTENT_CRL = 3;
        public const Int32 CERT_QUERY_CONTENT_FLAG_CRL =
            (1 << CERT_QUERY_CONTENT_CRL);
        public const Int32 CERT_QUERY_FORMAT_BINARY = 1;
        public const Int32 CERT_QUERY_FORMAT_FLAG_BINARY =
            (1 << CERT_QUERY_FORMAT_BINARY);

        #endregion

        #region CryptQueryObject
        [DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool CryptQueryObject(
            int dwObjectType,
            IntPtr pvObject,
            int dwExpectedContentTypeFlags,
            int dwExpectedFormatTypeFlags,
            int dwFlags,
            IntPtr pdwMsgAndCertEncodingType,
            IntPtr pdwContentType,
            IntPtr pdwFormatType,
            IntPtr phCertStore,
            IntPtr phMsg,
            ref IntPtr ppvContext);
        #endregion

        //---------------------------------------------------------------------

        #region Member functions
        //Downloading CRL file from server
        public bool DownloadFile(string filename, string source, string destination)
        {

            Logger.LogWriter logger = new Logger.LogWriter();
            try
            {

                // An existing copy is deleted first because the new file is opened with
                // FileMode.CreateNew, which fails if the file is already there.
                if (System.IO.File.Exists(destination + filename))
                {
                    System.IO.File.Delete(destination + filename);
                }
                System.Net.WebRequest wr;
                System.Net.WebProxy wp = null;
                try
                {
                    ///first download the file
                    wr = System.Net.WebRequest.Create(source + filename);

                    ///Checking if there is a specif proxy needed
                    if (ConfigurationManager.AppSettings["proxy"] != "")
                    {
                        // The second argument bypasses the proxy for local addresses.
                        wp = new System.Net.WebProxy(ConfigurationManager.AppSettings["proxy"], true);
                        wr.Proxy = wp;
                    }

                    HttpWebResponse myResponse = (HttpWebResponse)wr.GetResponse();
                    Stream ReceiveStream = myResponse.GetResponseStream();
                    FileStream fileStream = new FileStream(destination + filename, FileMode.CreateNew);
                    // 10000 is only the starting buffer size; ReadFully doubles it until the whole
                    // stream is read.
                    byte[] read = ReadFully(ReceiveStream, 10000);
                    fileStream.Write(read, 0, read.Length);
                    fileStream.Flush();
                    fileStream.Close();

                    myResponse.Close();
                    ReceiveStream.Close();
                    logger.Info(String.Format("Success download of {0} from {1}", filename, source));
                }

                catch (System.Exception e)
                {
                    logger.Error(String.Format("Can't download {0} from {1}, error: {2}", filename, source, e));
                    return false;
                }


                return true;
            }

            catch (System.Exception e)
            {
                Exceptions ex = new Exceptions();
                ex.WriteException(filename + ": " + e.Message, DateTime.Now.ToString());
                logger.Error("Error Downloading CRL File " + filename + ": " + e.Message);
                return false;
            }

        }


        /// <summary>
        /// Reads until the end of the stream, growing the buffer as needed. A length below 1 falls
        /// back to 32768.
        /// </summary>
        public static byte[] ReadFully(Stream stream, int initialLength)
        {
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // With the buffer full, one probe byte tells whether the stream has ended. If it
                // has, the buffer is returned as it is, with no trailing bytes to trim.
                if (read == buffer.Length)
                {
                    int nextByte = stream.ReadByte();

                    if (nextByte == -1)
                    {
                        return buffer;
                    }


                    // For example, a 10000-byte buffer becomes 20000 bytes, and the probe byte is
                    // stored at index 10000.
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }

            // Trims to the bytes actually read; an empty stream gives a zero-length array.
            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }

        public byte[] GetBytesFromFile(string filename, string directoryPath)
        {
            Logger.LogWriter logger = new Logger.LogWriter();

            FileStream fs;
            //First ready the crl file
            try
            {
                fs = File.OpenRead(directoryPath + filename);
                byte[] fileBytes = new byte[fs.Length];
                // One Read call is trusted to fill the whole array, and files over int.MaxValue
                // bytes cannot be cast.
                fs.Read(fileBytes, 0, (int)fs.Length);
                fs.Close();
                //Close the file stream
                return fileBytes;
            }

            catch (System.Exception e)
            {
                Exceptions ex = new Exceptions();
                ex.WriteException(filename + ": " + e.Message, DateTime.Now.ToString());
                logger.Error("Failed to read the file " + filename + ": " + e.Message);
                // Callers get null, not an exception, when the file cannot be read.
                return null;
            }
        }
        //Getting the next update date of a CRL file, based on System.Runtime.InteropServices.FILETIME structure
        public DateTime GetNextUpdate(string filePath)
        {
            Logger.LogWriter logger = new Logger.LogWriter();
            DateTime next_update = new DateTime();
            long longdata = 0;
            long ldwLowData = 0;
            IntPtr ptr = IntPtr.Zero;
            // This expects a binary (DER) CRL file; its return value is not checked, so ptr stays
            // zero if the query fails, and reading it below throws into the catch.
            IntPtr path = Marshal.StringToHGlobalUni(filePath);
            CryptQueryObject(CERT_QUERY_OBJECT_FILE,
             path,
             CERT_QUERY_CONTENT_FLAG_CRL,
             CERT_QUERY_FORMAT_FLAG_BINARY,
             0,
             IntPtr.Zero,
             IntPtr.Zero,
             IntPtr.Zero,
             IntPtr.Zero,
             IntPtr.Zero,
              ref ptr);
            Marshal.FreeHGlobal(path);

            try
            {
                // The native CRL_CONTEXT is copied into a managed struct, and pCrlInfo then points at
                // the native CRL_INFO.
                CRLAccess.CRL_CONTEXT v_CRL_CONTEXT = (CRLAccess.CRL_CONTEXT)Marshal.PtrToStructure(ptr, typeof(CRLAccess.CRL_CONTEXT));
                CRLAccess.CRL_INFO v_CRL_INFO = (CRLAccess.CRL_INFO)Marshal.PtrToStructure(v_CRL_CONTEXT.pCrlInfo, typeof(CRLAccess.CRL_INFO));
                System.Runtime.InteropServices.FILETIME file_time = v_CRL_INFO.NextUpdate;
                // FILETIME is two 32-bit halves in 100 ns ticks since 1601 UTC. The low half is
                // cast to UInt32 so it is added as unsigned, e.g. high 1 and low 0xFFFFFFFF give
                // 0x1_FFFFFFFF.
                ldwLowData = file_time.dwLowDateTime;
                longdata = file_time.dwHighDateTime;
                longdata <<= 32;
                longdata += (UInt32)ldwLowData;
                // FromFileTime converts to local time.
                next_update = DateTime.FromFileTime(longdata);
                CertFreeCRLContext(ptr);
                return next_update;
            }

            catch (System.Exception e)
            {
                Exceptions ex = new Exceptions();
                logger.Error(String.Format("{0}, {1}", e.Message, DateTime.Now.ToString()));
                ex.WriteException(e.Message, DateTime.Now.ToString());
                logger.Error(e.Message);
                // On failure this returns default(DateTime), which is 1 January of year 1.
                return next_update;
            }

        }


        // Returns the days left until the CRL next update when within the warning time, otherwise 1000
        public int CheckDate(DateTime curDate, DateTime updateDate)
        {
            int warning_date = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["WarningTime"]);
            // Calendar months from the current date to the next update, counting the years too.
            int months = (updateDate.Year - curDate.Year) * 12 + updateDate.Month - curDate.Month;
            //First check if the current time is in the same month as the next Date
            if (months == 0)
            {
                // In the same month the plain day difference is used, e.g. the 5th to the 12th
                // gives 7.
                if (updateDate.Day - curDate.Day <= warning_date)
                    return (updateDate.Day - curDate.Day);
                else
                    return 1000;
            }
            else
            {
                // Only a gap of exactly one calendar month is measured in real days; the fraction
                // is dropped, e.g. 9.8 days gives 9.
                if (months == 1)
                {
                    TimeSpan date1 = updateDate - curDate;
                    if (date1.TotalDays <= warning_date)
                        return (Int32)date1.TotalDays;
                    else
                        return 1000;
                }
                else if (months < 0)
                    return (Int32)(updateDate.Subtract(curDate)).TotalDays;
                else
                    return 1000;
            }
        }
        #endregion
    }
}
