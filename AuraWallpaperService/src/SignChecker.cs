/*
 * Decides whether a signed file is acceptable. The signer certificate is loaded from the file, its
 * chain is built with revocation and time checks relaxed, AuthenticodeTools.IsTrusted judges the
 * file itself, and the certificate's simple name must match an allowed name. IsSignLegal is the
 * entry point and calls certVerify before comparing names, and it logs every failure and turns it
 * into false. WINTRUST_FILE_INFO is a sequential, Unicode interop layout of the Win32 structure of
 * that name, and it owns an unmanaged GUID buffer until it is disposed.
 */
using CommonFunctions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;


namespace AuraWallpaperService
{
    public class CertificatesHelper
    {
        /// <summary>
        /// Returns true only when the file's signature verifies and the signer CN is legalCN,
        /// given as a string or a List&lt;string&gt;. Every failure, including exceptions, returns
        /// false.
        /// </summary>
        public static bool IsSignLegal(string filePath, object legalCN)
        {
            // Check signatures，數位簽章的CN部分可能是個List
            Logger.Info("[IsSignLegal] Start verified file : {0}", filePath);

            try
            {
                // Reads the signer certificate embedded in the file; an unsigned or unreadable
                // file throws here, and the catch below returns false.
                X509Certificate2 x509Cert = new X509Certificate2(filePath);

                if (certVerify(x509Cert, filePath))
                {

                    // SimpleName yields the subject CN when there is one, otherwise another
                    // subject field, so the comparisons below work on that text.
                    string certCN = x509Cert.GetNameInfo(X509NameType.SimpleName, false);

                    // Check if CN of cert is right
                    if (legalCN.GetType() == typeof(string))
                    {
                        string legalString = (string)legalCN;

                        string Lower_certCN = certCN.ToLower();
                        string Lower_legalString = legalString.ToLower();

                        // Case-insensitive test: the certificate CN must be the allowed name itself,
                        // not a longer name that contains it.
                        if (!certCN.Equals(legalString, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Error("[IsSignLegal] Error : Check CN fail. certCN : {0}, legalCN : {1}", certCN, legalString);
                            return false;
                        }
                    }
                    else if (legalCN.GetType() == typeof(List<string>))
                    {
                        List<string> legalList = (List<string>)legalCN;

                        bool pass = false;

                        // The loop keeps going after a match, and one match is enough; an empty
                        // list leaves pass false, so the file is rejected.
                        foreach (var cn in legalList)
                        {
                            if (certCN.Equals(cn, StringComparison.OrdinalIgnoreCase))
                            {
                                pass = true;
                            }

                        }

                        if (!pass)
                        {
                            Logger.Error("[IsSignLegal] Error : Check CN fail. certCN : {0}, legalCN type : {1}", certCN, legalCN.GetType().ToString());
                            foreach (var cn in legalList)
                            {
                                // IndexOf returns the first position, so a name listed twice logs
                                // the same index both times.
                                Logger.Error("[IsSignLegal] Error : Check CN fail. certCN : {0}, legalCN ({1}) : {2}", certCN, legalList.IndexOf(cn).ToString(), cn);
                            }

                            return false;
                        }
                    }
                    else
                    {
                        Logger.Error("[IsSignLegal] Error : Type of legalCN is not valid. certCN type : {0}", legalCN.GetType().ToString());
                        return false;
                    }
                }
                else
                {
                    // Reached when certVerify returns false, including when it caught its own
                    // exception.
                    Logger.Error("[IsSignLegal] Error : (X509Certificate2) Verify the cert fail. " + filePath);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[IsSignLegal] Error : " + ex.ToString());
                return false;
            }

            Logger.Info("[IsSignLegal] File verified OK : {0}", filePath);
            return true;
        }

        private static bool certVerify(X509Certificate2 x509Certificate2, string filePath)
        {
            try
            {
                using (X509Chain chain = new X509Chain())
                {
                    // Revocation lists are not consulted, and expired or not-yet-valid
                    // certificates in the chain do not make Build fail, so a file signed with a
                    // since-expired certificate can still pass.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid; // IgnoreNotTimeValid

                    // Whichever way Build goes, the method's result ends up equal to IsTrusted's
                    // answer: when Build is true it returns IsTrusted directly, and when Build is
                    // false it still returns true if IsTrusted agrees. The chain outcome only
                    // decides which logging runs.
                    bool valid = chain.Build(x509Certificate2);
                    if (valid)
                    {
                        // The chain only covers the embedded certificate; the file content is checked by WinVerifyTrust
                        if (AuthenticodeTools.IsTrusted(filePath))
                        {
                            return true;
                        }

                        Logger.Error("[certVerify] Verify with WinVerifyTrust fail. ({0})", filePath);
                        return false;
                    }

                    // Always true here, since the valid branch returned above.
                    if (!valid)
                    {
                        // 新舊憑證驗證
                        if (AuthenticodeTools.IsTrusted(filePath))
                        {
                            Logger.Info("[certVerify] Verify with WinVerifyTrust sucess. ({0})", filePath);
                            return true;
                        }
                        else
                        {
                            Logger.Info("[certVerify] Verify with WinVerifyTrust fail. ({0})", filePath);
                        }

                        foreach (X509ChainElement chainElement in chain.ChainElements)
                        {
                            Logger.Error("[certVerify] Element issuer name: {0}", chainElement.Certificate.Issuer);
                            Logger.Error("[certVerify] Element certificate valid until: {0}", chainElement.Certificate.NotAfter);
                            Logger.Error("[certVerify] Element certificate is valid: {0}", chainElement.Certificate.Verify());
                            Logger.Error("[certVerify] Element error status length: {0}", chainElement.ChainElementStatus.Length);
                            Logger.Error("[certVerify] Element information: {0}", chainElement.Information);
                            Logger.Error("[certVerify] Number of element extensions: {0} {1}", chainElement.Certificate.Extensions.Count, Environment.NewLine);

                            // Per-element status details are logged only when the chain as a whole
                            // reports more than one status entry; with exactly one, only the
                            // element summaries appear.
                            if (chain.ChainStatus.Length > 1)
                            {
                                for (int index = 0; index < chainElement.ChainElementStatus.Length; index++)
                                {
                                    Logger.Error("[certVerify] ChainElementStatus Status : " + chainElement.ChainElementStatus[index].Status.ToString());
                                    Logger.Error("[certVerify] ChainElementStatus StatusInformation : " + chainElement.ChainElementStatus[index].StatusInformation);
                                }
                            }
                        }
                    }

                    // valid is false at this point.
                    return valid;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[certVerify] Error : " + ex.ToString());
                return false;
            }
        }
    }

    /// <summary>
    /// Encapsulates the file to be verified by Authenticode
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        /// <summary>
        /// Set by the constructor to the marshaled size of this struct: 16 bytes in a 32-bit
        /// process and 32 in a 64-bit one, where four padding bytes follow this field.
        /// </summary>
        public uint cbStruct;
        /// <summary>
        /// With CharSet.Unicode this marshals as a pointer to a UTF-16 string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        /// <summary>
        /// Public constructor 
        /// </summary>
        /// <param name="fileName">The file name for check</param>
        /// <param name="subject">Subject GUID</param>
        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            // Guid.Empty means no known subject: nothing is allocated and the pointer stays zero,
            // which Dispose then skips.
            if (subject != Guid.Empty)
            {
                // Copies the 16-byte GUID into unmanaged memory that this struct owns until
                // Dispose frees it.
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }

            hFile = IntPtr.Zero;
        }

        /// <summary>
        /// Used to release unmanaged memory
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                // A Guid holds no references, so DestroyStructure has nothing to release and
                // FreeHGlobal does the actual freeing.
                Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(this.pgKnownSubject);
            }
        }
    }
}
