/*
 * Holds the sign-in token, the remembered-PC key and a trimmed copy of the login profile, and
 * stores them encrypted with Windows DPAPI for the current user. FromLogin builds an instance from
 * a login response. Save validates it and writes it through a temporary file. Read decrypts,
 * deserializes and re-validates the file, returning null for anything missing, oversized,
 * unreadable or invalid, and Valid is the shared check used in both directions.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ValreDex.Utils
{
    // Session data kept in DPAPI-protected per-user Windows profile storage.
    internal sealed class DesktopSession
    {
        /// <summary>
        /// Per-user local application data path; Save creates its directory on demand.
        /// </summary>
        internal static readonly string
            Store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDex", "Desktop", "session.dat");

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; if it changes, existing session
        /// files no longer decrypt and Read returns null for them.
        /// </summary>
        private static readonly byte[]
            Entropy = Encoding.UTF8.GetBytes("ValreDex.Desktop.Session.v1");

        public string Token { get; set; }

        public string DeviceKey { get; set; }

        /// <summary>
        /// True only for exactly 64 lowercase hex characters, the form NewKey produces; \A and \z
        /// also reject a trailing newline that $ would accept.
        /// </summary>
        internal bool HasDeviceKey => Regex.IsMatch(DeviceKey ?? "", "\\A[a-f0-9]{64}\\z");

        public DateTime SavedUtc { get; set; }

        public DrabeVio.LoginModal.Result Profile { get; set; }

        /// <summary>
        /// Copies only the profile fields the desktop uses into fresh objects, so the stored file
        /// does not carry the rest of the login result. A null vendor_details still produces an
        /// empty VendorDetails object, which keeps Valid's vendor_details check passing, and
        /// DeviceKey is left for the caller to set.
        /// </summary>
        internal static DesktopSession FromLogin(
            DrabeVio.LoginModal.Response login)
        {
            DrabeVio.LoginModal.Result result = login.result;
            DrabeVio.LoginModal.VendorDetails vendor =
                result.vendor_details;

            return new DesktopSession
            {
                Token = login.token,
                SavedUtc = DateTime.UtcNow,
                Profile = new DrabeVio.LoginModal.Result
                {
                    staff_id = result.staff_id,
                    vendor_id = result.vendor_id,
                    user_id = result.user_id,
                    staff_name = result.staff_name,
                    fare_info_price = result.fare_info_price,
                    vendor_active_plan = new DrabeVio.LoginModal.VendorActivePlan
                    {
                        monthly_pass = result.vendor_active_plan?.monthly_pass
                    },
                    vendor_details = new DrabeVio.LoginModal.VendorDetails
                    {
                        parking_name = vendor?.parking_name,
                        profile_image = vendor?.profile_image,
                        address = vendor?.address,
                        payment_type = vendor?.payment_type
                    }
                }
            };
        }

        /// <summary>
        /// Requires a 64-hex token, a vendor_details object and positive numeric staff and vendor
        /// ids. A session with a device key has no age limit here. Without one, SavedUtc may be at
        /// most five minutes ahead of now and must be less than seven days old. Example: saved
        /// three days ago without a key passes; saved eight days ago fails.
        /// </summary>
        internal bool Valid(DateTime now)
        {
            return Regex.IsMatch(Token ?? "", "\\A[a-f0-9]{64}\\z")
                && Profile?.vendor_details != null
                && int.TryParse(Profile.staff_id, out int sessionStaffId)
                && sessionStaffId > 0
                && int.TryParse(Profile.vendor_id, out int sessionVendorId)
                && sessionVendorId > 0
                && (HasDeviceKey
                    || (SavedUtc <= now.AddMinutes(5)
                        && now - SavedUtc < TimeSpan.FromDays(7)));
        }

        internal static void Save(DesktopSession session, string path = null)
        {
            path = path ?? Store;
            if (!session.Valid(DateTime.UtcNow))
                throw new InvalidDataException("Session is not valid.");

            // The payload is encrypted before anything is written, so only ciphertext reaches the
            // disk.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] protectedData = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(session)),
                Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Writing to a uniquely named temporary file and then swapping it in leaves the
            // previous session file intact if the write fails partway.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, protectedData);
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            }
            finally
            {
                // Removes the temporary file when the write or swap failed; after a successful
                // Move or Replace it no longer exists.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }

        internal static DesktopSession Read(string path = null)
        {
            try
            {
                path = path ?? Store;
                // Files over 1 MiB are skipped before any decryption is attempted.
                if (!File.Exists(path) || new FileInfo(path).Length > 1048576)
                    return null;
                DesktopSession result = JsonConvert.DeserializeObject<DesktopSession>(
                    Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                        File.ReadAllBytes(path),
                        Entropy,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser)));
                return result != null && result.Valid(DateTime.UtcNow) ? result : null;
            }
            catch { return null; } // An invalid or corrupt copy is discarded.
        }

        /// <summary>
        /// Deletes the stored session; a missing file is ignored.
        /// </summary>
        internal static void Clear(string path = null)
        {
            path = path ?? Store;
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
