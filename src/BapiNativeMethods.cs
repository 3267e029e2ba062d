/*
 * Exposes a native messaging and security library to COM clients through one class. Each library
 * entry point has a private P/Invoke declaration, and a public method forwards its arguments
 * unchanged and turns the returned status into a bool that is true only for BAPI_OK. After a
 * false, callers ask GetLastErrorCode or GetLastErrorMessage for details. A few methods copy
 * results out of unmanaged buffers they allocate and free themselves. The file helpers use
 * System.IO and mostly turn exceptions into false. Native state is process-wide, and a static flag
 * makes each construction after the first end it before initializing again.
 */
using System;
using System.Runtime.InteropServices;

namespace BapiWrapper
{
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients can call only
    /// the members of IBapiNativeMethods. Late-bound clients create the object by its ProgId, and
    /// the Guid is its class identifier. Changing either means registered clients no longer find
    /// the class.
    /// </summary>
    [ComVisible(true), Guid("DAAC343A-DC7E-4890-A495-D44888DDC77F"),
    ClassInterface(ClassInterfaceType.None),
    ProgId("BAPIWrapper.BapiNativeMethods")]
    public class BapiNativeMethods : IBapiNativeMethods, IDisposable
    {
        /// <summary>
        /// Status every native call returns on success. BapiStatusOk compares with it alone, so any
        /// other value, positive or negative, counts as failure.
        /// </summary>
        const Int32 BAPI_OK = 0;
        // Maximum characters for one line, used to read certificate request
        const Int32 BAPI_MAX_LINE = 1024;
        // Maximum characters of the name of file
        const Int32 BAPI_MAX_PATH = 260;
        // Maximum bytes of error
        const Int32 MaxLenErrorText = 1024 + 1;
        /// <summary>
        /// Size of the subject field in the MIME error block: 260 characters plus the terminating
        /// null, so 261 bytes. Together with MaxLenErrorText it fixes the offsets ReadMimeErrorInfo
        /// reads.
        /// </summary>
        const Int32 MaxLenSubject = 260 + 1;

        /// <summary>
        /// Static, so every instance in the process shares it. It lets the constructor tell the
        /// first initialization of the native library from later ones.
        /// </summary>
        static bool isFirstCall = true;
        /// <summary>
        /// Set by Dispose(bool). None of the public methods check it.
        /// </summary>
        private bool disposed;

        #region DllImports

        /// <summary>
        /// Every import uses the same marshaling. Strings are converted to the system ANSI code
        /// page. With BestFitMapping off and ThrowOnUnmappableChar on, a character with no exact
        /// ANSI equivalent raises an exception at the call instead of being silently replaced. Each
        /// function returns an int status, where BAPI_OK means success.
        /// </summary>
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiInit();

        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiEnd();

        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiOpenLogFile(string fileName);

        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiCloseLogFile();

        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiGetLastErrorCode();
        /// <summary>
        /// Receives a buffer owned by the caller and its size in bytes. GetLastErrorMessage
        /// allocates exactly maxSize bytes for it and reads it back as null-terminated ANSI text.
        /// </summary>
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiGetLastErrorMessage(IntPtr ptr, Int32 maxSize);
        /// <summary>
        /// Writes through two pointers owned by the caller: a 4-byte integer for the MIME type, and
        /// a character buffer that GetMimeType sizes to BAPI_MAX_PATH bytes.
        /// </summary>
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiGetMIMEtype(string FileName, IntPtr MIMEtype,
                                                  IntPtr fileNameAttrib);

        /// <summary>
        /// Fills one block owned by the caller, laid out as two 4-byte integers followed by two
        /// fixed-size character fields. ReadMimeErrorInfo allocates that block and decodes it by
        /// offset.
        /// </summary>
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiReadMIMEerrorInfo(IntPtr MimeError, string FileName);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiAddMIMEheader(string bodyFilename, string FileName,
                                                    Int32 MIMEtype,
                                                    string fileNameAttrib);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiRemoveMIMEheader(string FileName, string bodyFilename);

