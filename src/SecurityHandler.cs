using System.Security.Cryptography;
using System.Text;

namespace FirmwareUpdaterTcp
{
    public class SecurityHandler
    {
        /// <summary>
        /// Coding character for admin
        /// </summary>
        public const char AdminCooding = '1';

        /// <summary>
        /// Coding character for user
        /// </summary>
        public const char UserCooding = '2';

        /// <summary>
        /// Generates the cooking password string for the normal scrips
        /// </summary>
        /// <param name="adminPassword">Admin password.</param>
        /// <param name="unixTimeStampStringFromModule">Date and Time in Unix format from the module.</param>
        public static string GenerateCookiePasswordString(string adminPassword, string unixTimeStampStringFromModule)
        {
            var result = "emupw=";
            result += AdminCooding;
            result += unixTimeStampStringFromModule;
            result += ":";

            var password = unixTimeStampStringFromModule;
            password += adminPassword;
            while (password.Length < 24)
            {
                password += '0';
            }
        
            var encryptedPw = GetSHA1Hash(password);
            result += encryptedPw.Substring(0, 40);
            return result;
        }

        /// <summary>
        /// Generates the cooking password string for the MBus module scrips.
        /// </summary>
        /// <param name="adminPassword">Admin password.</param>
        /// <param name="unixTimeStampStringFromModule">Date and Time in Unix format from the module.</param>
        public static string GenerateMBusCookiePasswordString(string adminPassword, string unixTimeStampStringFromModule)
        {
            var result = "itrpw=";
            var username = "admin";
            var logintyp = "0" + username.Length;
            result += logintyp;

            result += username;

            result += unixTimeStampStringFromModule;
            result += ":"; 

            var password = unixTimeStampStringFromModule;
            password += adminPassword;
            while (password.Length < 24)
            {
                password += '0';
            }

            var encryptedPw = GetSHA1Hash(password);
            result += encryptedPw.Substring(0, 40);
            return result;
        }

        private static string GetSHA1Hash(string text)
        {
            var cryptoTransformSHA1 = new SHA1CryptoServiceProvider();
            string hash = null;
            string hashPart = null;
            var textBytes = Encoding.ASCII.GetBytes(text);
            foreach (var b in cryptoTransformSHA1.ComputeHash(textBytes))
            {
                hashPart = System.Convert.ToString(b, 16);
                if (hashPart.Length == 1) hashPart = "0" + hashPart;
                hash += hashPart;
            }
            return hash;
        }
    }
}
