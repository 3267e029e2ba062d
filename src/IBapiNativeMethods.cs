/*
 * Defines the COM contract of the wrapper for late-bound clients only, who call each member by its
 * fixed DispId. The members are grouped as MIME and logging helpers, then connection and
 * messaging, then security operations, then Close and the file chores. BapiNativeMethods
 * implements this interface and exposes no class interface, so only members declared here can be
 * called from COM.
 */
using System;
using System.Runtime.InteropServices;

namespace BapiWrapper
{
    /// <summary>
    /// With InterfaceIsIDispatch, calls go through IDispatch::Invoke rather than a vtable. Member
    /// order does not matter to clients, but the DispIds and the interface Guid do. Changing an
    /// existing DispId makes clients that cached it call a different member.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
    Guid("4129C122-0BFE-4c10-B62C-9AA7D47BB0C8")]
    public interface IBapiNativeMethods
    {
        #region Mime Functions

        /// <summary>
        /// Open a Mime log file with filename
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        [DispId(1)]
        bool OpenLogFile(string fileName);

        /// <summary>
        /// Close current Mime log file
        /// </summary>
        /// <returns></returns>
        [DispId(2)]
        bool CloseLogFile();

        /// <summary>
        /// Return a nagative integer of your API function fail.
        /// Return BAPI_OK if no error.
        /// </summary>
        /// <returns>Int32</returns>
        [DispId(3)]
        Int32 GetLastErrorCode();

        /// <summary>
        /// Return up to bytes of the last BAPI message of the most recently
        /// failed BAPI function.
        /// </summary>
        /// <param name="maxSize"></param>
        /// <returns>string</returns>
        [DispId(4)]
        string GetLastErrorMessage(Int32 maxSize);
        /// <summary>
        /// The ref parameters let the integer and the name attribute written by the implementation
        /// travel back to the caller through the dispatch call.
        /// </summary>
        [DispId(5)]
        bool GetMimeType(string fileName, ref Int32 mimeType, ref string fileNameAttrib);
        /// <summary>
        /// errorClass and errorType come back to the caller through ref, read from the first eight
        /// bytes of the native error block; errorText and subject come back the same way.
        /// </summary>
        [DispId(6)]
        bool ReadMimeErrorInfo(ref Int32 errorClass, ref Int32 errorType, ref string errorText,
                                ref string subject, string fileName);
        [DispId(7)]
        bool AddMimeheader(string bodyFileName, string fileName, Int32 mimeType,
                                  string fileNameAttrib);
        [DispId(8)]
        bool RemoveMimeheader(string fileName, string bodyFileName);

        #endregion
        #region Connection Functions

        /// <summary>
        /// DispIds 9 to 14 are the connection and messaging calls. Each maps to one native function
        /// with the same argument order.
        /// </summary>
        [DispId(9)]
        bool Connect(string connectName, Int32 protocol, string location, Int32 timeout,
                     string userName, string password);
        [DispId(10)]
        bool DeleteMessage(string connectName, Int32 messageId);
        [DispId(11)]
        bool Disconnect(string connectName);
        [DispId(12)]
        bool ReceiveList(string connectName, string listFileName);
        /// <summary>
        /// Over IDispatch, the two flags arrive as COM VARIANT_BOOL values converted to .NET bool
        /// before the native call.
        /// </summary>
        [DispId(13)]
        bool ReceiveMessage(string connectName, Int32 messageId, string listFileName,
                            bool deleteMessage, string outDir, bool extractAttachments);
        [DispId(14)]
        bool SendMessage(string connectName, string attachment, string recipient,
                         string from, string subject, string mhiFileName);
            #endregion
        #region Security Functions

        [DispId(15)]
        bool CheckUserCertificate(string keySetName, string cacertFileName, string password,
                                  string crlFileName);
        [DispId(16)]
        bool CompressDocument(string document, Int32 compId, string compressedDoc,
                              string fileNameAttrib);
        [DispId(17)]
        bool ConnectLdap(string connectName, Int32 protocol, string location, string userName,
                         string password);
        [DispId(18)]
        bool DecryptDocument(string keyFileName, string password, string encryptedDoc, string document);
        [DispId(19)]
        bool DisconnectLdap(string connectName);
        [DispId(20)]
        bool EncryptDocument(string keySetName, string document, Int32 algoid,
                             string encryptedDoc, string fileNameAttrib);
        [DispId(21)]
        bool GenerateCertificateRequest(string keyFileName, string password, string requestFileName,
                                        string certInfoStr, Int32 keyUsage);
        [DispId(22)]
        bool GenerateSecurityUser(string keyFileName, string password, Int32 algoid,
                                  Int32 keyLength);
        [DispId(23)]
        bool GetCAcertificate(string connectName, string certName, string password, string certFileName,
                              Int32 mode);
        [DispId(24)]
        bool GetUserCertificate(string connectName, string certName, string certFileName, Int32 mode);
        [DispId(25)]
        bool ImportCertificate(string keyFileName, string password, string certFileName);
        [DispId(26)]
        bool ShowSecurityUser(string keySetName, string infoFileName, string password);
        [DispId(27)]
        bool SignDocument(string keyFileName, string password, string document, string signedDoc,
                          string fileNameAttrib);
        [DispId(28)]
        bool SignDocumentWithPin(string custIdType, string custId, string pinProvider, string pinType,
                                string pin, Int32 pinMethod, string keySetName, string document,
                                string signedDoc, string fileNameAttrib);
        [DispId(29)]
        bool UncompressDocument(string compressedDoc, string document);
        [DispId(30)]
        bool VerifySignature(string signedDoc, string certFileName, string document);

        #endregion
        /// <summary>
        /// Close is the only disposal entry point on this interface. It follows the security block
        /// at DispId 31.
        /// </summary>
        [DispId( 31 )]
        void Close();

        /// <summary>
        /// DispIds 32 to 36 are carried out with System.IO rather than the native library, so
        /// GetLastErrorCode says nothing about their results.
        /// </summary>
        [DispId(32)]
        bool DeleteFile(string fileName);

        [DispId(33)]
        bool FileExists(string fileName);

        [DispId(34)]
        bool DeleteFileFolder(string fileName);

        [DispId(35)]
        string GetParentFolder(string fileName);

        [DispId(36)]
        bool CopyFile(string fromFileName, string toFileName);

    }
}