        #region Connection and security functions

        /// <summary>
        /// Takes connectName first, as the message, list and disconnect imports do. The wrapper
        /// passes it through as given.
        /// </summary>
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiConnect(string connectName, Int32 protocol,
                                              string location, Int32 timeout,
                                              string userName, string password);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiDeleteMessage(string connectName, Int32 messageID);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiDisconnect(string connectName);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiReceiveList(string connectName, string listFilename);
        /// <summary>
        /// The two bool flags are marshaled as 4-byte Win32 BOOL values (zero or nonzero), not
        /// single bytes.
        /// </summary>
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiReceiveMessage(string connectName, Int32 messageID,
                                                     string listFilename,
                                                     [MarshalAs(UnmanagedType.Bool)]bool deleteMessage,
                                                     string outDir,
                                                     [MarshalAs(UnmanagedType.Bool)]bool extractAttachments);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiSendMessage(string connectName, string attachment,
                                                  string recipient, string from,
                                                  string Subject,
                                                  string mhiFilename);

        #endregion
        #region BAPI Security functions

        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiCheckUserCertificate(string keysetName,
                                                           string caCertFilename,
                                                           string password,
                                                           string crlFilename);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiCompressDocument(string document, Int32 compID,
                                                      string compressedDoc,
                                                      string fileNameAttrib);
        /// <summary>
        /// Unlike bapiConnect, this import takes no timeout argument.
        /// </summary>
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiConnectLDAP(string connectName, Int32 protocol,
                                                  string location,
                                                  string userName, string password);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiDecryptDocument(string keyFilename, string password,
                                                      string encryptedDoc,
                                                      string document);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiDisconnectLDAP(string connectName);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiEncryptDocument(string keysetName,
                                                      string document,
                                                      Int32 algoId,
                                                      string encryptedDoc,
                                                      string fileNameAttrib);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiGenerateCertificateRequest(string keyFilename,
                                                                 string password,
                                                                 string requestFilename,
                                                                 string certInfoStr, Int32 keyUsage);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiGenerateSecurityUser(string keyFilename, string password,
                                                           Int32 algoId, Int32 keyLength);
        /// <summary>
        /// Differs from bapiGetUserCertificate only by the extra password argument.
        /// </summary>
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiGetCAcertificate(string connectName, string certName,
                                                      string password, string certFilename, Int32 mode);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiGetUserCertificate(string connectName, string certName,
                                                        string certFilename, Int32 mode);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiImportCertificate(string keyFilename, string password,
                                                       string certFilename);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiShowSecurityUser(string keysetName,
                                                       string infoFilename,
                                                       string password);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                   BestFitMapping = false,
                   ThrowOnUnmappableChar = true)]
        private static extern int bapiSignDocument(string keyFilename,
                                                   string password,
                                                   string document,
                                                   string signedDoc,
                                                   string fileNameAttrib);
        /// <summary>
        /// Takes ten arguments, which SignDocumentWithPin passes through in declaration order.
        /// pinMethod is the only integer; all the others are ANSI strings.
        /// </summary>
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiSignDocumentWithPin(string custIdType, string custId,
                                                          string pinProvider,
                                                          string pinType, string pin,
                                                          Int32 pinMethod, string keysetName,
                                                          string document,
                                                          string signedDoc,
                                                          string fileNameAttrib);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiUncompressDocument(string compressedDoc,
                                                        string document);
        [DllImport("bapi.dll", CharSet = CharSet.Ansi,
                    BestFitMapping = false,
                    ThrowOnUnmappableChar = true)]
        private static extern int bapiVerifySignature(string signedDoc,
                                                       string certFilename,
                                                       string document);

        #endregion

        #endregion

        #region BAPI API

        /// <summary>
        /// Constructor
        /// </summary>
        public BapiNativeMethods()
        {
            // Every construction after the first in the process calls bapiEnd before bapiInit. All
            // instances therefore drive the same process-wide native state, and a new instance
            // restarts it.
            if (!isFirstCall)
            {
                bapiEnd();
            }
            else
            {
                // On the first construction there is no earlier session to end, so only the shared
                // flag changes.
                isFirstCall = false;
            }

            // Runs for every instance after the optional bapiEnd, so bapiInit has been called
            // whenever a constructor returns.
            bapiInit();
        }

        /// <summary>
        /// Dispose pattern. It routes to Dispose(true), which only marks the instance. COM clients
        /// reach it through Close.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Close BapiWrapper
        /// </summary>
        public void Close()
        {
            // Close is how COM clients dispose the object (DispId 31), because IBapiNativeMethods
            // does not include Dispose.
            Dispose();
        }

        /// <summary>
        /// Delete the specified file
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>Status of the execution</returns>
        public bool DeleteFile(string fileName)
        {
            // File.Delete does not throw when the file is absent, so that case returns true. A
            // missing directory, a read-only or locked file, a malformed path or denied access
            // throws, and the catch turns that into false.
            try
            {
                System.IO.File.Delete(fileName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check the availability of the file with the filename
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>true - if file name exist, otherwise, false.</returns>
        public bool FileExists(string fileName)
        {
            // File.Exists returns false rather than throwing for null, empty or malformed paths,
            // for directories and when access is denied. A false result therefore does not prove
            // the file is absent.
            if (System.IO.File.Exists(fileName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Delete the specified file folder
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>Status for the execution</returns>
        public bool DeleteFileFolder(string fileName)
        {
            // The FileInfo constructor runs outside the try, so a null, empty or malformed path
            // throws to the caller instead of returning false.
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
            // Works on the folder that contains fileName, not on the file itself. For
            // C:\out\job1\a.xml it removes C:\out\job1 with everything in it. The file need not
            // exist. A path with no parent folder gives a null DirectoryName, for which
            // Directory.Exists returns false.
            if (System.IO.Directory.Exists(fileInfo.DirectoryName))
            {
                try
                {
                    // The recursive flag deletes all files and subfolders. A file in use or denied
                    // access aborts with an exception, which yields false, and anything deleted
                    // before the failure stays deleted.
                    System.IO.Directory.Delete(fileInfo.DirectoryName, true);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Get the parentFolder of the specified file
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>the parentFolder of the fileName if file exist. Otherwise, returns Empty (string)</returns>
        public string GetParentFolder(string fileName)
        {
            // Unlike DeleteFileFolder, this returns the folder only when the file itself exists.
            // An existing C:\out\a.xml gives C:\out, while a missing one gives an empty string. A
            // null or empty path still throws from the FileInfo constructor.
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
            if (fileInfo.Exists)
                return fileInfo.DirectoryName;

            return string.Empty;
        }

        /// <summary>
        /// Copy files
        /// </summary>
        /// <param name="fromFileName"></param>
        /// <param name="toFileName"></param>
        /// <returns>Status of the execution</returns>
        public bool CopyFile(string fromFileName, string toFileName)
        {

            try
            {
                // Overwrite is true, so an existing target is replaced. A missing source, a
                // missing target folder, or a locked or read-only target throws, and the catch
                // turns that into false.
                System.IO.File.Copy(fromFileName, toFileName, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Open a log file with filename in fileName
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool OpenLogFile(string fileName)
        {
            // Forwards to the library and reports true only when it returns BAPI_OK. The log-file
            // and most service and security methods below follow the same shape.
            return BapiStatusOk(bapiOpenLogFile(fileName));
        }

        /// <summary>
        /// Close current log file
        /// </summary>
        /// <returns></returns>
        public bool CloseLogFile()
        {
            return BapiStatusOk(bapiCloseLogFile());
        }

        /// <summary>
        /// Return a nagative integer of your API function fail.
        /// Return BAPI_OK if no error.
        /// </summary>
        /// <returns>Int32</returns>
        public Int32 GetLastErrorCode()
        {
            // Returns the raw library code without mapping it to bool, so a caller can tell
            // failures apart after any native-backed method here returned false.
            return bapiGetLastErrorCode();
        }

        /// <summary>
        /// Return up to bytes of the last BAPI message of the most recently
        /// failed BAPI function.
        /// </summary>
        /// <param name="maxSize"></param>
        /// <returns>string</returns>
        public string GetLastErrorMessage(Int32 maxSize)
        {
            // Allocates exactly maxSize bytes of unmanaged memory and passes the same size to the
            // library, so the caller's choice bounds the message. The finally block frees the
            // buffer even if reading it throws.
            IntPtr ptr = Marshal.AllocHGlobal(maxSize);
            try
            {
                bapiGetLastErrorMessage(ptr, maxSize);
                // Reads up to the first null byte as ANSI text. A 30-character message in a
                // 1025-byte buffer yields a 30-character string.
                return Marshal.PtrToStringAnsi(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Try to determine the MIME type of the file named FileName.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="mimeType"></param>
        /// <param name="fileNameAttrib"></param>
        /// <returns></returns>
        public bool GetMimeType(string fileName, ref Int32 mimeType, ref string fileNameAttrib)
        {
            // Allocates two unmanaged out-buffers: 4 bytes for the integer type and BAPI_MAX_PATH
            // (260) bytes for the name text. The finally block frees both whatever happens.
            IntPtr ptrMimeType = Marshal.AllocHGlobal(sizeof(Int32));
            IntPtr ptrFileNameAttrib = Marshal.AllocHGlobal(BAPI_MAX_PATH);
            try
            {
                bool status = BapiStatusOk(bapiGetMIMEtype(fileName, ptrMimeType,
                                                            ptrFileNameAttrib));
                // mimeType is assigned from the buffer on every call, success or not. Only the
                // returned bool says whether the library reported success.
                mimeType = Marshal.ReadInt32(ptrMimeType);
                fileNameAttrib = Marshal.PtrToStringAnsi(ptrFileNameAttrib);
                return status;
            }
            finally
            {
                Marshal.FreeHGlobal(ptrMimeType);
                Marshal.FreeHGlobal(ptrFileNameAttrib);
            }
        }
        /// <summary>
        /// Read MIME error information from a file
        /// </summary>
        /// <param name="errorClass"></param>
        /// <param name="errorType"></param>
        /// <param name="errorText"></param>
        /// <param name="subject"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool ReadMimeErrorInfo(ref Int32 errorClass, ref Int32 errorType,
                                      ref string errorText, ref string subject,
                                      string fileName)
        {
            // Memory alocation for a data block
            // 4 bytes (int) + 4 bytes (int) + 1024 bytes (char) + 1 (terminator "\0") +
            // 260 bytes (char) + 1 (terminator "\0")
            IntPtr ptr = Marshal.AllocHGlobal(4 + 4 + MaxLenErrorText + MaxLenSubject);
            try
            {
                // The block is 4 + 4 + 1025 + 261 = 1294 bytes. The library fills it in place, and
                // its layout fixes every offset read below.
                bool status = BapiStatusOk(bapiReadMIMEerrorInfo(ptr, fileName));

                // Read integer error class - 4 bytes
                errorClass = Marshal.ReadInt32( ptr, 0 );

                // Read integer error type - 4 bytes
                errorType = Marshal.ReadInt32(ptr, 4);

                // Read string errore text 1024 bytes and 1 terminal string "\0"
                IntPtr ptre = new IntPtr((long)ptr + 8);
                // The error text starts at offset 8, after the two integers. PtrToStringAnsi stops
                // at the first null inside the 1025-byte field.
                errorText = Marshal.PtrToStringAnsi(ptre);

                // Read string subject of your api function fail.
                ptre = new IntPtr((long)ptr + 8 + MaxLenErrorText);
                // The subject begins right after the whole error-text field, at 8 + 1025 = 1033
                // bytes, however short the error text actually is.
                subject = Marshal.PtrToStringAnsi(ptre);

                // Both integers are read from the block even when status is false. The returned
                // bool alone says whether the library reported success.
                return status;
            }
            finally
            {
                // Frees the single block in every case, including when a read above throws.
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Add Mime header
        /// </summary>
        /// <param name="bodyFileName"></param>
        /// <param name="fileName"></param>
        /// <param name="mimeType"></param>
        /// <param name="fileNameAttrib"></param>
        /// <returns></returns>
        public bool AddMimeheader(string bodyFileName, string fileName, Int32 mimeType,
                                  string fileNameAttrib)
        {
            // The argument order puts the body file first here but second in RemoveMimeheader.
            // mimeType is passed as a plain integer.
            return BapiStatusOk(bapiAddMIMEheader(bodyFileName, fileName, mimeType,
                                                  fileNameAttrib));
        }

        /// <summary>
        /// Remove Mime header in binary document
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="bodyFileName"></param>
        /// <returns></returns>
        public bool RemoveMimeheader(string fileName, string bodyFileName)
        {
            return BapiStatusOk(bapiRemoveMIMEheader(fileName, bodyFileName));
        }

        #region BAPI Services
        /// <summary>
        /// Connect with a server
        /// </summary>
        /// <param name="connectName"></param>
        /// <param name="protocol"></param>
        /// <param name="location"></param>
        /// <param name="timeout"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool Connect(string connectName, Int32 protocol, string location,
                            Int32 timeout, string userName, string password)
        {
            // timeout is passed through as given, with no unit conversion. Only the library status
            // decides the result.
            return BapiStatusOk(bapiConnect(connectName, protocol, location, timeout,
                                            userName, password));
        }

        public bool DeleteMessage(string connectName, Int32 messageId)
        {
            return BapiStatusOk(bapiDeleteMessage(connectName, messageId));
        }

        /// <summary>
        /// Disconnect from a server
        /// </summary>
        /// <param name="connectName"></param>
        /// <returns></returns>
        public bool Disconnect(string connectName)
        {
            return BapiStatusOk(bapiDisconnect(connectName));
        }

        public bool ReceiveList(string connectName, string listFileName)
        {
            return BapiStatusOk(bapiReceiveList(connectName, listFileName));
        }

        /// <summary>
        /// deleteMessage and extractAttachments travel to the library as Win32 BOOL values. What
        /// they do is up to the library, not this wrapper.
        /// </summary>
        public bool ReceiveMessage(string connectName, Int32 messageId, string listFileName,
                                   bool deleteMessage, string outDir, bool extractAttachments)
        {
            return BapiStatusOk(bapiReceiveMessage(connectName, messageId, listFileName,
                                                   deleteMessage, outDir, extractAttachments));
        }

        public bool SendMessage(string connectName, string attachment,
                                string recipient, string from, string subject,
                                string mhiFileName)
        {
            return BapiStatusOk(bapiSendMessage(connectName, attachment,
                                                recipient, from,
                                                subject, mhiFileName));

        }
        #endregion

        #region Security Functions
        public bool CheckUserCertificate(string keySetName, string cacertFileName,
                                         string password, string crlFileName)
        {
            // Each security method forwards every argument in the same order and reports only
            // whether the status equals BAPI_OK. Details of a failure come from GetLastErrorCode
            // or GetLastErrorMessage.
            return BapiStatusOk(bapiCheckUserCertificate(keySetName, cacertFileName,
                                                        password, crlFileName));
        }

        public bool CompressDocument(string document, Int32 compId,
                                     string compressedDoc, string fileNameAttrib)
        {
            return BapiStatusOk(bapiCompressDocument(document, compId,
                                                     compressedDoc, fileNameAttrib));
        }

        public bool ConnectLdap(string connectName, Int32 protocol, string location,
                                string userName, string password)
        {
            // Opens a directory-server connection without the timeout argument that Connect takes.
            return BapiStatusOk(bapiConnectLDAP(connectName, protocol, location,
                                                userName, password));
        }

        public bool DecryptDocument(string keyFileName, string password,
                                    string encryptedDoc, string document)
        {
            return BapiStatusOk(bapiDecryptDocument(keyFileName, password,
                                                    encryptedDoc, document));
        }

        public bool DisconnectLdap(string connectName)
        {
            return BapiStatusOk(bapiDisconnectLDAP(connectName));
        }

        public bool EncryptDocument(string keySetName, string document, Int32 algoid,
                                    string encryptedDoc, string fileNameAttrib)
        {
            return BapiStatusOk(bapiEncryptDocument(keySetName, document, algoid,
                                                    encryptedDoc, fileNameAttrib));
        }

        public bool GenerateCertificateRequest(string keyFileName, string password,
                                               string requestFileName, string certInfoStr, Int32 keyUsage)
        {
            // keyUsage is passed as a raw integer, and this wrapper defines no values for it.
            return BapiStatusOk(bapiGenerateCertificateRequest(keyFileName, password,
                                                               requestFileName, certInfoStr, keyUsage));
        }

        public bool GenerateSecurityUser(string keyFileName, string password, Int32 algoid,
                                         Int32 keyLength)
        {
            // algoid and keyLength reach the library as given, and this wrapper checks no range
            // for them.
            return BapiStatusOk(bapiGenerateSecurityUser(keyFileName, password, algoid,
                                                        keyLength));
        }

        public bool GetCAcertificate(string connectName, string certName, string password,
                                     string certFileName, Int32 mode)
        {
            return BapiStatusOk(bapiGetCAcertificate(connectName, certName,
                                                    password, certFileName, mode));
        }

        public bool GetUserCertificate(string connectName, string certName,
                                       string certFileName, Int32 mode)
        {
            return BapiStatusOk(bapiGetUserCertificate(connectName, certName,
                                                      certFileName, mode));
        }

        public bool ImportCertificate(string keyFileName, string password, string certFileName)
        {
            return BapiStatusOk(bapiImportCertificate(keyFileName, password, certFileName));
        }

        public bool ShowSecurityUser(string keySetName, string infoFileName, string password)
        {
            return BapiStatusOk(bapiShowSecurityUser(keySetName, infoFileName, password));
        }

        public bool SignDocument(string keyFileName, string password, string document,
                                 string signedDoc, string fileNameAttrib)
        {
            return BapiStatusOk(bapiSignDocument(keyFileName, password, document,
                                                 signedDoc, fileNameAttrib));
        }

        public bool SignDocumentWithPin(string custIdType, string custId, string pinProvider,
                                        string pinType, string pin, Int32 pinMethod,
                                        string keySetName, string document, string signedDoc,
                                        string fileNameAttrib)
        {
            // Passes all ten arguments in declaration order. pinMethod is the only integer.
            return BapiStatusOk(bapiSignDocumentWithPin(custIdType, custId, pinProvider,
                                                       pinType, pin, pinMethod,
                                                       keySetName, document,
                                                       signedDoc, fileNameAttrib));
        }

        public bool UncompressDocument(string compressedDoc, string document)
        {
            return BapiStatusOk(bapiUncompressDocument(compressedDoc, document));
        }

        public bool VerifySignature(string signedDoc, string certFileName, string document)
        {
            return BapiStatusOk(bapiVerifySignature(signedDoc, certFileName, document));

        }

        #endregion
        #endregion

        /// <summary>
        /// Return if execute is ok depending
        /// what do we send as a status value
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private static bool BapiStatusOk(Int32 status)
        {
            // Equality with BAPI_OK (zero) is the only success test: 0 gives true, while -1 and 1
            // both give false.
            return status.Equals(BAPI_OK);
        }

        private void Dispose(bool disposing)
        {
            // Only records that disposal happened. A second call finds the flag already set and
            // changes nothing.
            if( !disposed )
            {
                disposed = true;
            }
        }

    }
}
